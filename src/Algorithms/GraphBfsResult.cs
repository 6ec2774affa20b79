/*
 * Breadth-first traversal output: vertices in visit order and distances keyed by ulong.
 */
using PelraNor.Model;
using System.Collections.Immutable;

namespace PelraNor.Algorithms;

public sealed record GraphBfsResult(
    ImmutableArray<GraphVertexId> VisitOrder,
    ImmutableDictionary<ulong, int> DistanceByVertex);
