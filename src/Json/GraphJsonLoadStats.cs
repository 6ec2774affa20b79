/*
 * Reports how many rows a JSON load wrote and its transaction id.
 */
namespace PelraNor.Json;

public sealed record GraphJsonLoadStats(
    int RowsLoaded,
    ulong TransactionId);
