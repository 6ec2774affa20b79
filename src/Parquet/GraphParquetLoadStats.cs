/*
 * Immutable record pairing a loaded row count with a transaction id.
 */
namespace PelraNor.Parquet;

public sealed record GraphParquetLoadStats(int RowsLoaded, ulong TransactionId);
