/*
 * Bulk-loads CSV text into the live database inside one transaction per call. Each loader parses
 * the text into a grid and keeps a parallel list of source line numbers. It maps header names to
 * column indexes, then begins a transaction and upserts every data row in order. The first row
 * that fails aborts the transaction and returns that row's error. Labels and edge types are
 * resolved by exact ordinal name match against the catalog, using their position as the id.
 * Parsing and column mapping finish before any transaction is opened.
 */
using System.Globalization;
using PelraNor.Schema;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Csv;

/// <summary>Loads vertices and edges from CSV text into a single-node live database.</summary>
public static class GraphCsvBulkLoader
{
    /// <summary>Loads vertices for one label from CSV and commits in one transaction.</summary>
    public static Result<GraphCsvLoadStats> TryLoadVertices(
        PelraNorLiveDatabase database,
        string csvText,
        GraphCsvVertexLoadOptions options)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(csvText);
        ArgumentNullException.ThrowIfNull(options);
        // A blank label name throws instead of returning an error result.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.LabelName);

        if (!database.Schema.TryGetLabelSchema(options.LabelName, out var schema) || schema is null)
            return Result.Error<GraphCsvLoadStats>(
                GraphErrors.Csv($"No property schema for label '{options.LabelName}'."));

        // uint.MaxValue is the not-found result from ResolveLabelId.
        var labelId = ResolveLabelId(database, options.LabelName);
        if (labelId == uint.MaxValue)
            return Result.Error<GraphCsvLoadStats>(GraphErrors.Csv($"Unknown label '{options.LabelName}'."));

        var lineNumbers = new List<int>();
        // TryParseRows fills lineNumbers with one entry per grid row, and the loop indexes it with
        // the same row index.
        var rows = GraphCsvText.TryParseRows(csvText, lineNumbers);
        if (!rows.IsSuccess(out var grid, out var rowsErr))
            return Result.Error<GraphCsvLoadStats>(rowsErr);

        // A grid holding only a header, or nothing at all, is rejected here before the header
        // requirement is checked.
        if (grid.Count <= 1)
            return Result.Error<GraphCsvLoadStats>(GraphErrors.Csv("CSV contains no data rows."));

        var mapped = TryMapVertexColumns(grid, options, schema);
        if (!mapped.IsSuccess(out var cols, out var mapErr))
            return Result.Error<GraphCsvLoadStats>(mapErr);

        // The transaction opens only after mapping succeeds, so a bad header never leaves a
        // transaction to abort.
        var txn = database.TryBeginTxn();
        if (!txn.IsSuccess(out var txnId, out var txnErr))
            return Result.Error<GraphCsvLoadStats>(txnErr);

        var rowsLoaded = 0;
        // Data starts at the row after the header. lineNumbers[r] is the row's source line number,
        // counting skipped blank lines.
        for (var r = cols.FirstDataRow; r < grid.Count; r++)
        {
            var row = grid[r];
            var upsert = TryUpsertVertexRow(database, txnId, labelId, schema, cols, row, lineNumbers[r]);
            if (upsert.IsError(out var upsertErr))
            {
                // The count of rows already upserted is discarded, and the caller only sees the
                // row error.
                database.TryAbortTxn(txnId);
                return Result.Error<GraphCsvLoadStats>(upsertErr);
            }

            rowsLoaded++;
        }

        // A failed commit aborts the transaction, and the commit error is returned as it is.
        var commit = database.TryCommitTxn(txnId);
        if (commit.IsError(out var commitErr))
        {
            database.TryAbortTxn(txnId);
            return Result.Error<GraphCsvLoadStats>(commitErr);
        }

        // Every data row must succeed to reach this point, so a header plus three data rows
        // reports three rows loaded.
        return Result.Success(new GraphCsvLoadStats(rowsLoaded, txnId));
    }

    /// <summary>Loads edges from CSV and commits in one transaction.</summary>
    public static Result<GraphCsvLoadStats> TryLoadEdges(
        PelraNorLiveDatabase database,
        string csvText,
        GraphCsvEdgeLoadOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(csvText);
        // A null options value falls back to the default column names.
        options ??= new GraphCsvEdgeLoadOptions();

        var lineNumbers = new List<int>();
        var rows = GraphCsvText.TryParseRows(csvText, lineNumbers);
        if (!rows.IsSuccess(out var grid, out var rowsErr))
            return Result.Error<GraphCsvLoadStats>(rowsErr);

        if (grid.Count <= 1)
            return Result.Error<GraphCsvLoadStats>(GraphErrors.Csv("CSV contains no data rows."));

        var mapped = TryMapEdgeColumns(grid, options);
        if (!mapped.IsSuccess(out var cols, out var mapErr))
            return Result.Error<GraphCsvLoadStats>(mapErr);

        var txn = database.TryBeginTxn();
        if (!txn.IsSuccess(out var txnId, out var txnErr))
            return Result.Error<GraphCsvLoadStats>(txnErr);

        var rowsLoaded = 0;
        for (var r = cols.FirstDataRow; r < grid.Count; r++)
        {
            var row = grid[r];
            var upsert = TryUpsertEdgeRow(database, txnId, cols, row, lineNumbers[r]);
            if (upsert.IsError(out var upsertErr))
            {
                // This uses the same abort-on-first-failure rule as the vertex loader.
                database.TryAbortTxn(txnId);
                return Result.Error<GraphCsvLoadStats>(upsertErr);
            }

            rowsLoaded++;
        }

        var commit = database.TryCommitTxn(txnId);
        if (commit.IsError(out var commitErr))
        {
            database.TryAbortTxn(txnId);
            return Result.Error<GraphCsvLoadStats>(commitErr);
        }

        return Result.Success(new GraphCsvLoadStats(rowsLoaded, txnId));
    }

    /// <summary>
    /// Validates the id cell, then parses each schema field from its mapped column according to the
    /// field's wire type. The upsert runs only after every cell has parsed.
    /// </summary>
    private static Result TryUpsertVertexRow(
        PelraNorLiveDatabase database,
        ulong txnId,
        uint labelId,
        GraphLabelPropertySchema schema,
        (int IdCol, int[] FieldCols, int FirstDataRow) cols,
        string[] row,
        int lineNo)
    {
        // Rows may be shorter than the header, so each column index is checked against this row's
        // own length.
        if (cols.IdCol >= row.Length)
            return Result.Error(GraphErrors.Csv(
                $"CSV line {lineNo.ToString(CultureInfo.InvariantCulture)}: missing id column."));

        // NumberStyles.Integer allows surrounding whitespace and a sign, so " 42 " parses as 42,
        // while "-1" fails for ulong.
        if (!ulong.TryParse(
                row[cols.IdCol],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var vertexId))
        {
            return Result.Error(GraphErrors.Csv(
                $"CSV line {lineNo.ToString(CultureInfo.InvariantCulture)}: invalid vertex id '{row[cols.IdCol]}'."));
        }

        // Cells follow the schema's field order, not the CSV column order. Columns that are not
        // schema fields or the id are ignored.
        var cells = new LorrovexCellValue[schema.PropertyType.Fields.Length];
        for (var f = 0; f < schema.PropertyType.Fields.Length; f++)
        {
            var colIdx = cols.FieldCols[f];
            if (colIdx >= row.Length)
                return Result.Error(GraphErrors.Csv(
                    $"CSV line {lineNo.ToString(CultureInfo.InvariantCulture)}: missing field '{schema.PropertyType.Fields[f].NameUtf8}'."));

            var parsed = GraphCsvCellParser.TryParse(schema.PropertyType.Fields[f].WireType, row[colIdx]);
            if (!parsed.IsSuccess(out var cell, out var cellErr))
                return Result.Error(cellErr);

            cells[f] = cell;
        }

        // The span is taken over the label id, so the vertex gets exactly one label.
        return database.TryUpsertVertexCells(
            txnId,
            vertexId,
            new ReadOnlySpan<uint>(in labelId),
            System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(cells));
    }

    private static Result TryUpsertEdgeRow(
        PelraNorLiveDatabase database,
        ulong txnId,
        (int SourceCol, int TargetCol, int TypeCol, int FirstDataRow) cols,
        string[] row,
        int lineNo)
    {
        // A missing source, target or type column all produce the same message.
        if (cols.SourceCol >= row.Length || cols.TargetCol >= row.Length || cols.TypeCol >= row.Length)
            return Result.Error(GraphErrors.Csv(
                "CSV line "
                + lineNo.ToString(CultureInfo.InvariantCulture)
                + ": incomplete edge row."));

        // Because of short-circuiting, the target is not parsed when the source fails, and both
        // failures give the same error.
        if (!ulong.TryParse(
                row[cols.SourceCol],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var source)
            || !ulong.TryParse(
                row[cols.TargetCol],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var target))
        {
            return Result.Error(GraphErrors.Csv(
                "CSV line "
                + lineNo.ToString(CultureInfo.InvariantCulture)
                + ": invalid endpoint id."));
        }

        // Type names are matched exactly and case-sensitively.
        var typeId = ResolveEdgeTypeId(database, row[cols.TypeCol]);
        if (typeId == uint.MaxValue)
        {
            return Result.Error(GraphErrors.Csv(
                $"CSV line {lineNo.ToString(CultureInfo.InvariantCulture)}: unknown edge type '{row[cols.TypeCol]}'."));
        }

        return database.TryUpsertEdge(txnId, source, target, typeId);
    }

    private static Result<(int IdCol, int[] FieldCols, int FirstDataRow)> TryMapVertexColumns(
        IReadOnlyList<string[]> rows,
        GraphCsvVertexLoadOptions options,
        GraphLabelPropertySchema schema)
    {
        // Headerless vertex CSV is not supported, since fields are found by header name.
        if (!options.HasHeader)
            return Result.Error<(int, int[], int)>(GraphErrors.Csv("Vertex CSV load requires a header row."));

        var header = rows[0];
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < header.Length; i++)
        {
            // Any repeated header name is rejected, even one the schema does not use. The ordinal
            // comparison treats "Name" and "name" as different headers.
            if (!index.TryAdd(header[i], i))
                return Result.Error<(int, int[], int)>(
                    GraphErrors.Csv("Duplicate CSV header '" + header[i] + "'."));
        }

        if (!index.TryGetValue(options.IdColumnName, out var idCol))
            return Result.Error<(int, int[], int)>(
                GraphErrors.Csv("CSV header missing id column '" + options.IdColumnName + "'."));

        // Every schema field must have a header column, or the load fails before it starts.
        var fieldCols = new int[schema.PropertyType.Fields.Length];
        for (var f = 0; f < schema.PropertyType.Fields.Length; f++)
        {
            var name = schema.PropertyType.Fields[f].NameUtf8;
            if (!index.TryGetValue(name, out var col))
                return Result.Error<(int, int[], int)>(
                    GraphErrors.Csv("CSV header missing schema field '" + name + "'."));

            fieldCols[f] = col;
        }

        // The data row index is fixed at 1 because the header always occupies row 0.
        return Result.Success((idCol, fieldCols, FirstDataRow: 1));
    }

    private static Result<(int SourceCol, int TargetCol, int TypeCol, int FirstDataRow)> TryMapEdgeColumns(
        IReadOnlyList<string[]> rows,
        GraphCsvEdgeLoadOptions options)
    {
        if (!options.HasHeader)
            return Result.Error<(int, int, int, int)>(GraphErrors.Csv("Edge CSV load requires a header row."));

        var header = rows[0];
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < header.Length; i++)
        {
            if (!index.TryAdd(header[i], i))
                return Result.Error<(int, int, int, int)>(
                    GraphErrors.Csv("Duplicate CSV header '" + header[i] + "'."));
        }

        // All three column names must be present in the header.
        if (!index.TryGetValue(options.SourceColumnName, out var srcCol)
            || !index.TryGetValue(options.TargetColumnName, out var dstCol)
            || !index.TryGetValue(options.TypeColumnName, out var typeCol))
        {
            return Result.Error<(int, int, int, int)>(
                GraphErrors.Csv(
                    $"CSV header must include '{options.SourceColumnName}', '{options.TargetColumnName}', '{options.TypeColumnName}'."));
        }

        return Result.Success((srcCol, dstCol, typeCol, FirstDataRow: 1));
    }

    /// <summary>
    /// A label's id is its position in Catalog.Labels, and the first match wins. For labels
    /// ["Person", "City"], "City" resolves to 1 and an unlisted name resolves to uint.MaxValue.
    /// </summary>
    private static uint ResolveLabelId(PelraNorLiveDatabase database, string labelName)
    {
        var labels = database.Catalog.Labels;
        for (var i = 0; i < labels.Length; i++)
        {
            if (string.Equals(labels[i], labelName, StringComparison.Ordinal))
                return (uint)i;
        }

        return uint.MaxValue;
    }

    /// <summary>
    /// This follows the same positional rule as labels, so an edge type's id is its index in
    /// Catalog.EdgeTypes.
    /// </summary>
    private static uint ResolveEdgeTypeId(PelraNorLiveDatabase database, string edgeTypeName)
    {
        var types = database.Catalog.EdgeTypes;
        for (var i = 0; i < types.Length; i++)
        {
            if (string.Equals(types[i], edgeTypeName, StringComparison.Ordinal))
                return (uint)i;
        }

        return uint.MaxValue;
    }
}
