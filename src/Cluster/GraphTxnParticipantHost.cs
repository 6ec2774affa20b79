/*
 * Acts as the participant side of a two-phase graph transaction, one prepared branch per
 * coordinator node and transaction id. Prepare checks leadership, pads and previews the frames,
 * writes the branch to the sidecar store, and then remembers it in memory. Commit writes the
 * frames to the WAL between begin and commit markers, applies them to the engine, forgets the
 * branch, and maintains indexes when vertex frames were present. Abort forgets the branch.
 * Failures come back as successful Results carrying a false response and an error code, not as
 * Result errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using PelraNor;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Cluster;

internal sealed class GraphTxnParticipantHost
{
    private readonly GraphPreparedTxnStore _store;
    /// <summary>
    /// In-memory mirror of the store's active branches. Commit and abort keep the two in step by
    /// forgetting in the store before removing here.
    /// </summary>
    private readonly Dictionary<PreparedBranchKey, PreparedTxnBranch> _branches = new();

    internal GraphTxnParticipantHost(GraphPreparedTxnStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;

        // Rebuilds the mirror from whatever the store still holds, so branches prepared before a
        // restart can still be committed or aborted.
        foreach (var snapshot in store.CaptureActiveBranches())
        {
            var key = new PreparedBranchKey(snapshot.CoordinatorNodeId.Value, snapshot.CoordinatorTxnId);
            _branches[key] = new PreparedTxnBranch(snapshot.PartitionId, snapshot.Frames);
        }
    }

    internal string SidecarPath => _store.Path;

    internal int ActivePreparedBranchCount => _branches.Count;

    internal Result TryCompact() => _store.TryCompact();

    internal Result<GraphTxnPrepareResponse> TryHandlePrepare(
        GraphTxnPrepareRequest request,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState raft,
        LiveGraphEngine engine)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(partitionMap);
        ArgumentNullException.ThrowIfNull(engine);

        // A non-leader refuses with a false response instead of an error. The coordinator can then
        // route the request elsewhere.
        if (!GraphPartitionPlacement.IsEffectiveLocalLeader(partitionMap, request.PartitionId, raft))
            return Result.Success(new GraphTxnPrepareResponse(false, "MGR_TXN_COORD"));

        var key = new PreparedBranchKey(request.CoordinatorNodeId.Value, request.CoordinatorTxnId);
        // A repeated prepare for a branch already held is answered yes without re-validating or
        // re-persisting.
        if (_branches.ContainsKey(key))
            return Result.Success(new GraphTxnPrepareResponse(true, ""));

        // A default ImmutableArray cannot be enumerated, so it is replaced by Empty before padding
        // and preview walk it.
        var frames = request.Frames.IsDefault ? ImmutableArray<GraphPreparedTxnMutationFrame>.Empty : request.Frames;

        var padded = GraphTxnEngineApply.TryPadForDistributedFrames(engine, frames);
        if (padded.IsError(out var padError))
            return Result.Success(new GraphTxnPrepareResponse(false, padError!.Code ?? "MGR_TXN_COORD"));

        // Read after padding, so preview starts from the count the engine holds once its slots
        // have been grown. The liveness map starts empty, as TryPreview requires.
        var pendingVertexCount = engine.VertexCount;
        var pendingAlive = new Dictionary<ulong, bool>();
        foreach (var (kind, payload) in frames)
        {
            var preview = GraphTxnMutationPreview.TryPreview(engine, kind, payload, ref pendingVertexCount, pendingAlive);
            if (preview.IsError(out var prepError))
                return Result.Success(new GraphTxnPrepareResponse(false, prepError!.Code ?? "MGR_TXN_COORD"));
        }

        // Persisting comes before the in-memory insert. A store failure then leaves no branch
        // behind, and a retried prepare is validated again.
        var persisted = _store.TryPersistPrepare(new GraphTxnPrepareRequest(
            request.PartitionId,
            request.CoordinatorNodeId,
            request.CoordinatorTxnId,
            frames));
        if (persisted.IsError(out var storeError))
            return Result.Success(new GraphTxnPrepareResponse(false, storeError!.Code ?? "MGR_TXN_PREP"));

        _branches[key] = new PreparedTxnBranch(request.PartitionId, frames);
        return Result.Success(new GraphTxnPrepareResponse(true, ""));
    }

    internal Result<GraphTxnCommitResponse> TryHandleCommit(
        GraphTxnCommitRequest request,
        LiveGraphEngine engine,
        GraphWalAppender wal,
        GraphLiveIndexCoordinator indexes,
        GraphSchemaRegistry schema,
        ref ulong nextTxnId,
        ref ulong lastCommittedTxnId,
        out bool reuseIndexes)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(wal);
        ArgumentNullException.ThrowIfNull(indexes);
        ArgumentNullException.ThrowIfNull(schema);

        // Set before any early return, so an unknown key or an empty batch reports that indexes
        // can be reused.
        reuseIndexes = true;

        var key = new PreparedBranchKey(request.CoordinatorNodeId.Value, request.CoordinatorTxnId);
        // A commit for a key with no held branch reports success without touching the WAL or
        // engine. A repeated commit after removal is therefore answered like the first.
        if (!_branches.TryGetValue(key, out var branch) || branch is null)
            return Result.Success(new GraphTxnCommitResponse(true, ""));

        var frames = branch.Frames;

        // An empty branch only needs to be forgotten. It writes no WAL frames and consumes no
        // transaction id.
        if (frames.Length == 0)
        {
            var forget = _store.TryForget(request.CoordinatorNodeId, request.CoordinatorTxnId);
            if (forget.IsError(out var fe))
                return Result.Success(new GraphTxnCommitResponse(false, fe!.Code ?? "MGR_TXN_PREP"));
            _branches.Remove(key);
            return Result.Success(new GraphTxnCommitResponse(true, ""));
        }

        reuseIndexes = !GraphTxnMutationPreview.FramesTouchVertexProperties(branch.Frames);

        var padded = GraphTxnEngineApply.TryPadForDistributedFrames(engine, branch.Frames);
        if (padded.IsError(out var padError))
            return Result.Success(new GraphTxnCommitResponse(false, padError!.Code ?? "MGR_TXN_COORD"));

        // The id is consumed before the WAL write, so a failed write or apply still advances
        // nextTxnId.
        var assignTxnId = nextTxnId;
        nextTxnId++;

        // Capacity 2 + n covers the begin marker, the n mutation frames and the commit marker.
        // Both markers carry the same assigned id.
        var walFrames = new List<(GraphWalPayloadKind Kind, byte[] Payload)>(2 + frames.Length);
        walFrames.Add((GraphWalPayloadKind.TxnBegin, GraphWalPayloadCodec.BuildTxnIdPayload(assignTxnId)));
        walFrames.AddRange(frames);
        walFrames.Add((GraphWalPayloadKind.TxnCommit, GraphWalPayloadCodec.BuildTxnIdPayload(assignTxnId)));

        var walWrite = wal.AppendFrames(walFrames);
        if (walWrite.IsError(out var werr))
            return Result.Success(new GraphTxnCommitResponse(false, werr!.Code ?? "MGR_TXN_COORD"));

        // Frames are applied only after the WAL write succeeds. If one fails, the frames before it
        // stay applied and the branch is still held.
        foreach (var (kind, payload) in frames)
        {
            var apply = GraphTxnEngineApply.TryApply(engine, kind, payload);
            if (apply.IsError(out var applyError))
                return Result.Success(new GraphTxnCommitResponse(false, applyError!.Code ?? "MGR_TXN_COORD"));
        }

        var forgotten = _store.TryForget(request.CoordinatorNodeId, request.CoordinatorTxnId);
        if (forgotten.IsError(out var forgetError))
            return Result.Success(new GraphTxnCommitResponse(false, forgetError!.Code ?? "MGR_TXN_PREP"));

        _branches.Remove(key);

        // Runs only when vertex frames were present, after the branch is already forgotten, so an
        // index failure here does not restore the branch.
        if (!reuseIndexes)
        {
            var maintained = indexes.TryMaintainAfterPropertyFrames(engine, schema, branch.Frames);
            if (maintained.IsError(out var indexError))
                return Result.Success(new GraphTxnCommitResponse(false, indexError!.Code ?? "MGR_INDEX"));
        }

        // Advances only after every step has succeeded. A failure at any earlier point leaves
        // lastCommittedTxnId at its old value.
        lastCommittedTxnId = assignTxnId;
        return Result.Success(new GraphTxnCommitResponse(true, ""));
    }

    internal Result<GraphTxnAbortResponse> TryHandleAbort(GraphTxnAbortRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var key = new PreparedBranchKey(request.CoordinatorNodeId.Value, request.CoordinatorTxnId);

        // Abort does not look in the mirror first. It asks the store to forget the key, then
        // removes any in-memory entry, so the answer for an unknown key is whatever the store's
        // forget returns.
        var forget = _store.TryForget(request.CoordinatorNodeId, request.CoordinatorTxnId);
        if (forget.IsError(out var err))
            return Result.Success(new GraphTxnAbortResponse(false, err!.Code ?? "MGR_TXN_PREP"));

        _branches.Remove(key);
        return Result.Success(new GraphTxnAbortResponse(true, ""));
    }

    /// <summary>
    /// Value equality on both fields makes two requests naming the same coordinator node and
    /// transaction id map to one branch.
    /// </summary>
    private readonly record struct PreparedBranchKey(string CoordinatorNodeId, ulong CoordinatorTxnId);

    /// <summary>
    /// Holds the partition and the exact frames accepted at prepare time. Commit replays exactly
    /// those frames, not anything sent with the commit request.
    /// </summary>
    private sealed class PreparedTxnBranch
    {
        public PreparedTxnBranch(GraphPartitionId partitionId, ImmutableArray<GraphPreparedTxnMutationFrame> frames)
        {
            PartitionId = partitionId;
            Frames = frames;
        }

        internal GraphPartitionId PartitionId { get; }

        internal ImmutableArray<GraphPreparedTxnMutationFrame> Frames { get; }
    }
}
