namespace PelraNor.Vector;

/// <summary>Vertex ids of a context subgraph.</summary>
public sealed record GraphContextSubgraphResult(IReadOnlyList<ulong> VertexIds);
