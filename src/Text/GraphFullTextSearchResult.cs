namespace PelraNor.Text;

/// <summary>The hits of a full-text search, best first.</summary>
public sealed record GraphFullTextSearchResult(IReadOnlyList<GraphFullTextSearchHit> Hits);
