/*
 * Computes PageRank scores by power iteration for every vertex the engine enumerates. The
 * parameters are validated first. Vertex ids are then mapped to dense indices, and out-degrees and
 * predecessor lists are built once. Each iteration computes a new score array from the previous
 * one in parallel, and the loop stops at maxIterations or when the largest per-vertex change drops
 * below tolerance. Each round, the scores of vertices with no counted out-edges are spread evenly
 * over all vertices, so the total stays near 1.
 */
using System.Collections.Immutable;
using PelraNor.Storage;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Algorithms;

internal static class GraphPageRank
{
    internal static Result<GraphPageRankResult> TryCompute(
        LiveGraphEngine engine,
        double dampingFactor = 0.85,
        int maxIterations = 20,
        double tolerance = 1e-6,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(engine);
        cancellationToken.ThrowIfCancellationRequested();

        if (dampingFactor is <= 0d or >= 1d)
        {
            return Result.Error<GraphPageRankResult>(GraphErrors.Algo("dampingFactor must be in (0, 1)."));
        }

        if (maxIterations < 1)
        {
            return Result.Error<GraphPageRankResult>(GraphErrors.Algo("maxIterations must be at least 1."));
        }

        if (tolerance <= 0d)
        {
            return Result.Error<GraphPageRankResult>(GraphErrors.Algo("tolerance must be positive."));
        }

        var vertices = new List<ulong>();
        engine.ForEachVertex((id, _, _) => vertices.Add(id));
        var n = vertices.Count;
        // An empty graph returns no scores, zero iterations and a delta of 0 without iterating.
        if (n == 0)
        {
            return Result.Success<GraphPageRankResult>(
                new GraphPageRankResult(ImmutableDictionary<ulong, double>.Empty, 0, 0d));
        }

        var indexById = new Dictionary<ulong, int>(n);
        for (var i = 0; i < n; i++)
        {
            indexById[vertices[i]] = i;
        }

        var outDegree = new int[n];
        var incoming = new List<int>[n];
        for (var i = 0; i < n; i++)
        {
            incoming[i] = [];
        }

        // Edges to ids that were not enumerated are skipped. A parallel edge counts once per edge
        // in both outDegree and incoming, so each predecessor's share stays consistent.
        for (var i = 0; i < n; i++)
        {
            foreach (var (to, _) in engine.GetOutEdgesView(vertices[i]))
            {
                if (!indexById.TryGetValue(to, out var j))
                {
                    continue;
                }

                outDegree[i]++;
                incoming[j].Add(i);
            }
        }

        var scores = new double[n];
        var next = new double[n];
        var baseScore = (1d - dampingFactor) / n;
        Array.Fill(scores, 1d / n);

        var iterations = 0;
        var lastDelta = 0d;
        for (var iter = 0; iter < maxIterations; iter++)
        {
            GraphCooperativeCancel.ThrowIfRequested(cancellationToken);

            iterations = iter + 1;
            double danglingMass = 0;
            for (var i = 0; i < n; i++)
            {
                if (outDegree[i] == 0)
                {
                    danglingMass += scores[i];
                }
            }

            // Dangling mass is redistributed through a flat per-vertex share, because dividing by
            // an out-degree of zero is impossible.
            var danglingShare = dampingFactor * danglingMass / n;

            // Each index writes only its own next[i] and reads only scores, which nothing changes
            // during the loop.
            Parallel.For(0, n, i =>
            {
                double sum = 0;
                var preds = incoming[i];
                for (var k = 0; k < preds.Count; k++)
                {
                    var j = preds[k];
                    sum += scores[j] / outDegree[j];
                }

                // Example: with two vertices and a single edge a→b, d=0.85 and start scores of 0.5
                // each, b is dangling. So baseScore=0.075 and danglingShare=0.2125. That gives
                // next[a]=0.2875 and next[b]=0.075+0.2125+0.425=0.7125, which still sums to 1.
                next[i] = baseScore + danglingShare + dampingFactor * sum;
            });

            lastDelta = 0d;
            for (var i = 0; i < n; i++)
            {
                var delta = Math.Abs(next[i] - scores[i]);
                if (delta > lastDelta)
                {
                    lastDelta = delta;
                }
            }

            (scores, next) = (next, scores);
            // After the swap, scores holds the newest values, so both this break and a normal loop
            // exit return the latest iteration, and next is reused as scratch.
            if (lastDelta < tolerance)
            {
                break;
            }
        }

        var builder = ImmutableDictionary.CreateBuilder<ulong, double>();
        for (var i = 0; i < n; i++)
        {
            builder[vertices[i]] = scores[i];
        }

        return Result.Success<GraphPageRankResult>(
            new GraphPageRankResult(builder.ToImmutable(), iterations, lastDelta));
    }
}
