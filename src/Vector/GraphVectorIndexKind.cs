namespace PelraNor.Vector;

/// <summary>Search structure of a vector index; <c>Exact</c> with a PQ block is the PQ-only path.</summary>
public enum GraphVectorIndexKind : byte
{
    Exact = 0,
    Hnsw = 1,
    Ivf = 2
}
