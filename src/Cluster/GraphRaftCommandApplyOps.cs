/*
 * Moves distributed transaction mutations through Raft in both directions. TryDualWrite runs after
 * a local commit: it wraps each participant partition's staged frames in TxnBegin/TxnCommit
 * markers, proposes them as one Raft command per partition, and reports each resulting log index.
 * TryApplyCommittedCommands drains a partition's committed but unapplied entries. For each entry
 * it decodes the frames, pads the engine, appends to the WAL, applies the mutations, maintains
 * indexes, advances the transaction counters and then the last-applied index. The commands built
 * by the first method are the ones decoded by the second.
 */
namespace PelraNor.Cluster;

using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>Raft leader dual-write and follower committed-command apply for distributed transactions.</summary>
internal static class GraphRaftCommandApplyOps
{
    /// <summary>After local commit, replicate mutation frames to the other participant partition(s) via Raft when remote leaders are required.</summary>
    internal static Result TryDualWrite(
        GraphRaftPeerRuntime peer,
        IGraphRaftRpcTransport transport,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        IReadOnlyList<GraphPartitionId> participants,
        Func<GraphPartitionId, System.Collections.Immutable.ImmutableArray<(GraphWalPayloadKind Kind, byte[] Payload)>> framesForPartition,
        ulong txnId,
        out System.Collections.Immutable.ImmutableArray<(GraphPartitionId Partition, ulong LogIndex)> dualWrites)
    {
        ArgumentNullException.ThrowIfNull(peer);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(partitionMap);
        ArgumentNullException.ThrowIfNull(participants);
        ArgumentNullException.ThrowIfNull(framesForPartition);

        // The out value is set empty first, so it is defined on every return. On an error it stays
        // empty even if earlier partitions were already appended.
        dualWrites = System.Collections.Immutable.ImmutableArray<(GraphPartitionId, ulong)>.Empty;
        var coordMode = GraphCrossPartitionTxnCoordinator.Classify(
            partitionMap,
            raft,
            System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(participants.ToArray()),
            true);
        // Only the two distributed coordinator modes replicate. Any other classification returns
        // success with no writes.
        if (coordMode is not (GraphTxnCoordMode.DistributedLocalCoordinator
            or GraphTxnCoordMode.DistributedSagaCoordinator))
        {
            return Result.Success();
        }

        var ordered = participants.ToList();
        // Partitions are sorted by id value so proposals go out in a fixed ascending order; for
        // example, participants [7, 2] are written as 2 and then 7.
        ordered.Sort(static (a, b) => a.Value.CompareTo(b.Value));
        var writes = System.Collections.Immutable.ImmutableArray.CreateBuilder<(GraphPartitionId Partition, ulong LogIndex)>();
        foreach (var partition in ordered)
        {
            var frames = framesForPartition(partition);
            // Partitions with no staged frames, such as target-only edge partitions, are skipped
            // and get no dual-write entry.
            if (frames.IsDefaultOrEmpty || frames.Length == 0)
            {
                continue;
            }

            // Each command has the form Begin(txnId), the partition's frames, Commit(txnId). The
            // apply side reads these markers to move its transaction counters.
            var encodeFramesResult = GraphRaftCommandCodec.TryEncodeFrames(
                new[] { (GraphWalPayloadKind.MutationTxnBegin, GraphWalPayloadCodec.BuildTxnIdPayload(txnId)) }
                    .Concat(frames.AsSpan().ToArray())
                    .Concat(new[] { (GraphWalPayloadKind.MutationTxnCommit, GraphWalPayloadCodec.BuildTxnIdPayload(txnId)) })
                    .ToArray());
            if (!encodeFramesResult.IsSuccess(out var command, out var codecError))
            {
                return Result.Error(codecError);
            }

            // The first append or replication failure aborts the loop, so later partitions are not
            // proposed.
            var append = peer.TryAppendAndReplicate(partition, command, transport, excludeNodes: null);
            if (!append.IsSuccess(out var index, out var replicateError))
            {
                return Result.Error(replicateError);
            }

            writes.Add((partition, index));
        }

        dualWrites = writes.ToImmutable();
        return Result.Success();
    }

    /// <summary>
    /// Applies committed command bytes for a partition to the shared graph engine
    /// + WAL. Returns whether property frames were reindexed.
    /// </summary>
    internal static Result TryApplyCommittedCommands(
        LiveGraphEngine engine,
        GraphWalAppender wal,
        GraphLiveIndexCoordinator indexes,
        GraphSchemaRegistry schema,
        GraphRaftPeerRuntime peer,
        GraphPartitionId partitionId,
        ref ulong lastCommittedTxnId,
        ref ulong nextTxnId,
        out bool indexesMaintained)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(wal);
        ArgumentNullException.ThrowIfNull(indexes);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(peer);

        indexesMaintained = false;
        var lastApplied = peer.GetLastApplied(partitionId);
        // Entries are captured starting from the partition's last applied index.
        var committed = peer.CaptureCommittedUnapplied(partitionId, lastApplied);
        foreach (var entry in committed)
        {
            // An entry with an empty command only advances last-applied, without touching the
            // engine or the WAL.
            if (entry.Command.Length == 0)
            {
                peer.AdvanceLastApplied(partitionId, entry.Index);
                continue;
            }

            var decodeFramesResult = GraphRaftCommandCodec.TryDecodeFrames(entry.Command);
            if (!decodeFramesResult.IsSuccess(out var frames, out var codecError))
            {
                return Result.Error(codecError);
            }

            var padResult = GraphTxnEngineApply.TryPadForDistributedFrames(engine, frames);
            if (padResult.IsError(out var padError))
            {
                return Result.Error(padError);
            }

            // The whole decoded batch, markers included, is written to the WAL before any frame is
            // applied to the engine.
            var appendFramesResult = wal.AppendFrames(frames);
            if (appendFramesResult.IsError(out var appendError))
            {
                return Result.Error(appendError);
            }

            // Starting from lastCommittedTxnId means a command without readable markers leaves the
            // counters unchanged. A marker whose id cannot be read is ignored.
            var localTxn = lastCommittedTxnId;
            foreach (var (kind, payload) in frames)
            {
                if (kind is GraphWalPayloadKind.MutationTxnBegin or GraphWalPayloadKind.MutationTxnCommit)
                {
                    var idResult = GraphWalPayloadCodec.TryReadTxnId(payload);
                    if (idResult.IsSuccess(out var id, out _))
                    {
                        localTxn = id;
                    }

                    continue;
                }

                var applyResult = GraphTxnEngineApply.TryApply(engine, kind, payload);
                if (applyResult.IsError(out var engineError))
                {
                    return Result.Error(engineError);
                }
            }

            // Begin and commit markers are excluded, so index maintenance sees only real
            // mutations.
            var mutationFrames = new List<(GraphWalPayloadKind Kind, byte[] Payload)>();
            foreach (var (kind, payload) in frames)
            {
                if (kind is not GraphWalPayloadKind.MutationTxnBegin and not GraphWalPayloadKind.MutationTxnCommit)
                {
                    mutationFrames.Add((kind, payload));
                }
            }

            if (GraphTxnMutationPreview.FramesTouchVertexProperties(mutationFrames))
            {
                var maintainResult = indexes.TryMaintainAfterPropertyFrames(engine, schema, mutationFrames);
                if (maintainResult.IsError(out var indexError))
                {
                    return Result.Error(indexError);
                }

                // This flag stays true for the rest of the drain once any entry has touched vertex
                // properties.
                indexesMaintained = true;
            }

            // The counters only move forward. For example, with lastCommittedTxnId 10 and
            // nextTxnId 11, a command carrying txn 15 sets them to 15 and 16, while one carrying
            // txn 8 changes neither.
            if (localTxn > lastCommittedTxnId)
            {
                lastCommittedTxnId = localTxn;
            }

            if (localTxn + 1UL > nextTxnId)
            {
                nextTxnId = localTxn + 1UL;
            }

            // Last-applied advances only after an entry is fully applied. An error returns before
            // this line, leaving it at the previous entry.
            peer.AdvanceLastApplied(partitionId, entry.Index);
        }

        return Result.Success();
    }
}
