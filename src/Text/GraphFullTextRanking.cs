namespace PelraNor.Text;

/// <summary>How full-text hits are scored.</summary>
public enum GraphFullTextRanking : byte
{
    TokenCount = 0,
    Bm25 = 1
}
