/*
 * Parses one CSV cell's text into a value of the given wire type.
 */
using PelraNor.Ingest;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Csv;

internal static class GraphCsvCellParser
{
    private const string ErrorCode = "MGR_CSV";

    internal static Result<LorrovexCellValue> TryParse(LorrovexWireType wire, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // An empty token is refused here with the MGR_CSV code; non-empty text goes to the shared
        // ingest codec under the same code.
        if (text.Length == 0)
            return Result.Error<LorrovexCellValue>(new SimpleError(
                $"Empty CSV token for wire type '{wire}'.",
                ErrorCode,
                ErrorSeverity.Error,
                null,
                null));

        return GraphIngestTextCellCodec.TryParse(wire, text, ErrorCode);
    }
}
