using System.Collections.Immutable;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>Classifies how a transaction is coordinated and checks its phase.</summary>
internal static class GraphCrossPartitionTxnCoordinator
{
    /// <summary>
    /// <c>Local</c> without a transport or on a single node; otherwise distributed, with a local
    /// coordinator when this node leads every participant.
    /// </summary>
    internal static GraphTxnCoordMode Classify(
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        ImmutableArray<GraphPartitionId> participants,
        bool hasTransport)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        if (!hasTransport || partitionMap.NodeIds.Length <= 1)
        {
            return GraphTxnCoordMode.Local;
        }

        var participantList = participants.IsDefault ? [] : participants;
        return participantList.All(p => GraphPartitionPlacement.IsEffectiveLocalLeader(partitionMap, p, raft))
            ? GraphTxnCoordMode.DistributedLocalCoordinator
            : GraphTxnCoordMode.DistributedSagaCoordinator;
    }

    internal static Result TryRequirePrepared(GraphTxnCoordPhase phase) =>
        phase == GraphTxnCoordPhase.Preparing
            ? Result.Success()
            : Result.Error(GraphErrors.TxnCoord("Transaction is not prepared; call TryPrepareTxn first."));
}
