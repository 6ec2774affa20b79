using System.Collections.Immutable;

using PelraNor.Model;

namespace PelraNor.Algorithms;

/// <summary>
/// A community partition of the graph (ADR 0111), produced by community detection. Each community is a
/// group of vertex ids that a community-detection run placed together; communities are returned in
/// ascending order of their smallest member id, members ascending, so the result is deterministic.
/// </summary>
public sealed record GraphCommunityResult(
  ImmutableArray<ImmutableArray<GraphVertexId>> Communities,
  int Iterations);
