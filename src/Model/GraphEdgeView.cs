using System.Collections.Immutable;
using LorrovexWire;

namespace PelraNor.Model;

/// <summary>One edge with its decoded property cells (empty when it has none).</summary>
public sealed record GraphEdgeView(GraphVertexId Source, GraphVertexId Target, GraphEdgeTypeId EdgeType, ImmutableArray<LorrovexCellValue> Properties);
