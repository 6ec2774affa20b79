using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>Sends the second phase of two-phase commit to the prepared remote leaders.</summary>
internal static class GraphClusterTxnRemoteOps
{
    /// <summary>Best effort: one abort per leader, results ignored.</summary>
    internal static void AbortPreparedRemotes(IGraphRaftRpcTransport transport, GraphNodeId localNodeId, ulong txnId, IEnumerable<GraphNodeId> leaders)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(leaders);
        foreach (var leader in leaders.ToList())
        {
            transport.TrySendAbort(leader, new GraphTxnAbortRequest(localNodeId, txnId));
        }
    }

    /// <summary>One commit per leader; every leader is tried, and any that did not acknowledge is reported.</summary>
    internal static Result TryCommitRemotes(IGraphRaftRpcTransport transport, GraphNodeId localNodeId, ulong txnId, IEnumerable<GraphNodeId> leaders)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(leaders);
        var failed = new List<string>();
        foreach (var leader in leaders.ToList())
        {
            var sent = transport.TrySendCommit(leader, new GraphTxnCommitRequest(localNodeId, txnId));
            if (!sent.IsSuccess(out var response, out _) || !response.Committed)
            {
                failed.Add(leader.Value);
            }
        }

        return failed.Count == 0
            ? Result.Success()
            : Result.Error(GraphErrors.TxnCoord($"Commit not acknowledged by {string.Join(", ", failed)} for transaction {txnId}."));
    }
}
