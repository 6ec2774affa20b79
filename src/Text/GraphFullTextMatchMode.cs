namespace PelraNor.Text;

/// <summary>Whether a hit must hold every query token or any of them.</summary>
public enum GraphFullTextMatchMode : byte
{
    AllTokens = 0,
    AnyToken = 1
}
