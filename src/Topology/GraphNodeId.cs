namespace PelraNor.Topology;

/// <summary>The id of a cluster node.</summary>
public readonly record struct GraphNodeId(string Value);
