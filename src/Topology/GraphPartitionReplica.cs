namespace PelraNor.Topology;

/// <summary>One replica of a partition on a node; one replica of each partition leads.</summary>
public readonly record struct GraphPartitionReplica(GraphPartitionId PartitionId, GraphNodeId NodeId, bool IsLeader);
