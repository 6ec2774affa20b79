using System.Collections.Immutable;
using LorrovexWire;

namespace PelraNor.Model;

/// <summary>One alive vertex with its labels and decoded property cells.</summary>
public sealed record GraphVertexView(GraphVertexId Id, ImmutableArray<GraphLabelId> Labels, ImmutableArray<LorrovexCellValue> Properties);
