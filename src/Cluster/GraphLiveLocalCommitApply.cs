/*
 * Commits a local transaction by writing it to the WAL and then applying it to the live engine.
 * The frames are wrapped in begin and commit markers that both carry the transaction id, and the
 * log append runs before any engine change. Each frame is then replayed into the engine, and
 * property indexes are maintained when the frames touch vertex properties. The committed id is
 * recorded next, and the Raft peer's applied index is advanced for each dual-write partition. A
 * failing step returns its error at once, so none of the steps after it run.
 */
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

internal static class GraphLiveLocalCommitApply
{
    internal static Result TryApply(
        LiveGraphEngine engine,
        GraphWalAppender wal,
        GraphLiveIndexCoordinator indexes,
        GraphSchemaRegistry schema,
        GraphRaftPeerRuntime? peer,
        ulong txnId,
        List<(GraphWalPayloadKind Kind, byte[] Binary)> localFrames,
        System.Collections.Immutable.ImmutableArray<(GraphPartitionId Partition, ulong CommitRaftIndex)> dualWrites,
        ref ulong lastCommittedTxnId)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(wal);
        ArgumentNullException.ThrowIfNull(indexes);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(localFrames);

        // An empty frame list succeeds without writing to the log and leaves lastCommittedTxnId
        // unchanged.
        if (localFrames.Count == 0)
            return Result.Success();

        // The capacity covers the begin marker, the frames and the commit marker, so three local
        // frames give five log entries.
        var walFrames = new List<(GraphWalPayloadKind Kind, byte[] Binary)>(2 + localFrames.Count)
        {
            (GraphWalPayloadKind.MutationTxnBegin, GraphWalPayloadCodec.BuildTxnIdPayload(txnId)),
        };
        walFrames.AddRange(localFrames);
        walFrames.Add((GraphWalPayloadKind.MutationTxnCommit, GraphWalPayloadCodec.BuildTxnIdPayload(txnId)));

        var hasProps = GraphTxnMutationPreview.FramesTouchVertexProperties(localFrames);

        var walAppend = wal.AppendFrames(walFrames);
        if (walAppend.IsError(out var walErr))
            return Result.Error(walErr);

        foreach (var (kind, bin) in localFrames)
        {
            var apply = GraphTxnEngineApply.TryApply(engine, kind, bin);
            if (apply.IsError(out var applyErr))
                return Result.Error(applyErr);
        }

        if (hasProps)
        {
            var idx = indexes.TryMaintainAfterPropertyFrames(engine, schema, localFrames);
            if (idx.IsError(out var idxErr))
                return Result.Error(idxErr);
        }

        // This is reached only after the log append, every frame apply and any index maintenance
        // have succeeded.
        lastCommittedTxnId = txnId;
        Diagnostics.GraphEngineMeters.Mutations.Add(1);
        if (peer is not null)
        {
            foreach (var (part, commitRaft) in dualWrites)
            {
                // A zero raft index is skipped and does not advance the partition.
                if (commitRaft != 0)
                    peer.AdvanceLastApplied(part, commitRaft);
            }
        }

        return Result.Success();
    }
}
