/*
 * Extension methods that run one transaction at a time on a live graph database: begin, stage
 * vertex and edge upserts and deletes, prepare, commit or abort. The shared slot db.Peers.OpenTxn
 * holds the open transaction, and most methods fail with a Txn error unless the given id matches
 * it. Every step runs under the database's read or write lock, either through
 * WithReadLock/WithWriteLock or directly on db.Peers.Gate. Write methods first try a shortcut: if
 * nothing has been staged yet, the affected vertices sit in locally led partitions and the engine
 * already holds the requested state, they return success without staging. Otherwise they pass the
 * write to GraphLiveTxnStagingOps, and the cells variants first encode typed properties through
 * the schema.
 */
using System.Collections.Immutable;

using PelraNor.Cluster;
using PelraNor.Topology;
using LorrovexWire;

using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor;

/// <summary>Public facade for cross-partition transactions on a live graph database.</summary>
public static class PelraNorLiveDatabaseTxnExtensions
{
    /// <returns>The new transaction id on success, or a <see cref="Robotico.Result.Result{T}" /> failure.</returns>
    public static Result<ulong> TryBeginTxn(this PelraNorLiveDatabase db)
    {
        // The check for an open transaction and the allocation of the next id happen inside one
        // write-lock callback, so two concurrent begins cannot both find the slot empty.
        return db.WithWriteLock(() =>
        {
            // Only one transaction may be open per database; a second begin fails instead of
            // nesting.
            if (db.Peers.OpenTxn is not null)
            {
                return Result.Error<ulong>(GraphErrors.Txn("A transaction is already open."));
            }

            // The current counter value becomes the id: if NextTxnId is 7, this returns 7 and
            // leaves 8 for the next begin.
            var txnId = db.Peers.NextTxnId;
            db.Peers.NextTxnId = txnId + 1;
            db.Peers.OpenTxn = new GraphLiveOpenTxn(txnId);
            return Result.Success(txnId);
        });
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryUpsertVertex(
        this PelraNorLiveDatabase db,
        ulong txnId,
        ulong vertexId,
        ReadOnlySpan<uint> labelIds,
        ReadOnlySpan<byte> propertyRowBody)
    {
        // Checked before the gate is taken, so a disposed database throws instead of returning an
        // error result.
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);

        // The gate is taken directly because the ReadOnlySpan parameters are ref structs and
        // cannot be captured by a WithWriteLock lambda.
        db.Peers.Gate.EnterWriteLock();
        try
        {
            // No-op shortcut: the transaction has staged nothing, the vertex is led locally and
            // the engine already holds the same labels and property bytes. A missing or mismatched
            // transaction skips the shortcut and goes to staging.
            if (UnchangedLocal(db, txnId, vertexId) &&
                db.Peers.Engine.SameVertex(vertexId, labelIds, propertyRowBody))
            {
                return Result.Success();
            }

            // The open transaction, which may be null, is passed together with the partition map
            // and the cluster raft and transport handles.
            return GraphLiveTxnStagingOps.TryStageUpsertVertex(
                db.Peers.OpenTxn,
                db.PartitionMap,
                db.Peers.Cluster.Raft,
                db.Peers.Cluster.Transport,
                txnId,
                vertexId,
                labelIds,
                propertyRowBody);
        }
        finally
        {
            // Runs even if staging throws, so the write lock is never left held.
            db.Peers.Gate.ExitWriteLock();
        }
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryUpsertVertexCells(
        this PelraNorLiveDatabase db,
        ulong txnId,
        ulong vertexId,
        ReadOnlySpan<uint> labelIds,
        ImmutableArray<LorrovexCellValue> cells)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);

        // Rejected before any lock is taken, because the first label id picks the schema used to
        // encode the cells.
        if (labelIds.Length == 0)
        {
            return Result.Error(GraphErrors.Schema("Vertex requires at least one label id."));
        }

        string labelName;
        // The read lock is held only long enough to look up the label name. It is released before
        // encoding, so schema work does not block other callers.
        db.Peers.Gate.EnterReadLock();
        try
        {
            // Label ids index Engine.Labels: with three labels, ids 0 to 2 resolve and 3 fails
            // here.
            if (labelIds[0] >= (uint)db.Peers.Engine.Labels.Count)
            {
                return Result.Error(GraphErrors.Txn($"Unknown label id {labelIds[0]}."));
            }

            labelName = db.Peers.Engine.Labels[(int)labelIds[0]];
        }
        finally
        {
            db.Peers.Gate.ExitReadLock();
        }

        // Encoding runs outside any lock. The body then goes through TryUpsertVertex, which takes
        // the write lock and applies the same no-op check.
        var bodyResult = db.Schema.TryEncodeVertexProperties(labelName, cells);
        if (!bodyResult.IsSuccess(out var body, out var bodyError))
        {
            return Result.Error(bodyError);
        }

        return TryUpsertVertex(db, txnId, vertexId, labelIds, body);
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryUpsertEdge(
        this PelraNorLiveDatabase db,
        ulong txnId,
        ulong source,
        ulong target,
        uint edgeTypeId)
    {
        return db.WithWriteLock(() =>
        {
            // This upsert carries no properties, so the edge already existing with this type is
            // enough to make it a no-op. Both endpoints must be in locally led partitions.
            if (UnchangedLocalEdge(db, txnId, source, target) &&
                db.Peers.Engine.HasOutEdge(source, target, edgeTypeId))
            {
                return Result.Success();
            }

            return GraphLiveTxnStagingOps.TryStageUpsertEdge(
                db.Peers.OpenTxn,
                db.PartitionMap,
                db.Peers.Cluster.Raft,
                db.Peers.Cluster.Transport,
                txnId,
                source,
                target,
                edgeTypeId);
        });
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryUpsertEdgeCells(
        this PelraNorLiveDatabase db,
        ulong txnId,
        ulong source,
        ulong target,
        uint edgeTypeId,
        ImmutableArray<LorrovexCellValue> cells)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);

        string edgeTypeName;
        db.Peers.Gate.EnterReadLock();
        try
        {
            // Edge type ids index Engine.EdgeTypes, so any id at or above its count is rejected
            // before encoding.
            if (edgeTypeId >= (uint)db.Peers.Engine.EdgeTypes.Count)
            {
                return Result.Error(GraphErrors.Txn($"Unknown edge type id {edgeTypeId}."));
            }

            edgeTypeName = db.Peers.Engine.EdgeTypes[(int)edgeTypeId];
        }
        finally
        {
            db.Peers.Gate.ExitReadLock();
        }

        // The properties are encoded between the read lock and the write lock, so no lock is held
        // while encoding.
        var bodyResult = db.Schema.TryEncodeEdgeProperties(edgeTypeName, cells);
        if (!bodyResult.IsSuccess(out var body, out var bodyError))
        {
            return Result.Error(bodyError);
        }

        db.Peers.Gate.EnterWriteLock();
        try
        {
            // The stored property bag must match the newly encoded body byte for byte. If the edge
            // is missing or any byte differs, the write is staged.
            if (UnchangedLocalEdge(db, txnId, source, target) &&
                db.Peers.Engine.TryGetEdgePropertyBag(source, target, edgeTypeId, out var existing) &&
                existing.AsSpan().SequenceEqual(body))
            {
                return Result.Success();
            }

            return GraphLiveTxnStagingOps.TryStageUpsertEdgeCells(
                db.Peers.OpenTxn,
                db.PartitionMap,
                db.Peers.Cluster.Raft,
                db.Peers.Cluster.Transport,
                txnId,
                source,
                target,
                edgeTypeId,
                body);
        }
        finally
        {
            db.Peers.Gate.ExitWriteLock();
        }
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryDeleteVertex(this PelraNorLiveDatabase db, ulong txnId, ulong vertexId)
    {
        return db.WithWriteLock(() =>
        {
            // Deleting a vertex that the engine already marks as a tombstone is a no-op under the
            // same local, nothing-staged conditions.
            if (UnchangedLocal(db, txnId, vertexId) && db.Peers.Engine.IsTombstone(vertexId))
            {
                return Result.Success();
            }

            return GraphLiveTxnStagingOps.TryStageDeleteVertex(
                db.Peers.OpenTxn,
                db.PartitionMap,
                db.Peers.Cluster.Raft,
                db.Peers.Cluster.Transport,
                txnId,
                vertexId);
        });
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryDeleteEdge(
        this PelraNorLiveDatabase db,
        ulong txnId,
        ulong source,
        ulong target,
        uint edgeTypeId)
    {
        return db.WithWriteLock(() =>
        {
            // Deleting an edge that the engine already reports absent is skipped under the same
            // conditions.
            if (UnchangedLocalEdge(db, txnId, source, target) &&
                db.Peers.Engine.EdgeAlreadyAbsent(source, target, edgeTypeId))
            {
                return Result.Success();
            }

            return GraphLiveTxnStagingOps.TryStageDeleteEdge(
                db.Peers.OpenTxn,
                db.PartitionMap,
                db.Peers.Cluster.Raft,
                db.Peers.Cluster.Transport,
                txnId,
                source,
                target,
                edgeTypeId);
        });
    }

    /// <returns>The participant partitions on success, or a <see cref="Robotico.Result.Result{T}" /> failure.</returns>
    public static Result<ImmutableArray<GraphPartitionId>> TryGetTxnParticipants(
        this PelraNorLiveDatabase db,
        ulong txnId)
    {
        // The participants are returned as an immutable copy, so later staging does not change
        // what the caller holds.
        return db.WithReadLock(() =>
            db.Peers.OpenTxn is null || db.Peers.OpenTxn.TxnId != txnId
                ? Result.Error<ImmutableArray<GraphPartitionId>>(GraphErrors.Txn("Unknown or inactive txn id."))
                : Result.Success(db.Peers.OpenTxn.Participants.ToImmutableArray()));
    }

    /// <returns>The coordination mode on success, or a <see cref="Robotico.Result.Result{T}" /> failure.</returns>
    public static Result<GraphTxnCoordMode> TryGetTxnCoordMode(this PelraNorLiveDatabase db, ulong txnId)
    {
        // The last argument tells the coordinator whether a cluster transport exists. The mode is
        // derived from the current participants under the read lock.
        return db.WithReadLock(() =>
            db.Peers.OpenTxn is null || db.Peers.OpenTxn.TxnId != txnId
                ? Result.Error<GraphTxnCoordMode>(GraphErrors.Txn("Unknown or inactive txn id."))
                : Result.Success(
                    GraphCrossPartitionTxnCoordinator.Classify(
                        db.PartitionMap,
                        db.Peers.Cluster.Raft,
                        db.Peers.OpenTxn.Participants.ToImmutableArray(),
                        db.Peers.Cluster.Transport is not null)));
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryPrepareTxn(this PelraNorLiveDatabase db, ulong txnId)
    {
        // Prepare runs only for the matching open transaction and under the write lock.
        return db.WithWriteLock(() =>
            db.Peers.OpenTxn is null || db.Peers.OpenTxn.TxnId != txnId
                ? Result.Error(GraphErrors.Txn("Unknown or inactive txn id."))
                : db.TryPrepareUnlocked());
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryCommitPreparedTxn(this PelraNorLiveDatabase db, ulong txnId)
    {
        return db.WithWriteLock(() =>
        {
            if (db.Peers.OpenTxn is null || db.Peers.OpenTxn.TxnId != txnId)
            {
                return Result.Error(GraphErrors.Txn("Unknown or inactive txn id."));
            }

            // Commit is refused unless the coordinator confirms the transaction is already in the
            // prepared phase.
            var phaseResult = GraphCrossPartitionTxnCoordinator.TryRequirePrepared(db.Peers.OpenTxn.Phase);
            if (phaseResult.IsError(out var phaseError))
            {
                return Result.Error(phaseError);
            }

            return db.TryCommitUnlocked(txnId);
        });
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryCommitTxn(this PelraNorLiveDatabase db, ulong txnId)
    {
        return db.WithWriteLock(() =>
        {
            if (db.Peers.OpenTxn is null || db.Peers.OpenTxn.TxnId != txnId)
            {
                return Result.Error(GraphErrors.Txn("Unknown or inactive txn id."));
            }

            // Prepare and commit run inside one write-lock callback, so no other writer can slip
            // in between them. A failed prepare skips the commit.
            var prepareResult = db.TryPrepareUnlocked();
            if (prepareResult.IsError(out var prepareError))
            {
                return Result.Error(prepareError);
            }

            return db.TryCommitUnlocked(txnId);
        });
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryAbortTxn(this PelraNorLiveDatabase db, ulong txnId)
    {
        return db.WithWriteLock(() =>
        {
            if (db.Peers.OpenTxn is null || db.Peers.OpenTxn.TxnId != txnId)
            {
                return Result.Error(GraphErrors.Txn("Unknown or inactive txn id."));
            }

            // Abort is handed the WAL and the transport along with the open transaction and the
            // partition map.
            var abortResult = GraphLiveTxnAbortOps.TryAbort(
                db.Peers.OpenTxn,
                db.PartitionMap,
                db.Peers.Cluster.Transport,
                db.Peers.Wal);
            if (abortResult.IsError(out var abortError))
            {
                return Result.Error(abortError);
            }

            // The slot is cleared only after abort succeeds. On failure the transaction stays
            // open, and the same id can be used to abort again.
            db.Peers.OpenTxn = null;
            return Result.Success();
        });
    }

    /// <returns>Success, or a <see cref="Robotico.Result.Result" /> failure.</returns>
    public static Result TryCompactPreparedTxnSidecar(this PelraNorLiveDatabase db)
    {
        return db.WithWriteLock(() =>
        {
            // Compaction is refused while a transaction is open.
            var gateResult = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn, "compact prepared sidecar");
            if (gateResult.IsError(out var gateError))
            {
                return Result.Error(gateError);
            }

            return db.Peers.Participant.TryCompact();
        });
    }

    /// <summary>
    /// Comparing with engine state is only valid while nothing is staged: after a staged delete, an
    /// upsert with the old values would match the engine yet still be needed. So any staged frame
    /// turns the shortcut off.
    /// </summary>
    private static bool UnchangedLocal(PelraNorLiveDatabase db, ulong txnId, ulong vertexId)
    {
        if (db.Peers.OpenTxn is null ||
            db.Peers.OpenTxn.TxnId != txnId ||
            db.Peers.OpenTxn.Frames.Count != 0)
        {
            return false;
        }

        return LocalLeader(db, vertexId);
    }

    private static bool UnchangedLocalEdge(PelraNorLiveDatabase db, ulong txnId, ulong source, ulong target)
    {
        // The source must pass the full check, and the target must also be in a locally led
        // partition.
        return UnchangedLocal(db, txnId, source) && LocalLeader(db, target);
    }

    private static bool LocalLeader(PelraNorLiveDatabase db, ulong vertexId)
    {
        // A vertex whose partition cannot be resolved counts as not local, which turns the
        // shortcut off rather than failing the call.
        if (!GraphPartitionPlacement.TryResolve(db.PartitionMap, vertexId).IsSuccess(
                out var partition,
                out _))
        {
            return false;
        }

        // Leadership is judged from the partition map together with the cluster's raft state.
        return GraphPartitionPlacement.IsEffectiveLocalLeader(
            db.PartitionMap,
            partition,
            db.Peers.Cluster.Raft);
    }
}
