using System.Collections.Immutable;

namespace PelraNor.Query;

/// <summary>The steps of a query plan, in order.</summary>
public sealed record GraphExplainPlan(ImmutableArray<GraphExplainNode> Nodes);
