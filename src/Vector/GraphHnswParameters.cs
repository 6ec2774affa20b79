namespace PelraNor.Vector;

/// <summary>HNSW graph degree (M) and candidate list sizes at build and search time.</summary>
public sealed record GraphHnswParameters(int M = 16, int EfConstruction = 200, int EfSearch = 40)
{
    public static GraphHnswParameters Default { get; } = new();
}
