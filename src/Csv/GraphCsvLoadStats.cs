namespace PelraNor.Csv;

/// <summary>Result of a CSV bulk load.</summary>
public sealed record GraphCsvLoadStats(int RowsLoaded, ulong TransactionId);
