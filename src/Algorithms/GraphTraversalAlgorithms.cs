/*
 * Both algorithms read the live engine's adjacency views and skip any vertex the engine reports as
 * not alive. As a result, deleted vertices neither appear in results nor connect other vertices.
 * Breadth-first search stores each vertex's hop distance in a dictionary that also serves as its
 * visited set. Weakly connected components follows both out- and in-edges using a stack and a seen
 * set. Both tick the cooperative cancel once for every vertex taken from the queue or stack.
 */
using System.Collections.Immutable;
using PelraNor.Model;
using PelraNor.Storage;
using Robotico.Result;

namespace PelraNor.Algorithms;

/// <summary>Breadth-first search over out-edges and weakly connected components.</summary>
internal static class GraphTraversalAlgorithms
{
    /// <summary>
    /// Visits alive vertices in FIFO order from the start vertex over outgoing edges (of one type
    /// when a name is given); vertices at <paramref name="maxDepth"/> are not expanded.
    /// </summary>
    internal static Result<GraphBfsResult> TryBreadthFirst(
        LiveGraphEngine engine,
        GraphCatalog catalog,
        ulong startVertexId,
        int? maxDepth,
        string? edgeTypeName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(catalog);
        // A null maxDepth makes this lifted comparison false, so null means no depth limit.
        if (maxDepth < 0)
        {
            return Result.Error<GraphBfsResult>(GraphErrors.Algo("Maximum depth must not be negative."));
        }

        if (!engine.IsVertexAlive(startVertexId))
        {
            return Result.Error<GraphBfsResult>(GraphErrors.Algo($"Unknown or deleted start vertex id {startVertexId}."));
        }

        uint? edgeType = null;
        if (edgeTypeName is not null)
        {
            // An edge type's numeric id is the position of its name in catalog.EdgeTypes, compared
            // ordinally; the engine's edge tuples carry that same uint.
            var index = catalog.EdgeTypes.IndexOf(edgeTypeName, StringComparer.Ordinal);
            if (index < 0)
            {
                return Result.Error<GraphBfsResult>(GraphErrors.Algo($"Unknown edge type '{edgeTypeName}'."));
            }

            edgeType = (uint)index;
        }

        var order = ImmutableArray.CreateBuilder<GraphVertexId>();
        var distances = ImmutableDictionary.CreateBuilder<ulong, int>();
        var queue = new Queue<ulong>();
        // A distance is assigned when a vertex is enqueued, not when it is dequeued. This enqueues
        // a vertex reached by two paths only once, at its smallest hop count.
        distances[startVertexId] = 0;
        queue.Enqueue(startVertexId);
        var tick = 0;
        while (queue.Count > 0)
        {
            GraphCooperativeCancel.Tick(ref tick, cancellationToken);
            var vertex = queue.Dequeue();
            order.Add(new GraphVertexId(vertex));
            var depth = distances[vertex];
            // With maxDepth 1, the start vertex is expanded at depth 0, while its neighbors are
            // added to the order at depth 1 but not expanded. With maxDepth 0, only the start
            // vertex is returned.
            if (depth == maxDepth)
            {
                continue;
            }

            foreach (var (target, type) in engine.GetOutEdgesView(vertex))
            {
                // A target is taken only if it matches the requested type filter, is alive and has
                // not been seen yet.
                if ((edgeType is null || type == edgeType) && engine.IsVertexAlive(target) && !distances.ContainsKey(target))
                {
                    distances[target] = depth + 1;
                    queue.Enqueue(target);
                }
            }
        }

        return Result.Success(new GraphBfsResult(order.ToImmutable(), distances.ToImmutable()));
    }

    /// <summary>
    /// Groups alive vertices ignoring edge direction; members ascend and components are ordered by
    /// their smallest member.
    /// </summary>
    internal static Result<GraphConnectedComponentsResult> TryWeaklyConnectedComponents(
        LiveGraphEngine engine,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(engine);
        var seen = new HashSet<ulong>();
        var components = ImmutableArray.CreateBuilder<ImmutableArray<GraphVertexId>>();
        var tick = 0;
        engine.ForEachVertex((start, _, _) =>
        {
            // A start vertex already placed in an earlier component is skipped, so each vertex
            // ends up in exactly one component.
            if (!seen.Add(start))
            {
                return;
            }

            var members = new List<ulong>();
            var stack = new Stack<ulong>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                GraphCooperativeCancel.Tick(ref tick, cancellationToken);
                var vertex = stack.Pop();
                members.Add(vertex);
                foreach (var (target, _) in engine.GetOutEdgesView(vertex))
                {
                    // Vertices are marked seen when pushed, not when popped, so no vertex is
                    // pushed twice or counted in two components.
                    if (engine.IsVertexAlive(target) && seen.Add(target))
                    {
                        stack.Push(target);
                    }
                }

                foreach (var (source, _) in engine.GetInEdgesView(vertex))
                {
                    if (engine.IsVertexAlive(source) && seen.Add(source))
                    {
                        stack.Push(source);
                    }
                }
            }

            // The traversal order depends on the stack, so the members are sorted to make the list
            // ascend.
            members.Sort();
            components.Add([.. members.Select(m => new GraphVertexId(m))]);
        });

        return Result.Success(new GraphConnectedComponentsResult(components.ToImmutable()));
    }
}
