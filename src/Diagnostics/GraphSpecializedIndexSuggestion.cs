using System.Collections.Immutable;
using PelraNor.Geo;
using PelraNor.Schema;
using PelraNor.Text;
using LorrovexWire;
using Robotico.Result;
using static Robotico.Result.Result;

namespace PelraNor.Diagnostics;

/// <summary>Which specialized index family a hint refers to.</summary>
public enum GraphSpecializedIndexKind : byte
{
    /// <summary>Full-text (<see cref="GraphLiveFullTextIndexes"/>).</summary>
    FullText = 0,

    /// <summary>Geo (<see cref="GraphLiveGeoIndexes"/>).</summary>
    Geo = 1,
}

/// <summary>
/// Schema hint (advisory): a property type suggests FTS/geo use, but no registry
/// index is present yet — register explicitly if intended.
/// </summary>
/// <param name="Kind">Index family that may apply.</param>
/// <param name="LabelName">Vertex label.</param>
/// <param name="PropertyFieldName">Property field name.</param>
/// <param name="Reason">Human-readable rationale.</param>
public sealed record GraphSpecializedIndexSuggestion(
    GraphSpecializedIndexKind Kind,
    string LabelName,
    string PropertyFieldName,
    string Reason);

/// <summary>Aggregated FTS/geo schema suggestions.</summary>
public sealed record GraphSpecializedIndexSuggestionResult(
    ImmutableArray<GraphSpecializedIndexSuggestion> Suggestions);
