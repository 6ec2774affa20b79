using PelraNor.Json;

namespace PelraNor.Streaming;

/// <summary>Options for streaming vertex NDJSON lines into the live store.</summary>
public sealed class GraphNdjsonVertexLoadOptions
{
    /// <summary>Target vertex label (must have a registered property schema).</summary>
    public required string LabelName { get; init; }

    /// <summary>Property name on each JSON object that holds the vertex id.</summary>
    public string IdPropertyName { get; init; } = "_id";

    /// <summary>
    /// Maximum vertex upserts per engine transaction. The final partial batch still commits.
    /// Default is effectively one transaction per entire stream.
    /// </summary>
    public int CommitBatchSize { get; init; } = int.MaxValue;

    /// <summary>
    /// Only the label and id property name are passed on; batching stays in the stream loader.
    /// </summary>
    internal GraphJsonVertexLoadOptions ToJsonOptions()
    {
        return new GraphJsonVertexLoadOptions
        {
            LabelName = LabelName,
            IdPropertyName = IdPropertyName,
        };
    }
}
