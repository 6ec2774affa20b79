using System.Collections.Immutable;
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>The Raft view of one partition: its leader, term and voters.</summary>
public sealed record GraphRaftPartitionState(GraphPartitionId PartitionId, GraphNodeId Leader, ulong Term, ImmutableArray<GraphNodeId> Voters);
