using PelraNor.Json;

namespace PelraNor.Streaming;

/// <summary>Options for streaming edge NDJSON lines into the live store.</summary>
public sealed class GraphNdjsonEdgeLoadOptions
{
    /// <summary>Property name on each JSON object that holds the source vertex id.</summary>
    public string SourcePropertyName { get; init; } = "_source";

    /// <summary>Property name on each JSON object that holds the target vertex id.</summary>
    public string TargetPropertyName { get; init; } = "_target";

    /// <summary>Property name on each JSON object that holds the edge type name.</summary>
    public string TypePropertyName { get; init; } = "_type";

    /// <summary>Maximum row upserts per engine transaction. The final partial batch still commits.</summary>
    public int CommitBatchSize { get; init; } = int.MaxValue;

    /// <summary>
    /// Copies only the three property names; CommitBatchSize is not passed on because batching is
    /// handled by the stream loader, not the per-record writer.
    /// </summary>
    internal GraphJsonEdgeLoadOptions ToJsonOptions()
    {
        return new GraphJsonEdgeLoadOptions
        {
            SourcePropertyName = SourcePropertyName,
            TargetPropertyName = TargetPropertyName,
            TypePropertyName = TypePropertyName,
        };
    }
}
