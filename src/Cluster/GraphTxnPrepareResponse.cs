namespace PelraNor.Cluster;

/// <summary>A participant's vote: <c>(true, "")</c> or <c>(false, code)</c>.</summary>
public sealed record GraphTxnPrepareResponse(bool Prepared, string ErrorCode);
