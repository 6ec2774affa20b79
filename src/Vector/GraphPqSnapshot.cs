using System.Collections.Immutable;

namespace PelraNor.Vector;

/// <summary>A saved product quantizer: its parameters, flattened codebooks and one code row per embedding.</summary>
public sealed record GraphPqSnapshot(int Subspaces, int CodebookSize, ImmutableArray<float> Codebooks, ImmutableArray<byte> Codes, bool Residual);
