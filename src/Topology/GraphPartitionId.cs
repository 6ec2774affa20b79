namespace PelraNor.Topology;

/// <summary>A partition id; a vertex belongs to partition <c>vertexId % PartitionCount</c>.</summary>
public readonly record struct GraphPartitionId(uint Value);
