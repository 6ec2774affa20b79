/*
 * Finds a path between two live vertices, using either a breadth-first search for the fewest hops
 * or Dijkstra's algorithm for the lowest total weight, with edge weights resolved per edge type.
 * TryCompute validates both vertices and answers source equal to target without building a
 * resolver. Otherwise it hands the resolver to the chosen search. Both searches fill prev
 * (predecessor links) and dist (accumulated weight), then pass them to BuildPath, which walks back
 * from the target. A target that is never reached yields a success result with an empty path and
 * false, not an error.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using PelraNor.Model;
using PelraNor.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Algorithms;

internal static class GraphShortestPath
{
    internal static Result<GraphShortestPathResult> TryCompute(
        LiveGraphEngine engine,
        GraphCatalog catalog,
        ulong sourceVertexId,
        ulong targetVertexId,
        bool weighted,
        IReadOnlyDictionary<string, double> edgeTypeWeights,
        double defaultWeight,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(catalog);
        cancellationToken.ThrowIfCancellationRequested();

        if (!engine.IsVertexAlive(sourceVertexId))
        {
            return Result.Error<GraphShortestPathResult>(GraphErrors.Algo($"Unknown or deleted source vertex id {sourceVertexId}."));
        }

        if (!engine.IsVertexAlive(targetVertexId))
        {
            return Result.Error<GraphShortestPathResult>(GraphErrors.Algo($"Unknown or deleted target vertex id {targetVertexId}."));
        }

        if (sourceVertexId == targetVertexId)
        {
            return Result.Success<GraphShortestPathResult>(
                new GraphShortestPathResult([new GraphVertexId(sourceVertexId)], 0d, true));
        }

        // The resolver is built even for unweighted searches, so an invalid weight mapping fails
        // in both modes, and the unweighted cost is still a sum of weights.
        var resolverResult = GraphAlgoEdgeWeights.TryCreateResolver(
            catalog,
            edgeTypeWeights,
            defaultWeight,
            nameof(edgeTypeWeights));
        if (!resolverResult.IsSuccess(out var resolveWeight, out var resolveError))
        {
            return Result.Error<GraphShortestPathResult>(resolveError);
        }

        if (!weighted)
        {
            return TryUnweighted(engine, sourceVertexId, targetVertexId, resolveWeight, cancellationToken);
        }

        return TryDijkstra(engine, sourceVertexId, targetVertexId, resolveWeight, cancellationToken);
    }

    /// <summary>
    /// The search marks a vertex visited when it is first discovered, so each vertex gets exactly
    /// one predecessor and the path has the fewest hops. The dist map then holds the resolved
    /// weight sum along that path, which need not be the lightest one. The loop stops once the
    /// target is dequeued.
    /// </summary>
    private static Result<GraphShortestPathResult> TryUnweighted(
        LiveGraphEngine engine,
        ulong source,
        ulong target,
        Func<uint, double> resolveWeight,
        CancellationToken cancellationToken)
    {
        var prev = new Dictionary<ulong, ulong>();
        var dist = new Dictionary<ulong, double> { [source] = 0d };
        var queue = new Queue<ulong>();
        var visited = new HashSet<ulong> { source };
        queue.Enqueue(source);
        var bfsTick = 0;

        while (queue.Count > 0)
        {
            GraphCooperativeCancel.Tick(ref bfsTick, cancellationToken);
            var v = queue.Dequeue();
            if (v == target)
            {
                break;
            }

            foreach (var (to, edgeTypeId) in engine.GetOutEdgesView(v))
            {
                if (!engine.IsVertexAlive(to) || !visited.Add(to))
                {
                    continue;
                }

                prev[to] = v;
                dist[to] = dist[v] + resolveWeight(edgeTypeId);
                queue.Enqueue(to);
            }
        }

        return BuildPath(source, target, prev, dist);
    }

    /// <summary>
    /// Runs Dijkstra's algorithm with lazy deletion: a vertex can be queued several times with
    /// falling distances, and the finalized set skips every entry after its first dequeue. Example:
    /// with s→a of weight 1, s→b of weight 4 and a→b of weight 1, b is queued at 4 and then at 2
    /// via a. It is finalized at 2 and the stale entry at 4 is discarded. Results are shortest only
    /// when every resolved weight is non-negative.
    /// </summary>
    private static Result<GraphShortestPathResult> TryDijkstra(
        LiveGraphEngine engine,
        ulong source,
        ulong target,
        Func<uint, double> resolveWeight,
        CancellationToken cancellationToken)
    {
        var dist = new Dictionary<ulong, double> { [source] = 0d };
        var prev = new Dictionary<ulong, ulong>();
        var pq = new PriorityQueue<ulong, double>();
        pq.Enqueue(source, 0d);
        var finalized = new HashSet<ulong>();
        var dijkstraTick = 0;

        while (pq.Count > 0)
        {
            GraphCooperativeCancel.Tick(ref dijkstraTick, cancellationToken);
            var u = pq.Dequeue();
            if (!finalized.Add(u))
            {
                continue;
            }

            if (u == target)
            {
                break;
            }

            var du = dist[u];
            foreach (var (to, edgeTypeId) in engine.GetOutEdgesView(u))
            {
                if (!engine.IsVertexAlive(to) || finalized.Contains(to))
                {
                    continue;
                }

                var candidate = du + resolveWeight(edgeTypeId);
                if (!dist.TryGetValue(to, out var existing) || candidate < existing)
                {
                    dist[to] = candidate;
                    prev[to] = u;
                    pq.Enqueue(to, candidate);
                }
            }
        }

        return BuildPath(source, target, prev, dist);
    }

    private static Result<GraphShortestPathResult> BuildPath(
        ulong source,
        ulong target,
        Dictionary<ulong, ulong> prev,
        Dictionary<ulong, double> dist)
    {
        // If the target is missing from dist, neither search reached it.
        if (!dist.ContainsKey(target) && source != target)
        {
            return Result.Success<GraphShortestPathResult>(
                new GraphShortestPathResult(ImmutableArray<GraphVertexId>.Empty, 0d, false));
        }

        var reversed = new List<GraphVertexId>();
        // Follows prev from the target back to the source. The TryGetValue guard returns not-found
        // instead of throwing if the chain breaks before reaching the source.
        for (var cursor = target; ; cursor = prev[cursor])
        {
            reversed.Add(new GraphVertexId(cursor));
            if (cursor == source)
            {
                break;
            }

            if (!prev.TryGetValue(cursor, out _))
            {
                return Result.Success<GraphShortestPathResult>(
                    new GraphShortestPathResult(ImmutableArray<GraphVertexId>.Empty, 0d, false));
            }
        }

        reversed.Reverse();
        // The cost is the target's accumulated dist value, which is the weight sum along the
        // returned path in both modes.
        return Result.Success<GraphShortestPathResult>(
            new GraphShortestPathResult([.. reversed], dist.GetValueOrDefault(target), true));
    }
}
