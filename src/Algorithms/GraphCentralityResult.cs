using System.Collections.Immutable;

namespace PelraNor.Algorithms;

/// <summary>
/// The per-vertex scores produced by a centrality pass (ADR 0111). <see cref="Kind"/> names the measure
/// (e.g. <c>degree</c> or <c>betweenness-sampled</c>) and <see cref="SampleCount"/> the number of
/// source vertices that fed it (<c>0</c> for the exact measures).
/// </summary>
public sealed record GraphCentralityResult(
  ImmutableDictionary<ulong, double> Scores,
  string Kind,
  int SampleCount = 0);
