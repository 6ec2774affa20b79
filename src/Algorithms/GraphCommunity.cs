using System.Collections.Immutable;

using Robotico.Result;
using Robotico.Result.Errors;

using PelraNor.Model;
using PelraNor.Storage;

namespace PelraNor.Algorithms;

/// <summary>
/// Community detection over the live committed graph (ADR 0111). <see cref="TryLabelPropagation"/> runs
/// asynchronous label propagation over the undirected neighborhood — each vertex repeatedly adopts the
/// most common label among its neighbors (ties broken by the lowest label for determinism) until no
/// label changes or the iteration budget is exhausted.
/// </summary>
internal static class GraphCommunity
{
  /// <summary>
  /// Partitions the live committed graph into communities with label propagation. Vertices with no
  /// incident edges form singleton communities. Communities are returned in ascending order of their
  /// smallest member id, with each community's members ascending, so the result is deterministic.
  /// </summary>
  /// <param name="engine">The live engine.</param>
  /// <param name="maxIterations">The upper bound on propagation sweeps; at least <c>1</c>.</param>
  /// <param name="seed">An optional per-sweep processing-order seed for a reproducible result.</param>
  /// <param name="cancellationToken">Cooperative cancellation.</param>
  /// <returns>A success carrying the partition and the number of sweeps run.</returns>
  /// <exception cref="ArgumentNullException"><paramref name="engine"/> is <see langword="null"/>.</exception>
  /// <exception cref="OperationCanceledException">Cancellation was requested mid-run.</exception>
  internal static Result<GraphCommunityResult> TryLabelPropagation(
    LiveGraphEngine engine, int maxIterations = 20, int? seed = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(engine);
    cancellationToken.ThrowIfCancellationRequested();

    if (maxIterations < 1)
    {
      return Result.Error<GraphCommunityResult>(
        GraphErrors.Algo($"{nameof(maxIterations)} must be at least 1."));
    }

    List<ulong> vertices = [];
    engine.ForEachVertex((ulong id, IReadOnlyList<uint> _, byte[] _) => vertices.Add(id));
    if (vertices.Count == 0)
    {
      return Result.Success(
        new GraphCommunityResult(ImmutableArray<ImmutableArray<GraphVertexId>>.Empty, 0));
    }

    Dictionary<ulong, ulong> labels = new(vertices.Count);
    foreach (ulong id in vertices)
    {
      // Each vertex starts in its own community, labelled by its own id, so unconnected vertices
      // stay singletons.
      labels[id] = id;
    }

    // Seeded runs reuse one generator across sweeps, so each sweep gets a different but
    // reproducible order.
    Random random = seed.HasValue ? new Random(seed.Value) : Random.Shared;
    int iterations = 0;

    int tick = 0;
    for (int sweep = 0; sweep < maxIterations; sweep++)
    {
      GraphCooperativeCancel.ThrowIfRequested(cancellationToken);
      iterations = sweep + 1;
      // A fresh shuffle per sweep avoids a fixed update order biasing which label spreads first.
      List<ulong> order = vertices.ToList();
      for (int i = order.Count - 1; i > 0; i--)
      {
        int j = random.Next(i + 1);
        (order[i], order[j]) = (order[j], order[i]);
      }

      bool changed = false;
      foreach (ulong id in order)
      {
        GraphCooperativeCancel.Tick(ref tick, cancellationToken);
        // Out and in edges both vote, so direction is ignored and a vertex linked both ways to a
        // neighbour counts it twice.
        Dictionary<ulong, int> votes = [];

        void Vote(ulong neighbor)
        {
          if (!engine.IsVertexAlive(neighbor))
          {
            return;
          }

          // Labels read here include ones updated earlier in this sweep, which makes the
          // propagation asynchronous.
          ulong neighborLabel = labels[neighbor];
          votes[neighborLabel] = votes.GetValueOrDefault(neighborLabel) + 1;
        }

        foreach ((ulong neighbor, _) in engine.GetOutEdgesView(id))
        {
          Vote(neighbor);
        }

        foreach ((ulong neighbor, _) in engine.GetInEdgesView(id))
        {
          Vote(neighbor);
        }

        // A vertex whose neighbours are all deleted or absent keeps its current label.
        if (votes.Count == 0)
        {
          continue;
        }

        int bestWeight = -1;
        ulong bestLabel = labels[id];
        foreach ((ulong label, int weight) in votes)
        {
          // Ties go to the smaller label so the winner does not depend on dictionary enumeration
          // order.
          if (weight > bestWeight || (weight == bestWeight && label < bestLabel))
          {
            bestWeight = weight;
            bestLabel = label;
          }
        }

        // Only a real change marks the sweep; a sweep with no change ends the loop early, leaving
        // iterations below the budget.
        if (bestLabel != labels[id])
        {
          labels[id] = bestLabel;
          changed = true;
        }
      }

      if (!changed)
      {
        break;
      }
    }

    Dictionary<ulong, ImmutableArray<GraphVertexId>.Builder> groups = [];
    List<ulong> sortedVertices = vertices.ToList();
    // Adding members in ascending order keeps each community ascending, so its first member is its
    // smallest.
    sortedVertices.Sort();
    foreach (ulong id in sortedVertices)
    {
      ulong label = labels[id];
      if (!groups.TryGetValue(label, out ImmutableArray<GraphVertexId>.Builder? builder))
      {
        builder = ImmutableArray.CreateBuilder<GraphVertexId>();
        groups[label] = builder;
      }

      builder.Add(new GraphVertexId(id));
    }

    List<ulong> labelOrder = groups.Keys.ToList();
    labelOrder.Sort((a, b) => groups[a][0].Value.CompareTo(groups[b][0].Value));
    ImmutableArray<ImmutableArray<GraphVertexId>>.Builder communities =
      ImmutableArray.CreateBuilder<ImmutableArray<GraphVertexId>>(labelOrder.Count);
    foreach (ulong label in labelOrder)
    {
      communities.Add(groups[label].ToImmutable());
    }

    return Result.Success(new GraphCommunityResult(communities.ToImmutable(), iterations));
  }
}
