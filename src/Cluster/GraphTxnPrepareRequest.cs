using System.Collections.Immutable;
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>Asks a partition leader to prepare the frames of a coordinator's transaction (<c>Frames</c> may be default).</summary>
public sealed record GraphTxnPrepareRequest(GraphPartitionId PartitionId, GraphNodeId CoordinatorNodeId, ulong CoordinatorTxnId, ImmutableArray<GraphPreparedTxnMutationFrame> Frames);
