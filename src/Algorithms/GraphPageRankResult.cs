using System.Collections.Immutable;

namespace PelraNor.Algorithms;

/// <summary>
/// Result of an iterative PageRank computation over the current snapshot graph (directed: score flows from
/// the source of an edge to its target).
/// </summary>
/// <param name="Scores">Per-vertex PageRank score; scores sum to ~1.0 (up to numerical drift).</param>
/// <param name="Iterations">Number of power iterations actually executed (may be less than the budget on convergence).</param>
/// <param name="MaxDelta">Maximum absolute per-vertex score change on the last iteration (0 for an empty graph).</param>
public sealed record GraphPageRankResult(
    ImmutableDictionary<ulong, double> Scores,
    int Iterations,
    double MaxDelta);
