/*
 * Runs the coordinator side of two-phase commit, applies local commits, serves participant RPCs
 * and applies Raft-committed commands, publishing a new committed root after state changes. The
 * transaction ids, the open transaction and the committed root live in db.Peers and are shared by
 * all paths. Ids are copied into locals, passed by ref to the ops classes and written back
 * afterwards. Local apply and Raft apply write them back only on success, and participant commit
 * writes them back either way. The participant Entry methods take the write lock themselves; the
 * other methods take no lock here.
 */
namespace PelraNor.Storage;

using System.Collections.Immutable;
using PelraNor.Cluster;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;

/// <summary>
/// 2PC coordinator paths, participant apply, and committed root publish.
/// </summary>
internal static class GraphLiveDatabaseTxnKernel
{
    public static Result TryPrepare(PelraNorLiveDatabase db)
    {
        // The first delegate validates frames collected for the local partitions against the
        // engine, schema and secondary indexes. The second collects the open transaction's frames
        // for one given partition.
        return GraphLiveTxnCoordinatorOps.TryPrepare(
            db.Peers.OpenTxn,
            db.PartitionMap,
            db.Peers.Cluster.Raft,
            db.Peers.Cluster.Transport,
            () => GraphLiveTxnStagingOps.TryValidateLocalCommitFrames(
                db.Peers.Engine,
                db.Schema,
                db.Peers.Indexes.Secondary,
                GraphLiveTxnStagingOps.CollectLocalCommitFrames(
                    db.Peers.OpenTxn,
                    db.PartitionMap,
                    db.Peers.Cluster.Raft)),
            partition => GraphLiveTxnStagingOps.CollectFramesForPartition(db.Peers.OpenTxn, partition));
    }

    public static Result TryCommit(PelraNorLiveDatabase db, ulong txnId)
    {
        // The coordinator op drives the commit through callbacks: collect local frames, validate
        // them, dual-write through Raft and apply locally. It reports whether the open transaction
        // should be cleared.
        var commitReset = GraphLiveTxnCoordinatorOps.TryCommit(
            txnId,
            db.Peers.OpenTxn,
            db.PartitionMap,
            db.Peers.Cluster.Transport,
            db.Peers.CoordinatorStore,
            () => GraphLiveTxnStagingOps.CollectLocalCommitFrames(
                db.Peers.OpenTxn,
                db.PartitionMap,
                db.Peers.Cluster.Raft),
            frames => GraphLiveTxnStagingOps.TryValidateLocalCommitFrames(
                db.Peers.Engine,
                db.Schema,
                db.Peers.Indexes.Secondary,
                frames),
            txn =>
            {
                // A dual-write error is rewrapped as the typed result the coordinator expects. On
                // success the partition and log-index pairs are handed on to local apply.
                var dualWrite = TryDualWriteRaft(db, txn, out var writes);
                if (dualWrite.IsError(out var dualWriteError))
                {
                    return Result.Error<ImmutableArray<(GraphPartitionId Partition, ulong LogIndex)>>(dualWriteError);
                }

                return Result.Success(writes);
            },
            (id, frames, writes) => TryApplyLocalCommit(db, id, frames, writes),
            out var resetOpenTxn);
        if (commitReset.IsError(out var commitError))
        {
            return Result.Error(commitError);
        }

        // On error the method returns before this point, so the open transaction stays set. It is
        // cleared only on success, when the coordinator asks for it.
        if (resetOpenTxn)
        {
            db.Peers.OpenTxn = null;
        }

        return Result.Success();
    }

    public static Result TryRecoverCoordinatorCommitDecisions(PelraNorLiveDatabase db)
    {
        // The apply callback copies the recovered frames into a list and applies them with no
        // dual-write entries. The last callback only ever raises NextTxnId past a recovered id.
        // Example: with NextTxnId 5, recovering txn 7 sets it to 8, while recovering txn 3 leaves
        // it at 5.
        return GraphCoordinatorCommitRecovery.TryRecover(
            db.Peers.CoordinatorStore,
            db.Peers.Cluster.Transport,
            db.PartitionMap.LocalNodeId,
            () => db.Peers.CommittedTxnId,
            (txnId, frames) =>
            {
                List<(GraphWalPayloadKind PayloadKind, byte[] Payload)> framesList = [.. frames];
                return TryApplyLocalCommit(db, txnId, framesList, []);
            },
            txnId =>
            {
                if (txnId + 1 > db.Peers.NextTxnId)
                {
                    db.Peers.NextTxnId = txnId + 1;
                }
            });
    }

    public static Result TryApplyLocalCommit(
        PelraNorLiveDatabase db,
        ulong txnId,
        List<(GraphWalPayloadKind PayloadKind, byte[] Payload)> localFrames,
        ImmutableArray<(GraphPartitionId Partition, ulong LogIndex)> dualWrites)
    {
        // The id is passed by ref through a local and stored only after success, so a failed apply
        // leaves CommittedTxnId unchanged.
        var committedTxnId = db.Peers.CommittedTxnId;
        var applyResult = GraphLiveLocalCommitApply.TryApply(
            db.Peers.Engine,
            db.Peers.Wal,
            db.Peers.Indexes,
            db.Schema,
            db.Peers.Cluster.Peer,
            txnId,
            localFrames,
            dualWrites,
            ref committedTxnId);
        if (applyResult.IsError(out var applyError))
        {
            return Result.Error(applyError);
        }

        db.Peers.CommittedTxnId = committedTxnId;
        // With no frames, the id may still advance, but the current root is kept and no new one is
        // built.
        if (localFrames.Count == 0)
        {
            return Result.Success();
        }

        // Indexes are reused only when no frame touches vertex properties; RDF is always reused on
        // this path.
        var reuseIndexes = !GraphTxnMutationPreview.FramesTouchVertexProperties(localFrames);
        return TryPublishCommittedRoot(db, reuseIndexes, reuseRdf: true);
    }

    public static Result TryPublishCommittedRoot(
        PelraNorLiveDatabase db,
        bool reuseIndexes = false,
        bool reuseRdf = false)
    {
        // Builds from the current committed id and state, together with the previous root and the
        // reuse flags. On failure the old root stays published.
        var publish = GraphLiveCommittedRootPublish.TryBuild(
            db.Peers.CommittedTxnId,
            db.Peers.Engine,
            db.Peers.Indexes,
            db.Schema,
            db.Peers.RdfStore,
            db.Peers.CommittedRoot,
            reuseIndexes,
            reuseRdf);
        if (!publish.IsSuccess(out var committedRoot, out var publishError))
        {
            return Result.Error(publishError);
        }

        db.Peers.CommittedRoot = committedRoot;
        return Result.Success();
    }

    /// <summary>
    /// Writes the open transaction's frames for each participant partition through Raft.
    /// Does nothing when there is no cluster peer, transport or open transaction.
    /// </summary>
    public static Result TryDualWriteRaft(
        PelraNorLiveDatabase db,
        ulong txnId,
        out ImmutableArray<(GraphPartitionId Partition, ulong LogIndex)> dualWrites)
    {
        // Set first so the out value is defined on the early success return.
        dualWrites = ImmutableArray<(GraphPartitionId, ulong)>.Empty;
        if (db.Peers.Cluster.Peer == null || db.Peers.Cluster.Transport == null || db.Peers.OpenTxn == null)
        {
            return Result.Success();
        }

        // Participants are copied into an immutable array before the dual write.
        var participants = db.Peers.OpenTxn.Participants.ToImmutableArray();
        return GraphRaftCommandApplyOps.TryDualWrite(
            db.Peers.Cluster.Peer,
            db.Peers.Cluster.Transport,
            db.PartitionMap,
            db.Peers.Cluster.Raft,
            participants,
            partition => GraphLiveTxnStagingOps.CollectFramesForPartition(db.Peers.OpenTxn, partition),
            txnId,
            out dualWrites);
    }

    public static Result TryApplyRaftCommittedCommandsUnlocked(
        PelraNorLiveDatabase db,
        GraphPartitionId partitionId)
    {
        if (db.Peers.Cluster.Peer == null)
        {
            return Result.Success();
        }

        // The committed id and the partition's last applied index before apply are kept to detect
        // progress; a new root is published when applying moved either.
        var beforeTxn = db.Peers.CommittedTxnId;
        // Read before the apply so it can be compared with the value after it.
        var beforeApplied = db.Peers.Cluster.Peer.GetLastApplied(partitionId);
        var committedTxnId = db.Peers.CommittedTxnId;
        var nextTxnId = db.Peers.NextTxnId;
        // Both ids go in by ref through locals and are stored only if the apply succeeds.
        var applyResult = GraphRaftCommandApplyOps.TryApplyCommittedCommands(
            db.Peers.Engine,
            db.Peers.Wal,
            db.Peers.Indexes,
            db.Schema,
            db.Peers.Cluster.Peer,
            partitionId,
            ref committedTxnId,
            ref nextTxnId,
            out var mutated);
        if (applyResult.IsError(out var applyError))
        {
            return Result.Error(applyError);
        }

        db.Peers.CommittedTxnId = committedTxnId;
        db.Peers.NextTxnId = nextTxnId;
        // Example: the last applied index moves from 10 to 12 while the apply reports no mutation.
        // A root is published with indexes reused, because the flag passed is !mutated.
        if (beforeTxn != db.Peers.CommittedTxnId || beforeApplied != db.Peers.Cluster.Peer.GetLastApplied(partitionId))
        {
            return TryPublishCommittedRoot(db, !mutated, reuseRdf: true);
        }

        return Result.Success();
    }

    // --- Participant 2PC RPC --------------------------------------------

    public static Result<GraphTxnPrepareResponse> TryHandlePrepareEntry(
        PelraNorLiveDatabase db,
        GraphTxnPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checks the request for null, then runs the handler under the write lock.
        // TryHandlePrepare itself takes no lock.
        return db.WithWriteLock(() => TryHandlePrepare(db, request));
    }

    public static Result<GraphTxnCommitResponse> TryHandleCommitEntry(
        PelraNorLiveDatabase db,
        GraphTxnCommitRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return db.WithWriteLock(() => TryHandleCommit(db, request));
    }

    public static Result<GraphTxnAbortResponse> TryHandleAbortEntry(
        PelraNorLiveDatabase db,
        GraphTxnAbortRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return db.WithWriteLock(() => TryHandleAbort(db, request));
    }

    public static Result<GraphTxnPrepareResponse> TryHandlePrepare(
        PelraNorLiveDatabase db,
        GraphTxnPrepareRequest request)
    {
        return GraphLiveTxnParticipantRpcOps.TryHandlePrepare(
            db.Peers.Participant,
            request,
            db.PartitionMap,
            db.Peers.Cluster.Raft,
            db.Peers.Engine);
    }

    public static Result<GraphTxnCommitResponse> TryHandleCommit(
        PelraNorLiveDatabase db,
        GraphTxnCommitRequest request)
    {
        // Ids are copied into locals. The publish callback writes them back before building the
        // root.
        var nextTxnId = db.Peers.NextTxnId;
        var committedTxnId = db.Peers.CommittedTxnId;
        var result = GraphLiveTxnParticipantRpcOps.TryHandleCommit(
            db.Peers.Participant,
            request,
            db.Peers.Engine,
            db.Peers.Wal,
            db.Peers.Indexes,
            db.Schema,
            ref nextTxnId,
            ref committedTxnId,
            reuseIndexes =>
            {
                // The ids are written back first, so the published root carries the new one.
                db.Peers.NextTxnId = nextTxnId;
                db.Peers.CommittedTxnId = committedTxnId;
                return TryPublishCommittedRoot(db, reuseIndexes, reuseRdf: true);
            });
        // Stored whatever the outcome, so any values the callee left in the locals persist even
        // when it returns an error.
        db.Peers.NextTxnId = nextTxnId;
        db.Peers.CommittedTxnId = committedTxnId;
        return result;
    }

    public static Result<GraphTxnAbortResponse> TryHandleAbort(
        PelraNorLiveDatabase db,
        GraphTxnAbortRequest request)
    {
        // Only participant state is involved; nothing is published here.
        return GraphLiveTxnParticipantRpcOps.TryHandleAbort(db.Peers.Participant, request);
    }
}
