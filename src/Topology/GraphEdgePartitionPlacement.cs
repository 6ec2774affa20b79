namespace PelraNor.Topology;

/// <summary>The partitions of an edge's two endpoints.</summary>
public readonly record struct GraphEdgePartitionPlacement(GraphPartitionId SourcePartition, GraphPartitionId TargetPartition);
