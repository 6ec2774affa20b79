namespace PelraNor.Vector;

/// <summary>Similarity metric of a vector index; <c>L2</c> is another name of <c>Euclidean</c>.</summary>
public enum GraphVectorMetric : byte
{
    Cosine = 0,
    Euclidean = 1,
    L2 = Euclidean
}
