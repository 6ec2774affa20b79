/*
 * Scores a query against candidate embeddings and picks the best K by score. Score maps every
 * metric onto "higher is better": cosine similarity as is, L2 distance negated, and an unknown
 * metric as negative infinity so it ranks last. GraphHnswIndex negates this score again to get a
 * distance.
 */
using PelraNor;
using Robotico.Result;

namespace PelraNor.Vector;

/// <summary>Exact flat KNN over f32 posting lists.</summary>
internal static class GraphExactKnn
{
    internal static float Score(GraphVectorMetric metric, ReadOnlySpan<float> query, ReadOnlySpan<float> candidate)
        => metric switch
        {
            GraphVectorMetric.Cosine => CosineSimilarity(query, candidate),
            GraphVectorMetric.L2 => -L2Distance(query, candidate),
            _ => float.NegativeInfinity
        };

    /// <summary>
    /// Sums are kept in double, and the loop runs over a.Length, so the candidate must be at least
    /// as long as the query. A zero vector on either side gives 0 instead of dividing by zero.
    /// </summary>
    private static float CosineSimilarity(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        double dot = 0;
        double normA = 0;
        double normB = 0;
        for (var index = 0; index < a.Length; index++)
        {
            double left = a[index];
            double right = b[index];
            dot += left * right;
            normA += left * left;
            normB += right * right;
        }

        if (normA == 0 || normB == 0)
        {
            return 0f;
        }

        return (float)(dot / (Math.Sqrt(normA) * Math.Sqrt(normB)));
    }

    private static float L2Distance(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        double sum = 0;
        for (var index = 0; index < a.Length; index++)
        {
            double delta = a[index] - b[index];
            sum += delta * delta;
        }

        return (float)Math.Sqrt(sum);
    }

    // Shared exact top-K selection. Higher score ranks above lower; ties break by vertex id.
    internal static List<GraphVectorSearchHit> SelectTopK(List<(ulong VertexId, float Score)> scored, int k)
    {
        // Example: (5, 0.9), (3, 0.9), (7, 0.5) with k 2 sorts to ids 3, 5, 7 and keeps 3 and 5.
        // The input list is sorted and truncated in place.
        scored.Sort((left, right) =>
        {
            var compare = right.Score.CompareTo(left.Score);
            return compare != 0 ? compare : left.VertexId.CompareTo(right.VertexId);
        });

        if (scored.Count > k)
        {
            scored.RemoveRange(k, scored.Count - k);
        }

        var hits = new List<GraphVectorSearchHit>(scored.Count);
        foreach (var (vertexId, score) in scored)
        {
            hits.Add(new GraphVectorSearchHit(vertexId, score));
        }

        return hits;
    }
}
