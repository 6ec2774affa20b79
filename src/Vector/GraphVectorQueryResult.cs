namespace PelraNor.Vector;

/// <summary>One vector search hit.</summary>
public sealed record GraphVectorSearchHit(ulong VertexId, float Score);

/// <summary>Ranked vector search results.</summary>
public sealed record GraphVectorSearchResult(IReadOnlyList<GraphVectorSearchHit> Hits);
