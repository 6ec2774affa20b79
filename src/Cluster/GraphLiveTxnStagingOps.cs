/*
 * Stages graph mutations into an open transaction and later picks out the staged frames for local
 * commit or Raft proposal. Each staging method runs the same checks in a fixed order: the
 * transaction id must match, then leadership, then participant accrual, then placement. Only after
 * all of them pass does it encode a WAL payload and append a (partition, kind, payload) tuple to
 * the open transaction's Frames. Vertex frames are keyed by the vertex's partition. Edge frames
 * are keyed by the source partition, while both endpoint partitions are recorded as participants.
 * At commit, CollectLocalCommitFrames and TryValidateLocalCommitFrames prepare the locally led
 * subset, and CollectFramesForPartition slices the batch per partition.
 */
namespace PelraNor.Cluster;

using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>Stages vertex/edge mutations into a <see cref="GraphLiveOpenTxn"/> with leader preflight and dual-write index validation.</summary>
internal static class GraphLiveTxnStagingOps
{
    /// <summary>Validates leadership, records participants, and appends an upsert-vertex mutation frame.</summary>
    internal static Result TryStageUpsertVertex(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        ulong txnId,
        ulong vertexId,
        ReadOnlySpan<uint> labelIds,
        ReadOnlySpan<byte> propertyRowBody)
    {
        // The transaction check runs first, so a mismatched id fails before any placement lookup
        // or change to Participants.
        var txnResult = TryRequireActiveTxn(openTxn, txnId);
        if (txnResult.IsError(out var txnError))
        {
            return Result.Error(txnError);
        }

        // Leadership is checked before accrual, so a stage rejected here leaves Participants and
        // Frames untouched.
        var leaderResult = TryRequireLeaderOrBuffer(partitionMap, raft, transport, vertexId);
        if (leaderResult.IsError(out var leaderError))
        {
            return Result.Error(leaderError);
        }

        // Accrual refuses staging once the transaction is in the Preparing phase, and otherwise
        // adds the vertex's partition to Participants.
        var partResult = TryAccrueVertexParticipant(openTxn, partitionMap, vertexId);
        if (partResult.IsError(out var partError))
        {
            return Result.Error(partError);
        }

        // Placement is resolved again here to obtain the partition id that tags the frame.
        var placeResult = GraphPartitionPlacement.TryResolve(partitionMap, vertexId);
        if (!placeResult.IsSuccess(out var vertexPart, out var placeError))
        {
            return Result.Error(placeError);
        }

        var payload = GraphWalPayloadCodec.BuildUpsertVertexPayload(txnId, vertexId, labelIds, propertyRowBody);
        // Tagging the frame with the vertex's partition is what lets CollectLocalCommitFrames and
        // CollectFramesForPartition route it later.
        openTxn.Frames.Add((vertexPart, GraphWalPayloadKind.MutationUpsertVertex, payload));
        return Result.Success();
    }

    /// <summary>Validates leadership, records participants, and appends an upsert-edge mutation frame.</summary>
    internal static Result TryStageUpsertEdge(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        ulong txnId,
        ulong source,
        ulong target,
        uint edgeTypeId)
    {
        var txnResult = TryRequireActiveTxn(openTxn, txnId);
        if (txnResult.IsError(out var txnError))
        {
            return Result.Error(txnError);
        }

        // The edge variant checks both endpoints, or only that the edge resolves when a transport
        // is present.
        var leaderResult = TryRequireLeadersOrBufferEdge(partitionMap, raft, transport, source, target);
        if (leaderResult.IsError(out var leaderError))
        {
            return Result.Error(leaderError);
        }

        // Both the source and the target partition are recorded as participants, even though the
        // frame below goes only to the source.
        var partResult = TryAccrueEdgeParticipants(openTxn, partitionMap, source, target);
        if (partResult.IsError(out var partError))
        {
            return Result.Error(partError);
        }

        var placeResult = GraphPartitionPlacement.TryResolveEdge(partitionMap, source, target);
        if (!placeResult.IsSuccess(out var place, out var edgeError))
        {
            return Result.Error(edgeError);
        }

        var payload = GraphWalPayloadCodec.BuildUpsertEdgePayload(txnId, source, target, edgeTypeId);
        // The frame is keyed by the source partition only. For a partition that is only ever a
        // target, CollectFramesForPartition returns nothing from this edge.
        openTxn.Frames.Add((place.SourcePartition, GraphWalPayloadKind.MutationUpsertEdge, payload));
        return Result.Success();
    }

    /// <summary>Validates leadership, records participants, and appends a typed cell-oriented upsert-edge mutation frame (opcode <c>0x0A</c>).</summary>
    internal static Result TryStageUpsertEdgeCells(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        ulong txnId,
        ulong source,
        ulong target,
        uint edgeTypeId,
        ReadOnlySpan<byte> cellBody)
    {
        var txnResult = TryRequireActiveTxn(openTxn, txnId);
        if (txnResult.IsError(out var txnError))
        {
            return Result.Error(txnError);
        }

        var leaderResult = TryRequireLeadersOrBufferEdge(partitionMap, raft, transport, source, target);
        if (leaderResult.IsError(out var leaderError))
        {
            return Result.Error(leaderError);
        }

        var partResult = TryAccrueEdgeParticipants(openTxn, partitionMap, source, target);
        if (partResult.IsError(out var partError))
        {
            return Result.Error(partError);
        }

        var placeResult = GraphPartitionPlacement.TryResolveEdge(partitionMap, source, target);
        if (!placeResult.IsSuccess(out var place, out var edgeError))
        {
            return Result.Error(edgeError);
        }

        var payload = GraphWalPayloadCodec.BuildUpsertEdgeCellsPayload(txnId, source, target, edgeTypeId, cellBody);
        // Like the plain edge upsert, this cell-bearing frame is filed under the source partition.
        openTxn.Frames.Add((place.SourcePartition, GraphWalPayloadKind.MutationUpsertEdgeCells, payload));
        return Result.Success();
    }

    /// <summary>Validates leadership, records participants, and appends a delete-vertex mutation frame.</summary>
    internal static Result TryStageDeleteVertex(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        ulong txnId,
        ulong vertexId)
    {
        var txnResult = TryRequireActiveTxn(openTxn, txnId);
        if (txnResult.IsError(out var txnError))
        {
            return Result.Error(txnError);
        }

        var leaderResult = TryRequireLeaderOrBuffer(partitionMap, raft, transport, vertexId);
        if (leaderResult.IsError(out var leaderError))
        {
            return Result.Error(leaderError);
        }

        var partResult = TryAccrueVertexParticipant(openTxn, partitionMap, vertexId);
        if (partResult.IsError(out var partError))
        {
            return Result.Error(partError);
        }

        var placeResult = GraphPartitionPlacement.TryResolve(partitionMap, vertexId);
        if (!placeResult.IsSuccess(out var vertexPart, out var placeError))
        {
            return Result.Error(placeError);
        }

        var payload = GraphWalPayloadCodec.BuildDeleteVertexPayload(txnId, vertexId);
        // Delete frames follow the same routing as upserts: keyed by the vertex's own partition.
        openTxn.Frames.Add((vertexPart, GraphWalPayloadKind.MutationDeleteVertex, payload));
        return Result.Success();
    }

    /// <summary>Validates leadership, records participants, and appends a delete-edge mutation frame.</summary>
    internal static Result TryStageDeleteEdge(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        ulong txnId,
        ulong source,
        ulong target,
        uint edgeTypeId)
    {
        var txnResult = TryRequireActiveTxn(openTxn, txnId);
        if (txnResult.IsError(out var txnError))
        {
            return Result.Error(txnError);
        }

        var leaderResult = TryRequireLeadersOrBufferEdge(partitionMap, raft, transport, source, target);
        if (leaderResult.IsError(out var leaderError))
        {
            return Result.Error(leaderError);
        }

        var partResult = TryAccrueEdgeParticipants(openTxn, partitionMap, source, target);
        if (partResult.IsError(out var partError))
        {
            return Result.Error(partError);
        }

        var placeResult = GraphPartitionPlacement.TryResolveEdge(partitionMap, source, target);
        if (!placeResult.IsSuccess(out var place, out var edgeError))
        {
            return Result.Error(edgeError);
        }

        var payload = GraphWalPayloadCodec.BuildDeleteEdgePayload(txnId, source, target, edgeTypeId);
        // Delete-edge frames are also filed under the source partition, matching the upsert-edge
        // frames.
        openTxn.Frames.Add((place.SourcePartition, GraphWalPayloadKind.MutationDeleteEdge, payload));
        return Result.Success();
    }

    /// <summary>Collects frames whose partition placement is led by this node for local apply/dual-write.</summary>
    internal static List<(GraphWalPayloadKind Kind, byte[] Payload)> CollectLocalCommitFrames(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft)
    {
        ArgumentNullException.ThrowIfNull(openTxn);
        ArgumentNullException.ThrowIfNull(partitionMap);

        // The partition id is dropped from each kept tuple, and staging order is preserved.
        var localFrames = new List<(GraphWalPayloadKind Kind, byte[] Payload)>();
        foreach (var (partitionId, kind, payload) in openTxn.Frames)
        {
            // Leadership is evaluated now, at collection time. A frame staged through the
            // transport buffer is kept only if this node currently leads its partition.
            if (GraphPartitionPlacement.IsEffectiveLocalLeader(partitionMap, partitionId, raft))
            {
                localFrames.Add((kind, payload));
            }
        }

        return localFrames;
    }

    /// <summary>Collects all frames targeting a partition for Raft proposal (full staged batch; local leader applies subset).</summary>
    internal static System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)> CollectFramesForPartition(
        GraphLiveOpenTxn openTxn,
        GraphPartitionId partition)
    {
        ArgumentNullException.ThrowIfNull(openTxn);

        // The result keeps the frames in staging order. It is empty when no frame targets the
        // partition, and TryDualWrite skips such partitions.
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<(GraphWalPayloadKind Kind, byte[] Payload)>();
        foreach (var (framePartition, kind, payload) in openTxn.Frames)
        {
            if (framePartition == partition)
            {
                builder.Add((kind, payload));
            }
        }

        return builder.ToImmutable();
    }

    /// <summary>Validates local commit frames / pending property frames for unique constraint violations before fsync.</summary>
    internal static Result TryValidateLocalCommitFrames(
        LiveGraphEngine engine,
        Schema.GraphSchemaRegistry schema,
        GraphLiveSecondaryIndexes secondary,
        List<(GraphWalPayloadKind Kind, byte[] Payload)> localFrames)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(secondary);
        ArgumentNullException.ThrowIfNull(localFrames);

        // An empty batch succeeds without previewing or checking unique constraints.
        if (localFrames.Count == 0)
        {
            return Result.Success();
        }

        // Works on a copy of the vertex count plus each id's liveness as the batch sets it, so the
        // preview tracks the batch's effects in order without touching the engine.
        var vertexCount = engine.VertexCount;
        var aliveIds = new Dictionary<ulong, bool>();
        foreach (var (kind, payload) in localFrames)
        {
            // Frames are previewed in order, and the first preview error is returned without
            // looking at later frames.
            var previewResult = GraphTxnMutationPreview.TryPreview(
                engine,
                kind,
                payload,
                ref vertexCount,
                aliveIds);
            if (previewResult.IsError(out var previewError))
            {
                return Result.Error(previewError);
            }
        }

        // Surface unique-constraint violations from local staging
        // before commit, not as a late fsync failure.
        if (GraphTxnMutationPreview.FramesTouchVertexProperties(localFrames))
        {
            // Unique validation receives the whole local batch at once, and runs only when at
            // least one frame touches vertex properties.
            var uniqueResult = GraphTxnUniqueValidator.TryValidateAgainstPending(
                engine,
                schema,
                secondary,
                localFrames);
            if (uniqueResult.IsError(out var uniqueError))
            {
                return Result.Error(uniqueError);
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Succeeds when this node is the effective leader of the vertex's partition, or whenever a
    /// transport is present, so the mutation can be buffered for a remote leader. A placement
    /// failure is returned before either test. In every other case the result of
    /// TryRequireLocalLeader is returned.
    /// </summary>
    internal static Result TryRequireLeaderOrBuffer(
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        ulong vertexId)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        var placeResult = GraphPartitionPlacement.TryResolve(partitionMap, vertexId);
        if (!placeResult.IsSuccess(out var partition, out var placeError))
        {
            return Result.Error(placeError);
        }

        // For example, a vertex whose partition is led by another node passes this check when a
        // transport is supplied, and otherwise falls through to the local-leader requirement.
        if (GraphPartitionPlacement.IsEffectiveLocalLeader(partitionMap, partition, raft) || transport is not null)
        {
            return Result.Success();
        }

        return GraphPartitionPlacement.TryRequireLocalLeader(partitionMap, vertexId, raft);
    }

    /// <summary>
    /// With a transport, only edge placement is checked and leadership is not. Without one, local
    /// leadership is required for both endpoints through TryRequireLocalLeadersForEdge.
    /// </summary>
    internal static Result TryRequireLeadersOrBufferEdge(
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IGraphRaftRpcTransport? transport,
        ulong source,
        ulong target)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        if (transport is not null)
        {
            var placeResult = GraphPartitionPlacement.TryResolveEdge(partitionMap, source, target);
            if (!placeResult.IsSuccess(out _, out var placeError))
            {
                return Result.Error(placeError);
            }

            return Result.Success();
        }

        return GraphPartitionPlacement.TryRequireLocalLeadersForEdge(partitionMap, source, target, raft);
    }

    private static Result TryRequireActiveTxn(GraphLiveOpenTxn openTxn, ulong txnId)
    {
        // A null open transaction is reported as an unknown transaction rather than thrown. The
        // staging methods do not null-check openTxn themselves, so they rely on this.
        if (openTxn is null || openTxn.TxnId != txnId)
        {
            return Result.Error(GraphErrors.Txn("Unknown or inactive txn id."));
        }

        return Result.Success();
    }

    private static Result TryAccrueVertexParticipant(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        ulong vertexId)
    {
        var placeResult = GraphPartitionPlacement.TryResolve(partitionMap, vertexId);
        if (!placeResult.IsSuccess(out var partition, out var placeError))
        {
            return Result.Error(placeError);
        }

        // The phase is tested after placement, so a placement error takes precedence over the
        // Preparing rejection.
        if (openTxn.Phase == GraphTxnCoordPhase.Preparing)
        {
            return Result.Error(GraphErrors.TxnCoord("Cannot stage mutations after TryPrepareTxn."));
        }

        openTxn.Participants.Add(partition);
        return Result.Success();
    }

    private static Result TryAccrueEdgeParticipants(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        ulong source,
        ulong target)
    {
        var placeResult = GraphPartitionPlacement.TryResolveEdge(partitionMap, source, target);
        if (!placeResult.IsSuccess(out var place, out var placeError))
        {
            return Result.Error(placeError);
        }

        if (openTxn.Phase == GraphTxnCoordPhase.Preparing)
        {
            return Result.Error(GraphErrors.TxnCoord("Cannot stage mutations after TryPrepareTxn."));
        }

        // Adding both partitions covers edges that span two partitions, so either side counts as a
        // participant at prepare and dual-write time.
        openTxn.Participants.Add(place.SourcePartition);
        openTxn.Participants.Add(place.TargetPartition);
        return Result.Success();
    }
}
