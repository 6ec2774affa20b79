/*
 * Declares the transaction operations of a live database. Every member after TryBeginTxn takes a
 * ulong txnId as its first argument.
 */
using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor;

/// <summary>The transaction operations of a live database.</summary>
public interface IPelraNorTxnHost
{
    Result<ulong> TryBeginTxn();

    Result TryUpsertVertex(ulong txnId, ulong vertexId, ReadOnlySpan<uint> labelIds, ReadOnlySpan<byte> propertyRowBody);

    Result TryUpsertVertexCells(ulong txnId, ulong vertexId, ReadOnlySpan<uint> labelIds, ImmutableArray<LorrovexCellValue> cells);

    /// <summary>
    /// An edge is named by its source, target and edge type id, the same triple TryDeleteEdge
    /// takes.
    /// </summary>
    Result TryUpsertEdge(ulong txnId, ulong source, ulong target, uint edgeTypeId);

    Result TryUpsertEdgeCells(ulong txnId, ulong source, ulong target, uint edgeTypeId, ImmutableArray<LorrovexCellValue> cells);

    Result TryDeleteVertex(ulong txnId, ulong vertexId);

    Result TryDeleteEdge(ulong txnId, ulong source, ulong target, uint edgeTypeId);

    /// <summary>
    /// TryPrepareTxn and TryCommitPreparedTxn form a separate path from TryCommitTxn.
    /// </summary>
    Result TryPrepareTxn(ulong txnId);

    Result TryCommitTxn(ulong txnId);

    Result TryCommitPreparedTxn(ulong txnId);

    Result TryAbortTxn(ulong txnId);
}
