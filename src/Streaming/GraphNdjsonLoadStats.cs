namespace PelraNor.Streaming;

/// <summary>Result of a successful NDJSON streaming upsert run.</summary>
public sealed record GraphNdjsonLoadStats(int RowsLoaded, int TransactionsCommitted, ulong LastTransactionId);
