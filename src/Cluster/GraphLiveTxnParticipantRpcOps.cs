/*
 * Routes two-phase transaction RPCs for a participant node. Prepare and abort pass straight to the
 * participant host. Commit also calls the supplied publish callback, but only when the host
 * reports the transaction as committed and the commit actually moved lastCommittedTxnId. The
 * host's indexMaintained flag is forwarded to that callback.
 */
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Cluster;

internal static class GraphLiveTxnParticipantRpcOps
{
    internal static Result<GraphTxnPrepareResponse> TryHandlePrepare(
        GraphTxnParticipantHost participant,
        GraphTxnPrepareRequest request,
        GraphPartitionMap partitionMap,
        GraphRaftClusterState? raft,
        LiveGraphEngine engine)
        => participant.TryHandlePrepare(request, partitionMap, raft, engine);

    internal static Result<GraphTxnCommitResponse> TryHandleCommit(
        GraphTxnParticipantHost participant,
        GraphTxnCommitRequest request,
        LiveGraphEngine engine,
        GraphWalAppender wal,
        GraphLiveIndexCoordinator indexes,
        GraphSchemaRegistry schema,
        ref ulong nextTxnId,
        ref ulong lastCommittedTxnId,
        Func<bool, Result> publishCommittedRoot)
    {
        ArgumentNullException.ThrowIfNull(participant);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(publishCommittedRoot);

        // The value from before the call is kept because the host may update lastCommittedTxnId
        // through the ref argument. Comparing the two tells a fresh commit apart from one that had
        // already been applied.
        var prevLast = lastCommittedTxnId;
        var commitResult = participant.TryHandleCommit(
            request,
            engine,
            wal,
            indexes,
            schema,
            ref nextTxnId,
            ref lastCommittedTxnId,
            out var indexMaintained);
        if (!commitResult.IsSuccess(out var response, out var err))
            return Result.Error<GraphTxnCommitResponse>(err);

        // A committed response with an unchanged id publishes nothing. If the commit succeeded but
        // publishing fails, the caller gets the publish error instead of the response.
        if (response.Committed && prevLast != lastCommittedTxnId)
        {
            var roots = publishCommittedRoot(indexMaintained);
            if (roots.IsError(out var rootsErr))
                return Result.Error<GraphTxnCommitResponse>(rootsErr);
        }

        return Result.Success(response);
    }

    internal static Result<GraphTxnAbortResponse> TryHandleAbort(
        GraphTxnParticipantHost participant,
        GraphTxnAbortRequest request)
        => participant.TryHandleAbort(request);
}
