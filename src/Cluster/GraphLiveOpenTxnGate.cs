/*
 * Returns success when no transaction is open; otherwise it returns an error naming the refused
 * operation and the open transaction's id.
 */
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>Refuses an operation while a transaction is open.</summary>
internal static class GraphLiveOpenTxnGate
{
    internal static Result TryRequireIdle(GraphLiveOpenTxn? openTxn, string operation)
    {
        if (openTxn is null)
        {
            return Result.Success();
        }

        return Result.Error(GraphErrors.Txn($"Cannot {operation} while transaction {openTxn.TxnId} is open."));
    }
}
