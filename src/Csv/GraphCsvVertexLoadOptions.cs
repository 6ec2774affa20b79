namespace PelraNor.Csv;

/// <summary>Options for loading vertices from CSV.</summary>
public sealed class GraphCsvVertexLoadOptions
{
    /// <summary>Vertex label name; must have a property schema.</summary>
    public required string LabelName { get; init; }

    /// <summary>Column name for vertex id (unsigned 64-bit text).</summary>
    public string IdColumnName { get; init; } = "_id";

    /// <summary>First row is a header when true.</summary>
    public bool HasHeader { get; init; } = true;
}
