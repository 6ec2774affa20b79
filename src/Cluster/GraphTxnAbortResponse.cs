namespace PelraNor.Cluster;

/// <summary>A participant's abort acknowledgement: <c>(true, "")</c> or <c>(false, code)</c>.</summary>
public sealed record GraphTxnAbortResponse(bool Aborted, string ErrorCode);
