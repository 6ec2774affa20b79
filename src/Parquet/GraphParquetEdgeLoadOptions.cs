/*
 * Three init-only column-name settings, each with an underscore-prefixed default, for edge loads.
 */
namespace PelraNor.Parquet;

public sealed class GraphParquetEdgeLoadOptions
{
    public string SourceColumnName { get; init; } = "_source";
    public string TargetColumnName { get; init; } = "_target";
    public string TypeColumnName { get; init; } = "_type";
}
