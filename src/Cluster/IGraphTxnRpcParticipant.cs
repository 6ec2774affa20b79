/*
 * Handles a coordinator's prepare, commit and abort calls on one node, each returning a vote or an
 * acknowledgement record.
 */
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>The participant side of two-phase commit.</summary>
public interface IGraphTxnRpcParticipant
{
    Result<GraphTxnPrepareResponse> TryHandleTxnPrepare(GraphTxnPrepareRequest request);

    Result<GraphTxnCommitResponse> TryHandleTxnCommit(GraphTxnCommitRequest request);

    Result<GraphTxnAbortResponse> TryHandleTxnAbort(GraphTxnAbortRequest request);
}
