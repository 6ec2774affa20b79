/*
 * Aborts the open transaction. First, when a transport exists, it sends best-effort aborts to
 * remote leaders that voted yes on prepare. Then it appends a begin and an abort frame carrying
 * the txn id to the WAL.
 */
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Cluster;

internal static class GraphLiveTxnAbortOps
{
    internal static Result TryAbort(
        GraphLiveOpenTxn openTxn,
        GraphPartitionMap partitionMap,
        IGraphRaftRpcTransport? transport,
        GraphWalAppender wal)
    {
        ArgumentNullException.ThrowIfNull(openTxn);
        ArgumentNullException.ThrowIfNull(partitionMap);
        ArgumentNullException.ThrowIfNull(wal);

        if (openTxn.PreparedRemoteLeaders.Count != 0 && transport is not null)
            GraphClusterTxnRemoteOps.AbortPreparedRemotes(transport, partitionMap.LocalNodeId, openTxn.TxnId, openTxn.PreparedRemoteLeaders);

        var txn = openTxn.TxnId;
        // A failed WAL append is the only error returned; the outcome of the remote aborts never
        // affects the result.
        var walAppend = wal.AppendFrames(
        [
            (GraphWalPayloadKind.MutationTxnBegin, GraphWalPayloadCodec.BuildTxnIdPayload(txn)),
            (GraphWalPayloadKind.MutationTxnAbort, GraphWalPayloadCodec.BuildTxnIdPayload(txn)),
        ]);
        if (walAppend.IsError(out var walErr))
            return Result.Error(walErr);

        return Result.Success();
    }
}
