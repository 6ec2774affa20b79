/*
 * Reads a Parquet stream into named column arrays and writes its rows into a live graph database
 * inside one transaction, either as vertex upserts under a single label or as edge upserts. Each
 * public entry point checks its inputs and reads the columns before it begins a transaction. It
 * then calls a per-row helper for every row. The first failing row, or a failed commit, aborts the
 * transaction and returns that error. Label and edge type names become ids through their position
 * in the database catalog, with uint.MaxValue meaning the name was not found.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using PelraNor;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Parquet;

/// <summary>Bulk upserts into a <see cref="PelraNorLiveDatabase" /> from named Parquet columns.</summary>
public static class GraphParquetBulkLoader
{
    /// <summary>
    /// Error code for the errors this loader builds itself, including the row-prefixed wrappers
    /// around id and cell mapping failures; errors passed up from reading, transactions or the
    /// database keep their own codes.
    /// </summary>
    private const string ErrorCode = "MGR_PARQUET";

    /// <summary>
    /// Inserts or updates vertices in one transaction using a previously registered label schema.
    /// </summary>
    /// <param name="database">Open database.</param>
    /// <param name="stream">Seekable parquet input.</param>
    /// <param name="options">Column names and target label.</param>
    public static Result<GraphParquetLoadStats> TryLoadVertices(PelraNorLiveDatabase database, Stream stream,
        GraphParquetVertexLoadOptions options)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.LabelName);

        // A failed lookup and a null schema are both treated as missing. The schema's field list
        // decides which columns must exist and the order of the cells written per row.
        if (!database.Schema.TryGetLabelSchema(options.LabelName, out var schema) || schema is null)
        {
            return Result.Error<GraphParquetLoadStats>(new SimpleError(
                $"No property schema for label '{options.LabelName}'.", ErrorCode));
        }

        // The label id is the label's index in the catalog. Having a schema does not by itself
        // make this lookup succeed, so both checks are needed.
        var labelId = ResolveLabelId(database, options.LabelName);
        if (labelId == uint.MaxValue)
        {
            return Result.Error<GraphParquetLoadStats>(new SimpleError(
                $"Unknown label '{options.LabelName}'.", ErrorCode));
        }

        // The whole stream is read into column arrays keyed by name before any transaction is
        // begun, so a read failure needs no abort.
        var readR = GraphParquetTable.TryReadColumns(stream);
        if (!readR.IsSuccess(out var cols, out var readErr))
        {
            return Result.Error<GraphParquetLoadStats>(readErr!);
        }

        if (!cols.TryGetValue(options.IdColumnName, out var idCol))
        {
            return Result.Error<GraphParquetLoadStats>(new SimpleError(
                $"Parquet missing id column '{options.IdColumnName}'.", ErrorCode));
        }

        // Entry i holds the column for schema field i, so the row helper pairs fields and columns
        // by index. For example, fields [name, age] need columns "name" and "age", and a missing
        // "age" fails here before anything is written.
        var schemaFieldCols = new Array[schema.PropertyType.Fields.Length];
        for (var fi = 0; fi < schema.PropertyType.Fields.Length; fi++)
        {
            var fname = schema.PropertyType.Fields[fi].NameUtf8;
            if (!cols.TryGetValue(fname, out var farr))
            {
                return Result.Error<GraphParquetLoadStats>(new SimpleError(
                    $"Parquet missing schema field column '{fname}'.", ErrorCode));
            }

            schemaFieldCols[fi] = farr;
        }

        var beginR = database.TryBeginTxn();
        if (!beginR.IsSuccess(out var txnId, out var beginErr))
        {
            return Result.Error<GraphParquetLoadStats>(beginErr!);
        }

        var applied = 0;
        // The id column alone sets the row count, and each field column is read at the same row
        // index.
        for (var row = 0; row < idCol.Length; row++)
        {
            var one = TryUpsertVertexRow(database, txnId, labelId, schema, idCol, schemaFieldCols, row);
            if (one.IsError(out var err))
            {
                // The abort result is discarded so the caller sees the row's own error; the rows
                // applied before it are not reported.
                _ = database.TryAbortTxn(txnId);
                return Result.Error<GraphParquetLoadStats>(err!);
            }

            applied++;
        }

        // A commit failure aborts the transaction, and the commit error is what gets returned.
        var commitR = database.TryCommitTxn(txnId);
        if (commitR.IsError(out var commitErr))
        {
            _ = database.TryAbortTxn(txnId);
            return Result.Error<GraphParquetLoadStats>(commitErr!);
        }

        // Because any failure returns early, applied equals the number of rows whenever this line
        // is reached.
        return Result.Success(new GraphParquetLoadStats(applied, txnId));
    }

    /// <summary>Inserts one transaction of edges, resolving type names to ids from the live catalog.</summary>
    public static Result<GraphParquetLoadStats> TryLoadEdges(PelraNorLiveDatabase database, Stream stream,
        GraphParquetEdgeLoadOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(stream);

        // Null options fall back to the default column names.
        options ??= new GraphParquetEdgeLoadOptions();

        var readR = GraphParquetTable.TryReadColumns(stream);
        if (!readR.IsSuccess(out var cols, out var readErr))
        {
            return Result.Error<GraphParquetLoadStats>(readErr!);
        }

        // The error message names all three expected columns, whichever one is actually missing.
        if (!cols.TryGetValue(options.SourceColumnName, out var sourceCol) ||
            !cols.TryGetValue(options.TargetColumnName, out var targetCol) ||
            !cols.TryGetValue(options.TypeColumnName, out var typeCol))
        {
            return Result.Error<GraphParquetLoadStats>(new SimpleError(
                $"Parquet must include '{options.SourceColumnName}', '{options.TargetColumnName}', '{options.TypeColumnName}'.",
                ErrorCode));
        }

        var beginR = database.TryBeginTxn();
        if (!beginR.IsSuccess(out var txnId, out var beginErr))
        {
            return Result.Error<GraphParquetLoadStats>(beginErr!);
        }

        var applied = 0;
        // The source column sets the row count, and the target and type columns are read at the
        // same index.
        for (var row = 0; row < sourceCol.Length; row++)
        {
            var one = TryUpsertEdgeRow(database, txnId, sourceCol, targetCol, typeCol, row);
            if (one.IsError(out var err))
            {
                _ = database.TryAbortTxn(txnId);
                return Result.Error<GraphParquetLoadStats>(err!);
            }

            applied++;
        }

        var commitR = database.TryCommitTxn(txnId);
        if (commitR.IsError(out var commitErr))
        {
            _ = database.TryAbortTxn(txnId);
            return Result.Error<GraphParquetLoadStats>(commitErr!);
        }

        return Result.Success(new GraphParquetLoadStats(applied, txnId));
    }

    private static Result TryUpsertVertexRow(PelraNorLiveDatabase database, ulong txnId, uint labelId,
        PelraNor.Schema.GraphLabelPropertySchema schema, Array idCol, Array[] fieldCols, int row)
    {
        // Row numbers in these messages are zero-based array indexes.
        var idR = GraphParquetCellMapper.TryReadVertexId(idCol.GetValue(row));
        if (!idR.IsSuccess(out var vertexId, out var idErr))
        {
            return Result.Error(new SimpleError(
                $"Parquet row {row.ToString(CultureInfo.InvariantCulture)}: {idErr!.Message}", ErrorCode));
        }

        // The cells follow the order of the schema fields, matching the fieldCols order built by
        // TryLoadVertices.
        var cells = new LorrovexCellValue[schema.PropertyType.Fields.Length];
        for (var j = 0; j < schema.PropertyType.Fields.Length; j++)
        {
            var cellR = GraphParquetCellMapper.TryMap(schema.PropertyType.Fields[j].WireType, fieldCols[j].GetValue(row));
            if (!cellR.IsSuccess(out var cell, out var cellErr))
            {
                return Result.Error(new SimpleError(
                    $"Parquet row {row.ToString(CultureInfo.InvariantCulture)} field '{schema.PropertyType.Fields[j].NameUtf8}': {cellErr!.Message}",
                    ErrorCode));
            }

            cells[j] = cell!;
        }

        // Each vertex is written with just the one label id, and the cells go in as an immutable
        // array over a copy of the cell buffer.
        return database.TryUpsertVertexCells(txnId, vertexId, [labelId],
            ImmutableCollectionsMarshal.AsImmutableArray(cells.ToArray()));
    }

    private static Result TryUpsertEdgeRow(PelraNorLiveDatabase database, ulong txnId, Array sourceCol,
        Array targetCol, Array typeCol, int row)
    {
        // Failures reading the source or target id are returned as they are, without the row
        // number or loader code that the vertex path adds.
        var sR = GraphParquetCellMapper.TryReadVertexId(sourceCol.GetValue(row));
        if (!sR.IsSuccess(out var src, out var sErr))
        {
            return Result.Error(sErr!);
        }

        var tR = GraphParquetCellMapper.TryReadVertexId(targetCol.GetValue(row));
        if (!tR.IsSuccess(out var dst, out var tErr))
        {
            return Result.Error(tErr!);
        }

        // A null type is rejected here; other values are turned into a name with invariant culture
        // before the catalog lookup.
        var tyRaw = typeCol.GetValue(row);
        if (tyRaw is null)
        {
            return Result.Error(new SimpleError("Parquet edge type is null.", ErrorCode));
        }

        var typeName = Convert.ToString(tyRaw, CultureInfo.InvariantCulture) ?? string.Empty;
        var edgeTypeId = ResolveEdgeTypeId(database, typeName);
        if (edgeTypeId == uint.MaxValue)
        {
            return Result.Error(new SimpleError(
                $"Parquet row {row.ToString(CultureInfo.InvariantCulture)}: unknown edge type '{typeName}'.",
                ErrorCode));
        }

        return database.TryUpsertEdge(txnId, src, dst, edgeTypeId);
    }

    /// <summary>
    /// Linear scan where the id is the catalog index; matching is ordinal and case-sensitive, so
    /// "Person" and "person" differ. If a name is listed twice, the first index wins.
    /// </summary>
    private static uint ResolveLabelId(PelraNorLiveDatabase database, string labelName)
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

    /// <summary>
    /// Works like ResolveLabelId over the catalog's edge types: ordinal match, position as id, and
    /// uint.MaxValue when no entry matches.
    /// </summary>
    private static uint ResolveEdgeTypeId(PelraNorLiveDatabase database, string edgeTypeName)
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
}
