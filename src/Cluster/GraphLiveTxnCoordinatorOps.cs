/*
 * Runs a two-phase commit driven from this node. TryPrepare validates the local frames and groups
 * each participant this node does not lead, and that has frames, under its leader. It then sends
 * one prepare per leader, collecting yes votes in PreparedRemoteLeaders, and sets the phase to
 * Preparing. TryCommit reads that set. With remote leaders, it records the decision before the
 * Raft dual write, applies locally, then sends commits; recovery finishes any decision left
 * recorded. The caller resets its open transaction only when resetOpenTxn is true.
 */
using System.Collections.Immutable;
using PelraNor.Storage;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>The coordinator's prepare and commit of the open transaction, locally and across leaders.</summary>
internal static class GraphLiveTxnCoordinatorOps
{
    /// <summary>
    /// Validates the local frames, then sends one prepare per remote leader node (in ordinal order of
    /// node id) with that node's frames; a refusal aborts the leaders prepared so far.
    /// </summary>
    internal static Result TryPrepare(
        GraphLiveOpenTxn? openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        Func<Result> validateLocalFrames,
        Func<GraphPartitionId, ImmutableArray<GraphPreparedTxnMutationFrame>> framesForPartition)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        ArgumentNullException.ThrowIfNull(validateLocalFrames);
        ArgumentNullException.ThrowIfNull(framesForPartition);
        if (openTxn is null)
        {
            return Result.Error(GraphErrors.Txn("Unknown or inactive txn id."));
        }

        // Local validation runs first, so a local error sends nothing over the network.
        var validated = validateLocalFrames();
        if (validated.IsError(out _))
        {
            return validated;
        }

        // Remote partitions with frames, grouped by their effective leader node.
        var groups = new SortedDictionary<string, List<(GraphPartitionId Partition, ImmutableArray<GraphPreparedTxnMutationFrame> Frames)>>(StringComparer.Ordinal);
        // Participants are visited in ascending id order, so group[0] is each leader's lowest
        // partition. The ordinal SortedDictionary then sends prepares in ordinal order of node id.
        foreach (var partition in openTxn.Participants.OrderBy(p => p.Value))
        {
            // Partitions this node effectively leads are skipped here; their frames go through the
            // local validation and the commit path.
            if (GraphPartitionPlacement.IsEffectiveLocalLeader(partitionMap, partition, raft))
            {
                continue;
            }

            var frames = framesForPartition(partition);
            if (frames.IsDefaultOrEmpty)
            {
                continue;
            }

            if (!GraphPartitionPlacement.TryGetEffectiveLeader(partitionMap, partition, raft, out var leader))
            {
                return Result.Error(GraphErrors.TxnCoord($"Partition {partition.Value} has no leader."));
            }

            if (!groups.TryGetValue(leader.Value, out var group))
            {
                groups[leader.Value] = group = [];
            }

            group.Add((partition, frames));
        }

        // A transport is needed only when some partition with frames is led elsewhere.
        if (groups.Count > 0 && transport is null)
        {
            return Result.Error(GraphErrors.TxnCoord("Partitions led by other nodes need a cluster transport."));
        }

        foreach (var (leaderId, group) in groups)
        {
            var leader = new GraphNodeId(leaderId);
            // The request names the leader's lowest partition but carries the frames of all its
            // partitions, in partition order. For example, for partitions 2 and 5 led by node b,
            // it carries partition 2 with the frames of 2 then 5.
            var request = new GraphTxnPrepareRequest(
                group[0].Partition,
                partitionMap.LocalNodeId,
                openTxn.TxnId,
                [.. group.SelectMany(g => g.Frames)]);
            // The check above guarantees a transport whenever any group exists.
            var sent = transport!.TrySendPrepare(leader, request);
            string? code = null;
            if (!sent.IsSuccess(out var response, out var sendError))
            {
                code = sendError.Code;
            }
            else if (!response.Prepared)
            {
                code = response.ErrorCode;
            }

            if (code is not null)
            {
                // Only leaders that already voted yes are aborted, not the refusing one. The set
                // is cleared and the phase stays as it was.
                GraphClusterTxnRemoteOps.AbortPreparedRemotes(transport, partitionMap.LocalNodeId, openTxn.TxnId, openTxn.PreparedRemoteLeaders);
                openTxn.PreparedRemoteLeaders.Clear();
                return Result.Error(GraphErrors.TxnPrep($"Node '{leader.Value}' refused prepare ({code})."));
            }

            openTxn.PreparedRemoteLeaders.Add(leader);
        }

        openTxn.Phase = GraphTxnCoordPhase.Preparing;
        return Result.Success();
    }

    /// <summary>
    /// Records the commit decision when remote leaders prepared, replicates through Raft, applies
    /// the local frames, then commits the remote leaders. An error before the local apply leaves the
    /// transaction open.
    /// </summary>
    internal static Result TryCommit(
        ulong txnId,
        GraphLiveOpenTxn? openTxn,
        GraphPartitionMap partitionMap,
        IGraphRaftRpcTransport? transport,
        GraphCoordinatorTxnStore coordinatorStore,
        Func<List<GraphPreparedTxnMutationFrame>> collectLocalFrames,
        Func<List<GraphPreparedTxnMutationFrame>, Result> validateLocalFrames,
        Func<ulong, Result<ImmutableArray<(GraphPartitionId Partition, ulong LogIndex)>>> dualWriteRaft,
        Func<ulong, List<GraphPreparedTxnMutationFrame>, ImmutableArray<(GraphPartitionId Partition, ulong LogIndex)>, Result> applyLocalCommit,
        out bool resetOpenTxn)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        ArgumentNullException.ThrowIfNull(coordinatorStore);
        ArgumentNullException.ThrowIfNull(collectLocalFrames);
        ArgumentNullException.ThrowIfNull(validateLocalFrames);
        ArgumentNullException.ThrowIfNull(dualWriteRaft);
        ArgumentNullException.ThrowIfNull(applyLocalCommit);
        // Every early return leaves this false, so the caller keeps the transaction open.
        resetOpenTxn = false;
        // The given id must match the open transaction; a stale id is refused.
        if (openTxn is null || openTxn.TxnId != txnId)
        {
            return Result.Error(GraphErrors.Txn("Unknown or inactive txn id."));
        }

        var frames = collectLocalFrames();
        var validated = validateLocalFrames(frames);
        if (validated.IsError(out _))
        {
            return validated;
        }

        // The list is a snapshot of the prepared leaders; an empty list means a purely local
        // commit with nothing recorded for recovery.
        var remoteLeaders = openTxn.PreparedRemoteLeaders.ToList();
        if (remoteLeaders.Count > 0)
        {
            var recorded = coordinatorStore.TryRecordCommit(txnId, frames, remoteLeaders);
            if (recorded.IsError(out _))
            {
                return recorded;
            }
        }

        // The dual write returns a Raft log index per partition, which is passed on to the local
        // apply.
        if (!dualWriteRaft(txnId).IsSuccess(out var writes, out var dualWriteError))
        {
            // The recorded decision is forgotten, so a recovery never commits what the caller aborts.
            if (remoteLeaders.Count > 0)
            {
                coordinatorStore.TryForget(txnId);
            }

            return Result.Error(dualWriteError);
        }

        // If the local apply fails after the dual write, a recorded decision is not forgotten.
        // Recovery can then apply its local frames later, and resetOpenTxn stays false.
        var applied = applyLocalCommit(txnId, frames, writes);
        if (applied.IsError(out _))
        {
            return applied;
        }

        // The commit is decided once it is recorded: leaders that did not acknowledge keep the
        // decision for recovery.
        if (remoteLeaders.Count > 0 && transport is not null &&
            GraphClusterTxnRemoteOps.TryCommitRemotes(transport, partitionMap.LocalNodeId, txnId, remoteLeaders).IsSuccess())
        {
            // The decision is forgotten only when every leader acknowledged; the result of the
            // forget is not checked here.
            coordinatorStore.TryForget(txnId);
        }

        // The caller drops its open transaction only on this successful path.
        resetOpenTxn = true;
        return Result.Success();
    }
}
