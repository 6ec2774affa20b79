using System.Globalization;
using Robotico.Result;

namespace PelraNor.Csv;

internal static class GraphCsvText
{
    /// <summary>
    /// Splits the whole text into rows of cells. Blank or whitespace-only lines are skipped but
    /// still counted, so the line numbers in errors match the source text. The first malformed line
    /// stops the parse and its error is returned; no partial grid is returned.
    /// lineNumbers receives each kept row's source line number.
    /// </summary>
    internal static Result<IReadOnlyList<string[]>> TryParseRows(string csvText, List<int> lineNumbers)
    {
        ArgumentNullException.ThrowIfNull(csvText);
        var rows = new List<string[]>();
        using var reader = new StringReader(csvText);
        var lineNo = 0;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            lineNo++;
            if (string.IsNullOrWhiteSpace(line))
                continue;
            var parsed = TrySplitLine(line, lineNo);
            if (!parsed.IsSuccess(out var cells, out var err))
                return Result.Error<IReadOnlyList<string[]>>(err);
            rows.Add(cells);
            lineNumbers.Add(lineNo);
        }

        return Result.Success<IReadOnlyList<string[]>>(rows);
    }

    /// <summary>
    /// Splits one line on commas, with RFC 4180 style quoting: a doubled quote inside quotes gives
    /// one literal quote. A quote outside quotes only switches quoting on and is not kept, so a"b"c
    /// reads as abc. Cells are not trimmed. An empty line here gives one empty cell.
    /// </summary>
    internal static Result<string[]> TrySplitLine(string line, int lineNo)
    {
        var cells = new List<string>();
        var sb = new System.Text.StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // The pair "" inside a quoted cell is an escaped quote. The index skips the
                    // second quote so it cannot close the cell.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                        continue;
                    }

                    inQuotes = false;
                    continue;
                }

                sb.Append(ch);
                continue;
            }

            if (ch == '"')
            {
                inQuotes = true;
                continue;
            }

            if (ch == ',')
            {
                cells.Add(sb.ToString());
                sb.Clear();
                continue;
            }

            sb.Append(ch);
        }

        // A quoted cell cannot span lines, because rows are read line by line. A quote still open
        // at the end of the line is an error.
        if (inQuotes)
            return Result.Error<string[]>(GraphErrors.Csv("CSV line " + lineNo.ToString(CultureInfo.InvariantCulture) + ": unclosed quote."));

        // The last cell has no trailing comma, so it is added here. This means a line with n
        // commas always gives n+1 cells.
        cells.Add(sb.ToString());
        return Result.Success(cells.ToArray());
    }
}
