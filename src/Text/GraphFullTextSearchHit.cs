namespace PelraNor.Text;

/// <summary>One full-text hit and its score.</summary>
public sealed record GraphFullTextSearchHit(ulong VertexId, float Score);
