namespace PelraNor.Wal;

/// <summary>
/// Kinds of WAL frames. Aliases have equal values, so frames written under one name are read under
/// the other.
/// </summary>
public enum GraphWalPayloadKind : ushort
{
    UpsertVertex = 1,
    MutationUpsertVertex = UpsertVertex,
    UpsertEdge = 2,
    MutationUpsertEdge = UpsertEdge,
    DeleteVertex = 3,
    MutationDeleteVertex = DeleteVertex,
    DeleteEdge = 4,
    MutationDeleteEdge = DeleteEdge,
    UpsertRdfQuad = 5,
    ClearRdfQuads = 6,
    BeginTxn = 7,
    TxnBegin = BeginTxn,
    MutationTxnBegin = BeginTxn,
    CommitTxn = 8,
    TxnCommit = CommitTxn,
    MutationTxnCommit = CommitTxn,
    AbortTxn = 9,
    MutationTxnAbort = AbortTxn,
    UpsertEdgeCells = 0x0A,
    MutationUpsertEdgeCells = UpsertEdgeCells
}
