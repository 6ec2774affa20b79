using System.Text;

namespace PelraNor.Text;

/// <summary>
/// Splits text on every run of characters that are neither letters nor digits and lower-cases the
/// tokens with the invariant culture, keeping order and repeats. Indexing and querying share it.
/// </summary>
internal static class GraphFullTextTokenizer
{
    internal static List<string> Tokenize(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var tokens = new List<string>();
        var current = new StringBuilder();
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsLetterOrDigit(rune))
            {
                current.Append(Rune.ToLowerInvariant(rune).ToString());
                continue;
            }

            Flush(tokens, current);
        }

        Flush(tokens, current);
        return tokens;
    }

    private static void Flush(List<string> tokens, StringBuilder current)
    {
        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
            current.Clear();
        }
    }
}
