/*
 * Walks each recorded commit decision, reporting its txn id through observeTxnId and reapplying
 * its local frames when that id is above the committed one. When a transport exists, it then
 * resends commits to the decision's leaders and forgets the decision only after all of them
 * acknowledge. The first failed local apply or forget ends the walk with that error.
 */
using System.Collections.Immutable;
using PelraNor.Storage;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// Completes recorded commit decisions: applies a local part that never reached the WAL and, with a
/// transport, resends the commits and forgets the decisions every leader acknowledged.
/// </summary>
internal static class GraphCoordinatorCommitRecovery
{
    internal static Result TryRecover(
        GraphCoordinatorTxnStore store,
        IGraphRaftRpcTransport? transport,
        GraphNodeId localNodeId,
        Func<ulong> committedTxnId,
        Func<ulong, ImmutableArray<GraphPreparedTxnMutationFrame>, Result> applyLocal,
        Action<ulong> observeTxnId)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(committedTxnId);
        ArgumentNullException.ThrowIfNull(applyLocal);
        ArgumentNullException.ThrowIfNull(observeTxnId);
        foreach (var decision in store.CaptureDecisions())
        {
            observeTxnId(decision.TxnId);
            // committedTxnId is read anew for each decision, so it sees progress made by earlier
            // applies. For example, with committed id 7, a decision for 9 is applied and one for 7
            // is not.
            if (decision.TxnId > committedTxnId() && !decision.LocalFrames.IsDefaultOrEmpty)
            {
                var applied = applyLocal(decision.TxnId, decision.LocalFrames);
                if (applied.IsError(out _))
                {
                    return applied;
                }
            }

            if (transport is null)
            {
                continue;
            }

            if (GraphClusterTxnRemoteOps.TryCommitRemotes(transport, localNodeId, decision.TxnId, decision.RemoteLeaders).IsSuccess())
            {
                var forgotten = store.TryForget(decision.TxnId);
                if (forgotten.IsError(out _))
                {
                    return forgotten;
                }
            }
        }

        return Result.Success();
    }
}
