/*
 * Checks the depth and vertex limits, then runs a breadth-first traversal from the seed vertex out
 * to maxDepth. The traversal can be limited to one edge type name. The result holds the first
 * maxVertices vertex ids of the traversal's visit order. Traversal errors pass through unchanged,
 * and cancellation is checked before any work.
 */
using System;
using System.Threading;
using PelraNor.Algorithms;
using PelraNor.Model;
using PelraNor.Storage;
using Robotico.Result;

namespace PelraNor.Vector;

/// <summary>Extracts a BFS-bounded vertex set rooted at a seed vertex.</summary>
internal static class GraphContextSubgraph
{
    internal static Result<GraphContextSubgraphResult> TryExtract(
        LiveGraphEngine engine,
        GraphCatalog catalog,
        ulong seedVertexId,
        int maxDepth,
        int maxVertices,
        string? edgeTypeName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(catalog);
        cancellationToken.ThrowIfCancellationRequested();

        if (maxDepth < 0)
            return Result.Error<GraphContextSubgraphResult>(
                GraphErrors.Vector("maxDepth must be non-negative."));
        if (maxVertices < 1)
            return Result.Error<GraphContextSubgraphResult>(
                GraphErrors.Vector("maxVertices must be ≥ 1."));

        var bfs = GraphTraversalAlgorithms.TryBreadthFirst(
            engine,
            catalog,
            seedVertexId,
            maxDepth,
            edgeTypeName,
            cancellationToken);
        if (!bfs.IsSuccess(out var bfsResult, out var err)) return Result.Error<GraphContextSubgraphResult>(err);

        var visit = bfsResult.VisitOrder;
        // The cap is applied after the traversal, so every vertex within maxDepth is still
        // visited. With maxVertices 3 and 8 visited, the first 3 ids are kept; with maxVertices 10
        // and 4 visited, all 4 are kept.
        var limit = Math.Min(maxVertices, visit.Length);
        var ids = new ulong[limit];
        for (var i = 0; i < limit; i++)
            ids[i] = visit[i].Value;

        return Result.Success<GraphContextSubgraphResult>(new GraphContextSubgraphResult(ids));
    }
}
