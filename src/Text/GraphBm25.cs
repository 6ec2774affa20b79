/*
 * Computes BM25 relevance parts: Idf weights a term by how few documents contain it, and TermScore
 * scales that weight by a saturating, length-normalized term frequency, so a caller computes Idf
 * once per term and passes it to TermScore for each document.
 */
namespace PelraNor.Text;

/// <summary>BM25 scoring helpers.</summary>
internal static class GraphBm25
{
    /// <summary>Robertson–Spärck Jones <c>idf(term)</c> for a populated BM25 field.</summary>
    internal static float Idf(int documentCount, int documentFrequency)
    {
        if (documentCount < 1 || documentFrequency < 1)
            return 0f;

        var n = (double)documentCount;
        var df = (double)documentFrequency;
        // Example: n=10, df=2 gives 1 + 8.5/2.5 = 4.4 and ln 4.4 ≈ 1.48.
        return (float)Math.Log(1d + ((n - df + 0.5d) / (df + 0.5d)));
    }

    /// <summary>Per-term BM25 contribution using the Lucene-style <c>k1</c> term-frequency saturation.</summary>
    internal static float TermScore(
        float idf,
        int termFrequency,
        int documentLength,
        double averageDocumentLength,
        GraphBm25Parameters parameters)
    {
        if (termFrequency < 1 || idf <= 0f)
            return 0f;

        var tf = (double)termFrequency;
        var dl = Math.Max(1, documentLength);
        // A non-positive average falls back to this document's length, making the length ratio 1.
        var avgdl = averageDocumentLength > 0 ? averageDocumentLength : dl;
        var k1 = parameters.K1;
        var b = parameters.B;
        var denom = tf + k1 * (1d - b + (b * (dl / avgdl)));
        return (float)(idf * ((tf * (k1 + 1d)) / denom));
    }
}
