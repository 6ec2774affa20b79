using System.Collections.Immutable;
using PelraNor.Model;

namespace PelraNor.Algorithms;

/// <summary>
/// Result of a minimum s-t cut over an edge-type-weighted directed view (max-flow equals min-cut capacity).
/// </summary>
/// <param name="MaxFlow">Maximum flow value between source and sink under the resolved capacities.</param>
/// <param name="SourceSide">Vertices reachable from the source in the residual graph after max-flow (the source's side of the cut).</param>
/// <param name="SinkSide">All other live vertices (complement of <see cref="SourceSide"/>).</param>
public sealed record GraphMinCutResult(
    double MaxFlow,
    ImmutableArray<GraphVertexId> SourceSide,
    ImmutableArray<GraphVertexId> SinkSide);
