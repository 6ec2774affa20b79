using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// Carries two-phase-commit and Raft calls between nodes. The library's caller hands an
/// implementation in: prepare, commit and abort reach the target database's <c>TryHandleTxn*</c>,
/// an append reaches the target's <see cref="GraphRaftPeerRuntime.TryAcceptAppend"/>, and a
/// forwarded proposal reaches the leader's <see cref="GraphRaftPeerRuntime.TryAcceptProposal"/>.
/// An unreachable node is an error result.
/// </summary>
public interface IGraphRaftRpcTransport
{
    Result<GraphTxnPrepareResponse> TrySendPrepare(GraphNodeId target, GraphTxnPrepareRequest request);

    Result<GraphTxnCommitResponse> TrySendCommit(GraphNodeId target, GraphTxnCommitRequest request);

    Result<GraphTxnAbortResponse> TrySendAbort(GraphNodeId target, GraphTxnAbortRequest request);

    Result TrySendAppend(GraphNodeId target, GraphPartitionId partition, GraphRaftLogEntry entry);

    Result<ulong> TryForwardProposal(GraphNodeId leader, GraphPartitionId partition, byte[] command);
}
