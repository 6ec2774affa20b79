namespace PelraNor.Diagnostics;

/// <summary>The language of a recorded query.</summary>
public enum GraphQueryLanguage : byte
{
    Gql = 0,
    Sparql = 1
}
