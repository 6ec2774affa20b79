/*
 * Answers two recommendation queries and returns results through Result. TrySimilarVertices
 * forwards a seed vertex to the live vector indexes and copies their hits in order.
 * TryCoInteracted finds live vertices with an outgoing edge of the named type to the seed, counts
 * their other outgoing targets of that type, and ranks those counts.
 */
using Robotico.Result.Errors;
using PelraNor.Model;

namespace PelraNor.Vector;

/// <summary>One recommendation candidate.</summary>
public sealed record GraphRecommendationHit(ulong VertexId, float Score);

/// <summary>Ranked recommendation candidates.</summary>
public sealed record GraphRecommendationResult(IReadOnlyList<GraphRecommendationHit> Hits);

/// <summary>
/// Dense-vector similar-item search and collaborative "co-interacted" scoring.
/// </summary>
internal static class GraphRecommendation
{
    /// <summary>Alias for vector nearest-neighbor search seeded by an existing vertex.</summary>
    internal static Robotico.Result.Result<GraphRecommendationResult> TrySimilarVertices(
        GraphLiveVectorIndexes indexes,
        string labelName,
        string propertyFieldName,
        ulong seedVertexId,
        int k)
    {
        ArgumentNullException.ThrowIfNull(indexes);
        if (k < 1)
            return Robotico.Result.Result.Error<GraphRecommendationResult>(GraphErrors.Vector("k must be ≥ 1."));

        // Search errors are passed back unchanged.
        var search = indexes.TrySearchSimilarToVertex(labelName, propertyFieldName, seedVertexId, k);
        if (!search.IsSuccess(out var result, out IError? error))
            return Robotico.Result.Result.Error<GraphRecommendationResult>(error);

        var hits = new List<GraphRecommendationHit>(result.Hits.Count);
        foreach (var hit in result.Hits)
            hits.Add(new GraphRecommendationHit(hit.VertexId, hit.Score));

        return Robotico.Result.Result.Success<GraphRecommendationResult>(new GraphRecommendationResult(hits));
    }

    /// <summary>
    /// Item–item co-occurrence: for each user who has an outgoing <paramref name="edgeTypeName"/> edge to
    /// <paramref name="seedVertexId"/>, count other outgoing targets of the same type. Returns top-K by count desc, then vertex id asc.
    /// </summary>
    internal static Robotico.Result.Result<GraphRecommendationResult> TryCoInteracted(
        PelraNor.Storage.LiveGraphEngine engine,
        GraphCatalog catalog,
        ulong seedVertexId,
        string edgeTypeName,
        int k)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(catalog);

        if (string.IsNullOrWhiteSpace(edgeTypeName))
            return Robotico.Result.Result.Error<GraphRecommendationResult>(GraphErrors.Vector("Edge type name is required."));
        if (k < 1)
            return Robotico.Result.Result.Error<GraphRecommendationResult>(GraphErrors.Vector("k must be ≥ 1."));
        // A seed that is not alive is an error, not an empty result.
        if (!engine.IsVertexAlive(seedVertexId))
            return Robotico.Result.Result.Error<GraphRecommendationResult>(GraphErrors.Vector($"Seed vertex {seedVertexId} is not alive."));

        var edgeTypeId = -1;
        // The edge type id is the position of the first ordinal name match in catalog.EdgeTypes.
        for (var i = 0; i < catalog.EdgeTypes.Length; i++)
        {
            if (string.Equals(catalog.EdgeTypes[i], edgeTypeName, StringComparison.Ordinal))
            {
                edgeTypeId = i;
                break;
            }
        }

        if (edgeTypeId < 0)
            return Robotico.Result.Result.Error<GraphRecommendationResult>(GraphErrors.Vector($"Unknown edge type '{edgeTypeName}'."));

        var targetTypeId = (uint)edgeTypeId;
        var scores = new Dictionary<ulong, int>();

        // Walks every vertex id from 0 up to VertexCount and skips ids that are not alive, so cost
        // grows with the whole graph and its out-edges.
        for (var user = 0UL; user < (ulong)engine.VertexCount; user++)
        {
            if (!engine.IsVertexAlive(user))
                continue;

            var seedLinked = false;
            // The first pass only decides whether this vertex links to the seed through the chosen
            // type.
            foreach (var (neighbor, typeId) in engine.GetOutEdgesView(user))
            {
                if (typeId != targetTypeId || neighbor != seedVertexId)
                    continue;
                seedLinked = true;
                break;
            }

            if (!seedLinked)
                continue;

            // Each matching edge adds one, so two parallel edges from one vertex to the same
            // candidate add two.
            foreach (var (candidate, typeId) in engine.GetOutEdgesView(user))
            {
                if (typeId != targetTypeId || candidate == seedVertexId)
                    continue;
                // Example: A and B both link to the seed, A also to X and Y, B also to X; X scores
                // 2 and Y scores 1.
                scores[candidate] = scores.TryGetValue(candidate, out var current) ? current + 1 : 1;
            }
        }

        var ranked = new List<(ulong VertexId, float Score)>(scores.Count);
        foreach (var (vertexId, count) in scores)
            ranked.Add((vertexId, count));

        // Ties on count fall back to ascending vertex id, which keeps the order deterministic.
        ranked.Sort(static (a, b) =>
        {
            var byScore = b.Score.CompareTo(a.Score);
            return byScore != 0 ? byScore : a.VertexId.CompareTo(b.VertexId);
        });

        var take = Math.Min(k, ranked.Count);
        var hits = new List<GraphRecommendationHit>(take);
        for (var i = 0; i < take; i++)
            hits.Add(new GraphRecommendationHit(ranked[i].VertexId, ranked[i].Score));

        return Robotico.Result.Result.Success<GraphRecommendationResult>(new GraphRecommendationResult(hits));
    }
}
