namespace PelraNor.Parquet;

/// <summary>Tunables for loading a labeled vertex partition from Parquet.</summary>
public sealed class GraphParquetVertexLoadOptions
{
    /// <summary>Graph vertex label to tag every loaded vertex with.</summary>
    public required string LabelName{get;init;}
    /// <summary>Column holding the vertex id.</summary>
    public string IdColumnName{get;init;}="_id";
}
