using System.Collections.Immutable;
using System.Numerics;

using Robotico.Result;
using Robotico.Result.Errors;

using PelraNor.Storage;

namespace PelraNor.Algorithms;

/// <summary>
/// Vertex centrality measures on the live committed graph (ADR 0111). <see cref="TryDegree"/> is the
/// total number of incident edges — exact and cheap. <see cref="TryBetweennessSampled"/> is the
/// Brandes shortest-path accumulation (ignoring edge weights) over a deterministically seeded sample
/// of source vertices, scaled to approximate the true betweenness constant; the subset size is capped
/// at the vertex count, at which point the result is exact.
/// </summary>
internal static class GraphCentrality
{
  /// <summary>The result kind recorded by <see cref="TryDegree"/>.</summary>
  public const string KindDegree = "degree";

  /// <summary>The result kind recorded by <see cref="TryBetweennessSampled"/>.</summary>
  public const string KindBetweennessSampled = "betweenness-sampled";

  /// <summary>
  /// Computes vertex <em>degree</em>: the number of incident <em>edge</em> endpoints across outbound and
  /// inbound adjacency, so a self-loop on a vertex counts twice. Exact; no sampling.
  /// </summary>
  /// <param name="engine">The live engine.</param>
  /// <param name="cancellationToken">Cooperative cancellation.</param>
  /// <returns>A success carrying one degree per vertex; never fails.</returns>
  /// <exception cref="ArgumentNullException"><paramref name="engine"/> is <see langword="null"/>.</exception>
  /// <exception cref="OperationCanceledException">Cancellation was requested mid-scan.</exception>
  internal static Result<GraphCentralityResult> TryDegree(
    LiveGraphEngine engine, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(engine);
    cancellationToken.ThrowIfCancellationRequested();

    ImmutableDictionary<ulong, double>.Builder scores = ImmutableDictionary.CreateBuilder<ulong, double>();
    int tick = 0;
    engine.ForEachVertex(
      (ulong id, IReadOnlyList<uint> _, byte[] _) =>
      {
        GraphCooperativeCancel.Tick(ref tick, cancellationToken);
        // Counts every edge entry in both views, so a self-loop listed in each view adds two; dead
        // endpoints are not filtered here, unlike the betweenness and community passes.
        int degree = engine.GetOutEdgesView(id).Count + engine.GetInEdgesView(id).Count;
        scores[id] = degree;
      });

    return Result.Success(new GraphCentralityResult(scores.ToImmutable(), KindDegree));
  }

  /// <summary>
  /// Computes one-shot sampled betweenness on the edge-weight-free graph via the Brandes accumulation
  /// (BFS per sampled source, then reverse dependency propagation), scaled by
  /// <c>V / sampleCount</c>. The sample is a deterministic leading subset of a one-time Fisher–Yates
  /// shuffle of the vertex ids, seeded by <paramref name="seed"/> (a fresh time-seeded shuffle when
  /// absent); the subset size is capped at the vertex count, so a sample of at least the vertex count
  /// is exact. Cost is O(V·(V+E)) over the sample — intended as a small-store analytic, not a
  /// whole-cluster pipeline (ADR 0111).
  /// </summary>
  /// <param name="engine">The live engine.</param>
  /// <param name="sampleCount">The number of source vertices to sample; at least <c>1</c>.</param>
  /// <param name="seed">An optional shuffle seed for a reproducible sample.</param>
  /// <param name="cancellationToken">Cooperative cancellation.</param>
  /// <returns>A success carrying one approximate betweenness score per vertex.</returns>
  /// <exception cref="ArgumentNullException"><paramref name="engine"/> is <see langword="null"/>.</exception>
  /// <exception cref="OperationCanceledException">Cancellation was requested mid-scan.</exception>
  internal static Result<GraphCentralityResult> TryBetweennessSampled(
    LiveGraphEngine engine, int sampleCount, int? seed = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(engine);
    cancellationToken.ThrowIfCancellationRequested();

    if (sampleCount < 1)
    {
      return Result.Error<GraphCentralityResult>(
        GraphErrors.Algo($"{nameof(sampleCount)} must be at least 1."));
    }

    List<ulong> vertices = [];
    engine.ForEachVertex((ulong id, IReadOnlyList<uint> _, byte[] _) => vertices.Add(id));
    int n = vertices.Count;
    if (n == 0)
    {
      return Result.Success(new GraphCentralityResult(
        ImmutableDictionary.CreateRangeWithOverwrite<ulong, double>([]),
        KindBetweennessSampled));
    }

    Dictionary<ulong, double> betweenness = new(n);
    foreach (ulong id in vertices)
    {
      betweenness[id] = 0.0;
    }

    // Without a seed the shared generator is used, so repeated calls pick different sources and
    // scores vary between runs.
    Random random = seed.HasValue ? new Random(seed.Value) : Random.Shared;
    // Capping keeps order[s] in range and makes any sampleCount at or above the vertex count an
    // exact run.
    int count = Math.Min(sampleCount, n);
    // Shuffles a copy so the enumeration order in vertices stays untouched; with a fixed seed the
    // same vertex set in the same order yields the same leading sources.
    List<ulong> order = vertices.ToList();
    // A full Fisher–Yates pass although only count leading entries are used; each position draws
    // from the remaining prefix so every permutation is equally likely.
    for (int i = order.Count - 1; i > 0; i--)
    {
      int j = random.Next(i + 1);
      (order[i], order[j]) = (order[j], order[i]);
    }

    int tick = 0;
    for (int s = 0; s < count; s++)
    {
      GraphCooperativeCancel.Tick(ref tick, cancellationToken);
      AccumulateBrandes(engine, order[s], betweenness, cancellationToken);
    }

    // Extrapolates from the sampled sources to all of them: with 1000 vertices and 50 sources each
    // raw score is multiplied by 20; when count equals n the factor is 1 and the score is exact.
    double scale = n > 1 ? (double)n / count : 1.0;
    ImmutableDictionary<ulong, double>.Builder scores = ImmutableDictionary.CreateBuilder<ulong, double>();
    foreach ((ulong id, double raw) in betweenness)
    {
      scores[id] = raw * scale;
    }

    return Result.Success(new GraphCentralityResult(scores.ToImmutable(), KindBetweennessSampled, count));
  }

  /// <summary>
  /// One Brandes single-source pass over the outbound live adjacency: BFS discovering shortest-path
  /// counts and predecessor lists, then reverse dependency propagation accumulating into
  /// <paramref name="betweenness"/> (the source vertex itself contributes nothing).
  /// </summary>
  private static void AccumulateBrandes(
    LiveGraphEngine engine,
    ulong source,
    Dictionary<ulong, double> betweenness,
    CancellationToken cancellationToken)
  {
    Stack<ulong> stack = new();
    Dictionary<ulong, List<ulong>> predecessors = [];
    Dictionary<ulong, int> paths = new() { [source] = 1 };
    Dictionary<ulong, int> distance = new() { [source] = 0 };
    Queue<ulong> queue = new();
    queue.Enqueue(source);

    int tick = 0;
    while (queue.Count > 0)
    {
      GraphCooperativeCancel.Tick(ref tick, cancellationToken);
      ulong v = queue.Dequeue();
      stack.Push(v);

      foreach ((ulong w, _) in engine.GetOutEdgesView(v))
      {
        // Edges into deleted vertices are skipped so they neither extend paths nor gain scores.
        if (!engine.IsVertexAlive(w))
        {
          continue;
        }

        // First discovery fixes the BFS distance; later edges to w at the same level only add path
        // counts.
        if (!distance.ContainsKey(w))
        {
          distance[w] = distance[v] + 1;
          queue.Enqueue(w);
        }

        // Only edges one level deeper lie on shortest paths; this also counts parallel edges v→w
        // once per edge, doubling that route's weight.
        if (distance[w] == distance[v] + 1)
        {
          // Path counts are ints and can overflow on graphs with very many equal-length shortest
          // paths.
          paths[w] = paths.GetValueOrDefault(w) + paths[v];
          if (!predecessors.TryGetValue(w, out List<ulong>? preds))
          {
            preds = [];
            predecessors[w] = preds;
          }

          preds.Add(v);
        }
      }
    }

    Dictionary<ulong, double> dependency = [];
    // Popping reverses BFS order, so each w is finished before any of its predecessors reads its
    // dependency.
    while (stack.Count > 0)
    {
      ulong w = stack.Pop();
      if (predecessors.TryGetValue(w, out List<ulong>? preds))
      {
        foreach (ulong v in preds)
        {
          // Brandes dependency: v gets the share σv/σw of w's paths times one plus w's own
          // dependency; e.g. σv=1, σw=2, δw=3 gives 0.5·4=2.
          double contribution = (paths[v] / (double)paths[w]) * (1.0 + dependency.GetValueOrDefault(w));
          dependency[v] = dependency.GetValueOrDefault(v) + contribution;
        }

        // The source never has predecessors, so this excludes nothing in practice; the source's
        // own dependency is dropped because it is never accumulated.
        if (w != source)
        {
          betweenness[w] = betweenness.GetValueOrDefault(w) + dependency.GetValueOrDefault(w);
        }
      }
    }
  }
}
