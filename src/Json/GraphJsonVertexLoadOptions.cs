/*
 * Names the target vertex label and the JSON property that holds each vertex id.
 */
namespace PelraNor.Json;

public sealed class GraphJsonVertexLoadOptions
{
    public required string LabelName { get; init; }

    public string IdPropertyName { get; init; } = "_id";
}
