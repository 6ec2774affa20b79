namespace PelraNor.Query;

/// <summary>One step of a query plan; <c>IsRisk</c> flags a costly step, <c>AllowsFallbackScan</c> a step that may scan.</summary>
public sealed record GraphExplainNode(string Operator, string Detail, bool IsRisk = false, bool AllowsFallbackScan = false);
