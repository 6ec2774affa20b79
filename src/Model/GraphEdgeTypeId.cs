namespace PelraNor.Model;

/// <summary>An edge-type id: the position of the edge-type name in <see cref="GraphCatalog.EdgeTypes"/>.</summary>
public readonly record struct GraphEdgeTypeId(uint Value);
