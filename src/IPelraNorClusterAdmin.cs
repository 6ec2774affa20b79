/*
 * Declares the cluster operations a live database exposes; every member reports success or failure
 * through a Result.
 */
using Robotico.Result;

namespace PelraNor;

/// <summary>The cluster operations of a live database.</summary>
public interface IPelraNorClusterAdmin
{
    Result TryAttachClusterRpcTransport(PelraNor.Cluster.IGraphRaftRpcTransport transport);

    Result TryAttachRaftPeer(PelraNor.Cluster.GraphRaftPeerRuntime peer);

    /// <summary>
    /// A null durableLogRoot is the default when no root is given.
    /// </summary>
    Result TryEnableRaft(string? durableLogRoot = null);

    Result TryFailoverPartition(PelraNor.Topology.GraphPartitionId partitionId, PelraNor.Topology.GraphNodeId failedLeader);

    Result TryApplyRaftState(PelraNor.Cluster.GraphRaftClusterState state);

    Result TryRebalancePartition(PelraNor.Topology.GraphPartitionId partitionId, IReadOnlyList<string> newReplicaNodeIds);
}
