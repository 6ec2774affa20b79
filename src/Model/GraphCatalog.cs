using System.Collections.Immutable;

namespace PelraNor.Model;

/// <summary>The label and edge-type names of a store; an id is the position of its name.</summary>
public sealed record GraphCatalog(ImmutableArray<string> Labels, ImmutableArray<string> EdgeTypes)
{
    public static GraphCatalog Empty { get; } = new([], []);
}
