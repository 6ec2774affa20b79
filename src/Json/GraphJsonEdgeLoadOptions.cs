/*
 * Names the JSON properties an edge object uses for its source id, target id and type.
 */
namespace PelraNor.Json;

public sealed class GraphJsonEdgeLoadOptions
{
    public string SourcePropertyName { get; init; } = "_source";

    public string TargetPropertyName { get; init; } = "_target";

    public string TypePropertyName { get; init; } = "_type";
}
