/*
 * Loads newline-delimited JSON into the live database. Each line is read, parsed into a
 * JsonDocument, and its root object is handed to a row writer inside a transaction that TryLoad
 * opens lazily and commits every CommitBatchSize rows. The public vertex and edge methods check
 * their options, resolve what the writer needs and build the writer delegate. The string overloads
 * wrap the text in a StringReader. A failure aborts only the open transaction and returns an
 * error, while earlier batches stay committed.
 */
using System.Text.Json;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Json;

namespace PelraNor.Streaming;

/// <summary>
/// NDJSON bulk ingest with bounded transaction scope and per-line validation.
/// Each input line is one JSON object. Blank lines are skipped.
/// Rows are applied through the live transaction API with at most
/// <see cref="GraphNdjsonVertexLoadOptions.CommitBatchSize"/> upserts per transaction (final partial batch commits too).
/// </summary>
public static class GraphNdjsonStreamLoader
{
    /// <summary>
    /// Code attached to every SimpleError built here; it is also passed to the writer so the
    /// writer's errors carry it.
    /// </summary>
    private const string ErrorCode = "MGR_STREAM";

    /// <summary>Reads NDJSON from <paramref name="reader"/> until EOF.</summary>
    public static Result<GraphNdjsonLoadStats> TryLoadVertices(
        PelraNorLiveDatabase database,
        TextReader reader,
        GraphNdjsonVertexLoadOptions options)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(options);
        // A null or whitespace label throws, whereas the schema and label checks below return
        // errors.
        ArgumentException.ThrowIfNullOrWhiteSpace(options.LabelName);

        // The batch size is checked before any schema lookup or read, so a size of 0 or less fails
        // without touching the reader.
        var batchCheck = ValidateBatchSize(options.CommitBatchSize);
        if (batchCheck.IsError(out var be))
        {
            return Result.Error<GraphNdjsonLoadStats>(be!);
        }

        // A lookup that succeeds but yields a null schema is treated the same as a missing one.
        if (!database.Schema.TryGetLabelSchema(options.LabelName, out var schema) || schema is null)
        {
            return Result.Error<GraphNdjsonLoadStats>(new SimpleError(
                $"No property schema for label '{options.LabelName}'.",
                ErrorCode));
        }

        // A result of uint.MaxValue is treated as an unknown label, which is checked separately
        // from the schema lookup.
        var labelId = GraphJsonRecordWriter.ResolveLabelId(database, options.LabelName);
        if (labelId == uint.MaxValue)
        {
            return Result.Error<GraphNdjsonLoadStats>(new SimpleError(
                $"Unknown label '{options.LabelName}'.",
                ErrorCode));
        }

        var jsonOptions = options.ToJsonOptions();

        // The lambda captures labelId, schema and jsonOptions once, so every row reuses them.
        // lineNo is forwarded so that writer errors can name the line.
        return TryLoad(
            database,
            reader,
            options.CommitBatchSize,
            (txnId, row, lineNo) =>
                GraphJsonRecordWriter.TryUpsertVertexObject(database, txnId, labelId, schema, jsonOptions, row, lineNo, ErrorCode));
    }

    /// <summary>Reads NDJSON from a string (split by newlines). Intended for tests and demos.</summary>
    public static Result<GraphNdjsonLoadStats> TryLoadVertices(
        PelraNorLiveDatabase database,
        string ndjsonText,
        GraphNdjsonVertexLoadOptions options)
    {
        ArgumentNullException.ThrowIfNull(ndjsonText);
        // The StringReader is disposed only after the whole load has returned.
        using var sr = new StringReader(ndjsonText);
        return TryLoadVertices(database, sr, options);
    }

    /// <summary>Reads edge NDJSON from <paramref name="reader"/> until EOF.</summary>
    public static Result<GraphNdjsonLoadStats> TryLoadEdges(
        PelraNorLiveDatabase database,
        TextReader reader,
        GraphNdjsonEdgeLoadOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(reader);
        // A null options argument means the defaults: the _source, _target and _type property
        // names, and one transaction for the whole stream.
        options ??= new GraphNdjsonEdgeLoadOptions();

        // Edge loading does no schema or label checks up front; everything else is left to the
        // per-row writer.
        var batchCheck = ValidateBatchSize(options.CommitBatchSize);
        if (batchCheck.IsError(out var be))
        {
            return Result.Error<GraphNdjsonLoadStats>(be!);
        }

        var jsonOptions = options.ToJsonOptions();

        return TryLoad(
            database,
            reader,
            options.CommitBatchSize,
            (txnId, row, lineNo) =>
                GraphJsonRecordWriter.TryUpsertEdgeObject(database, txnId, jsonOptions, row, lineNo, ErrorCode));
    }

    /// <summary>Reads edge NDJSON from a string (split by newlines). Intended for tests and demos.</summary>
    public static Result<GraphNdjsonLoadStats> TryLoadEdges(
        PelraNorLiveDatabase database,
        string ndjsonText,
        GraphNdjsonEdgeLoadOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(ndjsonText);
        using var sr = new StringReader(ndjsonText);
        return TryLoadEdges(database, sr, options);
    }

    /// <summary>
    /// Only the lower bound is enforced; the int.MaxValue default means the commit happens only at
    /// end of stream.
    /// </summary>
    private static Result ValidateBatchSize(int commitBatchSize)
    {
        if (commitBatchSize < 1)
        {
            return Result.Error(new SimpleError("CommitBatchSize must be >= 1.", ErrorCode));
        }

        return Result.Success();
    }

    private static Result<GraphNdjsonLoadStats> TryLoad(
        PelraNorLiveDatabase database,
        TextReader reader,
        int commitBatchSize,
        Func<ulong, JsonElement, int, Result> upsert)
    {
        var rows = 0;
        var transactions = 0;
        var lastCommittedTxnId = 0UL;
        // Null while no transaction is open. A transaction is begun only when a non-blank,
        // parsable line arrives, so blank-only input begins none.
        ulong? openTxn = null;
        var batchFill = 0;
        // Counts every line read, blank ones included, so a reported number matches the physical
        // line; the first line is 1.
        var lineNo = 0;

        try
        {
            while (true)
            {
                var line = reader.ReadLine();
                if (line is null)
                {
                    break;
                }

                lineNo++;

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // A parse failure aborts only the currently open batch; batches committed earlier
                // remain.
                var parse = TryParseLine(line, lineNo);
                if (!parse.IsSuccess(out var jsonDocument, out var parseError))
                {
                    AbortOpen(database, openTxn);
                    return Result.Error<GraphNdjsonLoadStats>(parseError!);
                }

                // The document is disposed once its row is written, so the writer must not keep
                // the element after the call returns.
                using (jsonDocument)
                {
                    if (openTxn is null)
                    {
                        // If begin fails, nothing is open, so there is nothing to abort.
                        var begin = database.TryBeginTxn();
                        if (begin.IsSuccess(out var txnId, out var be))
                        {
                            openTxn = txnId;
                            batchFill = 0;
                        }
                        else
                        {
                            return Result.Error<GraphNdjsonLoadStats>(be!);
                        }
                    }

                    var up = upsert(openTxn.Value, jsonDocument!.RootElement, lineNo);
                    if (up.IsError(out var ue))
                    {
                        AbortOpen(database, openTxn);
                        return Result.Error<GraphNdjsonLoadStats>(ue!);
                    }

                    rows++;
                    batchFill++;

                    // Example with CommitBatchSize 2 and 5 rows: commits happen after rows 2 and
                    // 4, and row 5 commits after the loop, giving 3 transactions.
                    if (batchFill >= commitBatchSize)
                    {
                        var commit = database.TryCommitTxn(openTxn.Value);
                        if (commit.IsError(out var ce))
                        {
                            AbortOpen(database, openTxn);
                            return Result.Error<GraphNdjsonLoadStats>(ce!);
                        }

                        // Only the id of a commit that succeeded is recorded.
                        lastCommittedTxnId = openTxn.Value;
                        transactions++;
                        openTxn = null;
                        batchFill = 0;
                    }
                }
            }

            // Commits the trailing partial batch; with the int.MaxValue default, this is the only
            // commit.
            if (openTxn is { } pending)
            {
                var commit = database.TryCommitTxn(pending);
                if (commit.IsError(out var ce))
                {
                    AbortOpen(database, pending);
                    return Result.Error<GraphNdjsonLoadStats>(ce!);
                }

                lastCommittedTxnId = pending;
                transactions++;
            }

            // Blank-only input is an error, and in that case no transaction was ever begun.
            if (rows == 0)
            {
                return Result.Error<GraphNdjsonLoadStats>(new SimpleError(
                    "NDJSON stream contained no data rows.",
                    ErrorCode));
            }

            return Result.Success<GraphNdjsonLoadStats>(new GraphNdjsonLoadStats(rows, transactions, lastCommittedTxnId));
        }
        catch (IOException io)
        {
            // A read failure aborts the open batch and reports the exception message with the
            // loader's error code.
            AbortOpen(database, openTxn);
            return Result.Error<GraphNdjsonLoadStats>(new SimpleError(
                $"NDJSON stream read failed: {io.Message}",
                ErrorCode));
        }
    }

    private static Result<JsonDocument> TryParseLine(string line, int lineNo)
    {
        try
        {
            // The caller owns the returned document and must dispose it.
            return Result.Success(JsonDocument.Parse(line));
        }
        catch (JsonException ex)
        {
            return Result.Error<JsonDocument>(new SimpleError(
                $"NDJSON line {lineNo.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {ex.Message}",
                ErrorCode));
        }
    }

    private static void AbortOpen(PelraNorLiveDatabase database, ulong? openTxn)
    {
        if (openTxn is { } t)
        {
            // The abort result is ignored, so the error that caused the abort is the one returned.
            database.TryAbortTxn(t);
        }
    }
}
