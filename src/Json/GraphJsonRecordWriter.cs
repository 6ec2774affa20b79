/*
 * Checks one JSON vertex or edge object and writes it into a live database under a given
 * transaction. A vertex row needs its id and every field of the label's property schema, and
 * GraphJsonCellParser converts the fields in schema order. An edge row needs a source, a target
 * and a type name, which is resolved against the catalog. The first problem found stops the row
 * and returns an error carrying the caller's error code.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using PelraNor.Schema;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Json;

internal static class GraphJsonRecordWriter
{
    /// <summary>
    /// Properties outside the schema are ignored, apart from the id property.
    /// </summary>
    internal static Result TryUpsertVertexObject(
        PelraNorLiveDatabase database,
        ulong txnId,
        uint labelId,
        GraphLabelPropertySchema schema,
        GraphJsonVertexLoadOptions options,
        JsonElement row,
        int index,
        string errorCode)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            return Result.Error(new SimpleError(
                $"JSON vertex[{index.ToString(CultureInfo.InvariantCulture)}] must be an object.",
                errorCode));
        }

        if (!row.TryGetProperty(options.IdPropertyName, out var idElement))
        {
            return Result.Error(new SimpleError(
                $"JSON vertex[{index.ToString(CultureInfo.InvariantCulture)}] missing '{options.IdPropertyName}'.",
                errorCode));
        }

        var idResult = GraphJsonCellParser.TryReadVertexId(idElement);
        if (!idResult.IsSuccess(out var vertexId, out var idError))
        {
            return Result.Error(Remap(idError!, errorCode));
        }

        // Cells are filled by schema position, so cell i always holds field i, whatever order the
        // JSON properties come in.
        var cells = new LorrovexCellValue[schema.PropertyType.Fields.Length];
        for (var i = 0; i < schema.PropertyType.Fields.Length; i++)
        {
            var fieldName = schema.PropertyType.Fields[i].NameUtf8;
            // Every schema field must be present, since a missing field gets no default value; an
            // explicit null fails later in the parser.
            if (!row.TryGetProperty(fieldName, out var jsonField))
            {
                return Result.Error(new SimpleError(
                    $"JSON vertex[{index.ToString(CultureInfo.InvariantCulture)}] missing schema field '{fieldName}'.",
                    errorCode));
            }

            var cellResult = GraphJsonCellParser.TryParse(schema.PropertyType.Fields[i].WireType, jsonField);
            if (!cellResult.IsSuccess(out var cell, out var cellError))
            {
                return Result.Error(Remap(cellError!, errorCode));
            }

            cells[i] = cell;
        }

        // The vertex is written with the single label labelId and its cells in schema order.
        return database.TryUpsertVertexCells(txnId, vertexId, [labelId], ImmutableCollectionsMarshal.AsImmutableArray(cells.ToArray()));
    }

    internal static Result TryUpsertEdgeObject(
        PelraNorLiveDatabase database,
        ulong txnId,
        GraphJsonEdgeLoadOptions options,
        JsonElement row,
        int index,
        string errorCode)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            return Result.Error(new SimpleError(
                $"JSON edge[{index.ToString(CultureInfo.InvariantCulture)}] must be an object.",
                errorCode));
        }

        // All three properties are checked before any is parsed, so a missing type is reported
        // even when the ids are bad.
        if (!row.TryGetProperty(options.SourcePropertyName, out var sourceElement) ||
            !row.TryGetProperty(options.TargetPropertyName, out var targetElement) ||
            !row.TryGetProperty(options.TypePropertyName, out var typeElement))
        {
            return Result.Error(new SimpleError(
                $"JSON edge[{index.ToString(CultureInfo.InvariantCulture)}] must include '{options.SourcePropertyName}', '{options.TargetPropertyName}', '{options.TypePropertyName}'.",
                errorCode));
        }

        var sourceResult = GraphJsonCellParser.TryReadVertexId(sourceElement);
        if (!sourceResult.IsSuccess(out var sourceId, out var sourceError))
        {
            return Result.Error(Remap(sourceError!, errorCode));
        }

        var targetResult = GraphJsonCellParser.TryReadVertexId(targetElement);
        if (!targetResult.IsSuccess(out var targetId, out var targetError))
        {
            return Result.Error(Remap(targetError!, errorCode));
        }

        // The type must be a JSON string; a number is not accepted as an edge type index.
        if (typeElement.ValueKind != JsonValueKind.String)
        {
            return Result.Error(new SimpleError(
                $"JSON edge[{index.ToString(CultureInfo.InvariantCulture)}] type must be a string.",
                errorCode));
        }

        var edgeTypeName = typeElement.GetString() ?? string.Empty;
        var edgeTypeId = ResolveEdgeTypeId(database, edgeTypeName);
        // uint.MaxValue is the not-found marker; the match is ordinal, so 'knows' does not find
        // 'KNOWS'.
        if (edgeTypeId == uint.MaxValue)
        {
            return Result.Error(new SimpleError(
                $"JSON edge[{index.ToString(CultureInfo.InvariantCulture)}]: unknown edge type '{edgeTypeName}'.",
                errorCode));
        }

        return database.TryUpsertEdge(txnId, sourceId, targetId, edgeTypeId);
    }

    /// <summary>
    /// Linear search returning the catalog position as the id, e.g. labels [Person, City] give City
    /// the id 1; uint.MaxValue means no match.
    /// </summary>
    internal static uint ResolveLabelId(PelraNorLiveDatabase database, string labelName)
    {
        var labels = database.Catalog.Labels;
        for (var i = 0; i < labels.Length; i++)
        {
            if (string.Equals(labels[i], labelName, StringComparison.Ordinal))
            {
                return (uint)i;
            }
        }

        return uint.MaxValue;
    }

    internal static uint ResolveEdgeTypeId(PelraNorLiveDatabase database, string edgeTypeName)
    {
        var types = database.Catalog.EdgeTypes;
        for (var i = 0; i < types.Length; i++)
        {
            if (string.Equals(types[i], edgeTypeName, StringComparison.Ordinal))
            {
                return (uint)i;
            }
        }

        return uint.MaxValue;
    }

    /// <summary>
    /// Errors that already carry the caller's code pass through unchanged; others keep their
    /// message and take that code, so MGR_JSON parser errors adopt errorCode.
    /// </summary>
    private static IError Remap(IError error, string errorCode)
    {
        return string.Equals(error.Code, errorCode, StringComparison.Ordinal)
            ? error
            : new SimpleError(error.Message, errorCode);
    }
}
