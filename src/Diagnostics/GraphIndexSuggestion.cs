using System.Collections.Immutable;
using PelraNor.Query;
using PelraNor.Schema;
using Robotico.Result;

namespace PelraNor.Diagnostics;

/// <summary>One schema hint: a label/property combination that could use an index.</summary>
/// <param name="LabelName">Label the suggestion targets.</param>
/// <param name="PropertyNames">Property names involved.</param>
/// <param name="SuggestedIndex">Descriptor of the suggested index.</param>
/// <param name="Reason">Human-readable rationale.</param>
public sealed record GraphIndexSuggestion(
    string LabelName,
    ImmutableArray<string> PropertyNames,
    GraphIndexDescriptor SuggestedIndex,
    string Reason);

/// <summary>
/// Schema-driven index advice: (1) the <see cref="GraphExplainPlan"/>
/// from Explain, and (2) label properties that would benefit from an index
/// but are not yet registered on the schema.
/// </summary>
public sealed record GraphIndexSuggestionResult(
    GraphExplainPlan Plan,
    ImmutableArray<GraphIndexSuggestion> Suggestions);
