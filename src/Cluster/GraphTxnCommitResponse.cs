namespace PelraNor.Cluster;

/// <summary>A participant's commit acknowledgement: <c>(true, "")</c> or <c>(false, code)</c>.</summary>
public sealed record GraphTxnCommitResponse(bool Committed, string ErrorCode);
