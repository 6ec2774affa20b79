namespace PelraNor.Vector;

/// <summary>Product quantization: subspace count, codebook size, and whether residuals are encoded.</summary>
public sealed record GraphPqParameters(int Subspaces = 8, int CodebookSize = 256, bool Residual = false);
