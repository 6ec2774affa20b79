using System.Collections.Immutable;

using PelraNor.Model;

namespace PelraNor.Algorithms;

/// <summary>
/// One connected component of the live committed graph (weakly connected, ignoring edge direction;
/// ADR 0104), as returned by <see cref="GraphTraversalAlgorithms.TryWeaklyConnectedComponents"/>.
/// </summary>
public sealed record GraphConnectedComponentsResult(
  ImmutableArray<ImmutableArray<GraphVertexId>> Components);
