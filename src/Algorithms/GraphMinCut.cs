/*
 * Computes a maximum s-t flow and the matching minimum cut over the live directed graph, with each
 * edge's capacity resolved from its edge type. TryCompute first checks its inputs and builds a
 * residual-capacity map keyed by (from, to) pairs. It then keeps asking TryFindAugmentingPath for
 * a breadth-first path with spare capacity and pushes that path's bottleneck along it, until no
 * such path is left. A last breadth-first search over positive residual entries splits the
 * vertices into a source side and a sink side. Both searches read the one shared residual
 * dictionary, and the push step changes it.
 */
using System.Collections.Immutable;
using PelraNor.Model;
using PelraNor.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Algorithms;

internal static class GraphMinCut
{
    internal static Result<GraphMinCutResult> TryCompute(
        LiveGraphEngine engine,
        GraphCatalog catalog,
        ulong sourceVertexId,
        ulong sinkVertexId,
        IReadOnlyDictionary<string, double> edgeTypeCapacities,
        double defaultCapacity,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(catalog);
        cancellationToken.ThrowIfCancellationRequested();

        if (sourceVertexId == sinkVertexId)
        {
            return Result.Error<GraphMinCutResult>(GraphErrors.Algo("source and sink must differ."));
        }

        if (!engine.IsVertexAlive(sourceVertexId))
        {
            return Result.Error<GraphMinCutResult>(GraphErrors.Algo($"Unknown or deleted source vertex id {sourceVertexId}."));
        }

        if (!engine.IsVertexAlive(sinkVertexId))
        {
            return Result.Error<GraphMinCutResult>(GraphErrors.Algo($"Unknown or deleted sink vertex id {sinkVertexId}."));
        }

        // If building the capacity resolver fails, its error is returned before any graph work
        // starts.
        var resolverResult = GraphAlgoEdgeWeights.TryCreateResolver(
            catalog,
            edgeTypeCapacities,
            defaultCapacity,
            nameof(edgeTypeCapacities));
        if (!resolverResult.IsSuccess(out var resolveCap, out var resolveError))
        {
            return Result.Error<GraphMinCutResult>(resolveError);
        }

        var residual = new Dictionary<(ulong From, ulong To), double>();
        var buildTick = 0;
        engine.ForEachVertex((from, _, _) =>
        {
            GraphCooperativeCancel.Tick(ref buildTick, cancellationToken);
            foreach (var (to, edgeTypeId) in engine.GetOutEdgesView(from))
            {
                if (!engine.IsVertexAlive(to))
                {
                    continue;
                }

                var cap = resolveCap(edgeTypeId);
                // Parallel edges between the same pair add their capacities into one entry. TryAdd
                // writes a zero reverse entry only when none exists, so a real opposite edge keeps
                // its capacity whichever direction is visited first. Every forward entry also gets
                // a reverse entry that pushed flow can later cancel along.
                residual[(from, to)] = residual.GetValueOrDefault((from, to)) + cap;
                residual.TryAdd((to, from), 0d);
            }
        });

        double maxFlow = 0d;
        var bfsTick = 0;
        while (true)
        {
            GraphCooperativeCancel.Tick(ref bfsTick, cancellationToken);
            // Each round finds a path with the fewest hops. The parent map links each path vertex
            // to its predecessor and is walked back from the sink to the source.
            if (!TryFindAugmentingPath(engine, residual, sourceVertexId, sinkVertexId, out var parent, cancellationToken))
            {
                break;
            }

            var bottleneck = double.PositiveInfinity;
            for (var v = sinkVertexId; v != sourceVertexId; v = parent[v])
            {
                var p = parent[v];
                bottleneck = Math.Min(bottleneck, residual[(p, v)]);
            }

            // Example: with s→a of capacity 3 and a→t of capacity 2, the bottleneck is 2.
            // Afterwards (s,a)=1, (a,t)=0, (a,s)=2 and (t,a)=2, so the next search reaches a but
            // not t, the loop ends, and maxFlow is 2.
            for (var v = sinkVertexId; v != sourceVertexId; v = parent[v])
            {
                var p = parent[v];
                residual[(p, v)] -= bottleneck;
                residual[(v, p)] = residual.GetValueOrDefault((v, p)) + bottleneck;
            }

            maxFlow += bottleneck;
        }

        // Once no path reaches the sink, the vertices still reachable through entries above 1e-12
        // form the source side. The saturated edges leaving them make up the cut. This uses the
        // same threshold as the path search, so tiny leftovers from rounding never count as spare
        // capacity.
        var reachable = new HashSet<ulong>();
        var queue = new Queue<ulong>();
        queue.Enqueue(sourceVertexId);
        reachable.Add(sourceVertexId);
        var cutTick = 0;
        while (queue.Count > 0)
        {
            GraphCooperativeCancel.Tick(ref cutTick, cancellationToken);
            var u = queue.Dequeue();
            foreach (var ((from, to), cap) in residual)
            {
                if (from != u || cap <= 1e-12 || !engine.IsVertexAlive(to))
                {
                    continue;
                }

                if (reachable.Add(to))
                {
                    queue.Enqueue(to);
                }
            }
        }

        var sourceSide = ImmutableArray.CreateBuilder<GraphVertexId>();
        var sinkSide = ImmutableArray.CreateBuilder<GraphVertexId>();
        // Every vertex that ForEachVertex yields is sorted by id, so both sides come out in
        // ascending order. Any vertex not reached, including one with no edges, lands on the sink
        // side.
        var all = new List<ulong>();
        engine.ForEachVertex((id, _, _) => all.Add(id));
        all.Sort();
        foreach (var id in all)
        {
            if (reachable.Contains(id))
            {
                sourceSide.Add(new GraphVertexId(id));
            }
            else
            {
                sinkSide.Add(new GraphVertexId(id));
            }
        }

        return Result.Success<GraphMinCutResult>(
            new GraphMinCutResult(maxFlow, sourceSide.ToImmutable(), sinkSide.ToImmutable()));
    }

    /// <summary>
    /// Runs a breadth-first search from the source over residual entries above 1e-12 whose target
    /// is live, and each dequeued vertex scans the whole residual dictionary for entries that start
    /// at it. The parent map is rebuilt on every call and never holds the source, which is why the
    /// caller's walk stops there. Returns true as soon as the sink is dequeued.
    /// </summary>
    private static bool TryFindAugmentingPath(
        LiveGraphEngine engine,
        Dictionary<(ulong From, ulong To), double> residual,
        ulong source,
        ulong sink,
        out Dictionary<ulong, ulong> parent,
        CancellationToken cancellationToken)
    {
        parent = new Dictionary<ulong, ulong>();
        var queue = new Queue<ulong>();
        var visited = new HashSet<ulong> { source };
        queue.Enqueue(source);
        var bfsTick = 0;
        while (queue.Count > 0)
        {
            GraphCooperativeCancel.Tick(ref bfsTick, cancellationToken);
            var u = queue.Dequeue();
            if (u == sink)
            {
                return true;
            }

            foreach (var ((from, to), cap) in residual)
            {
                if (from != u || cap <= 1e-12 || !engine.IsVertexAlive(to))
                {
                    continue;
                }

                if (!visited.Add(to))
                {
                    continue;
                }

                parent[to] = u;
                queue.Enqueue(to);
            }
        }

        return visited.Contains(sink);
    }
}
