namespace PelraNor.Rdf;

/// <summary>The RDF quads of a store: a set that keeps insertion order.</summary>
internal sealed class RdfQuadStore
{
    private readonly List<RdfQuad> _order = [];
    private readonly HashSet<RdfQuad> _set = [];

    internal int Count => _order.Count;

    /// <summary>Adding a quad that is already held does nothing.</summary>
    internal void Add(RdfQuad quad)
    {
        ArgumentNullException.ThrowIfNull(quad);
        if (_set.Add(quad))
        {
            _order.Add(quad);
        }
    }

    internal void Clear()
    {
        _order.Clear();
        _set.Clear();
    }

    internal RdfQuadStore Clone()
    {
        var clone = new RdfQuadStore();
        foreach (var quad in _order)
        {
            clone.Add(quad);
        }

        return clone;
    }

    internal IReadOnlyList<RdfQuad> Snapshot() => [.. _order];
}
