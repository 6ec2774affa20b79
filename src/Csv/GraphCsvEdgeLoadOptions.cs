namespace PelraNor.Csv;

/// <summary>Options for loading edges from CSV.</summary>
public sealed class GraphCsvEdgeLoadOptions
{
    /// <summary>Source endpoint column name.</summary>
    public string SourceColumnName { get; init; } = "_source";

    /// <summary>Target endpoint column name.</summary>
    public string TargetColumnName { get; init; } = "_target";

    /// <summary>Edge type name column name.</summary>
    public string TypeColumnName { get; init; } = "_type";

    /// <summary>First row is a header when true.</summary>
    public bool HasHeader { get; init; } = true;
}
