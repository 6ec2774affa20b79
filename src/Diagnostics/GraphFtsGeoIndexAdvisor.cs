/*
 * Walks every property field of every label schema and, when the field's wire type is text or
 * geographic, asks the live full-text or geo registry whether that label and field already has an
 * index. Each missing index becomes an advisory suggestion with a readable reason. No index
 * contents are read, only registration. The two eligibility sets share no wire type, so a field
 * yields at most one suggestion. Sorting at the end makes the output order independent of how the
 * schema enumerates labels and fields.
 */
using System.Collections.Immutable;
using PelraNor.Geo;
using PelraNor.Schema;
using PelraNor.Text;
using LorrovexWire;

namespace PelraNor.Diagnostics;

/// <summary>Pure schema+registry advisor for *wire-typed* FTS / geo hints (no index read).</summary>
internal static class GraphFtsGeoIndexAdvisor
{
    /// <summary>
    /// Null arguments throw; otherwise the result is always a success, possibly with an empty list.
    /// </summary>
    internal static Robotico.Result.Result<GraphSpecializedIndexSuggestionResult> TrySuggestFromSchema(
        GraphSchemaRegistry schema,
        GraphLiveFullTextIndexes fullTextIndexes,
        GraphLiveGeoIndexes geoIndexes)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(fullTextIndexes);
        ArgumentNullException.ThrowIfNull(geoIndexes);

        var suggestions = ImmutableArray.CreateBuilder<GraphSpecializedIndexSuggestion>();

        foreach (var labelSchema in schema.LabelSchemas)
        {
            foreach (var field in labelSchema.PropertyType.Fields)
            {
                if (IsFullTextEligible(field.WireType) &&
                    !fullTextIndexes.IsRegistered(labelSchema.LabelName, field.NameUtf8))
                {
                    suggestions.Add(new GraphSpecializedIndexSuggestion(
                        Kind: GraphSpecializedIndexKind.FullText,
                        LabelName: labelSchema.LabelName,
                        PropertyFieldName: field.NameUtf8,
                        Reason: $"Property '{labelSchema.LabelName}.{field.NameUtf8}' is full-text eligible " +
                                $"({field.WireType}) but has no registered full-text index."));
                }

                if (IsGeoEligible(field.WireType) &&
                    !geoIndexes.IsRegistered(labelSchema.LabelName, field.NameUtf8))
                {
                    suggestions.Add(new GraphSpecializedIndexSuggestion(
                        Kind: GraphSpecializedIndexKind.Geo,
                        LabelName: labelSchema.LabelName,
                        PropertyFieldName: field.NameUtf8,
                        Reason: $"Property '{labelSchema.LabelName}.{field.NameUtf8}' is geo-index eligible " +
                                $"({field.WireType}) but has no registered geo index."));
                }
            }
        }

        // Ordinal comparison keeps the order culture-independent; labels first, then field names.
        suggestions.Sort((a, b) =>
        {
            var byLabel = string.CompareOrdinal(a.LabelName, b.LabelName);
            if (byLabel != 0)
            {
                return byLabel;
            }

            var byField = string.CompareOrdinal(a.PropertyFieldName, b.PropertyFieldName);
            // The kind tie-break puts FullText (0) before Geo (1), though it is reached only if a
            // label repeats a field name.
            return byField != 0 ? byField : a.Kind.CompareTo(b.Kind);
        });
        return Robotico.Result.Result.Success(
            new GraphSpecializedIndexSuggestionResult(suggestions.ToImmutable()));
    }

    /// <summary>
    /// Optional text types count too, so nullable strings also get hints.
    /// </summary>
    private static bool IsFullTextEligible(LorrovexWireType wire) =>
        wire is LorrovexWireType.Utf8 or LorrovexWireType.OptionalUtf8;

    /// <summary>
    /// Latitude and longitude are each eligible alone, so a label with separate latitude and
    /// longitude fields gets two geo hints, one per field.
    /// </summary>
    private static bool IsGeoEligible(LorrovexWireType wire) =>
        wire is LorrovexWireType.GeoLatitude
            or LorrovexWireType.GeoLongitude
            or LorrovexWireType.Point2D
            or LorrovexWireType.Point3D
            or LorrovexWireType.OptionalGeoLatitude
            or LorrovexWireType.OptionalGeoLongitude
            or LorrovexWireType.OptionalPoint2D
            or LorrovexWireType.OptionalPoint3D;
}
