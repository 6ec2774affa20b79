/*
 * Turns JSON values from graph load input into typed cells and vertex ids, and reports failures as
 * Result errors with code MGR_JSON instead of throwing. TryParse picks a reader by wire type. Each
 * reader takes a JSON number directly or parses text with the invariant culture. Wide integers and
 * any type without its own reader are handed as text to the ingest text codec. The private readers
 * throw freely, and the two internal entry points turn the four caught exception kinds into
 * errors.
 */
using System;
using System.Globalization;
using System.Text.Json;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Json;

internal static class GraphJsonCellParser
{
    /// <summary>
    /// Every error built here carries this code; the record writer keeps it or swaps in its own.
    /// </summary>
    private const string ErrorCode = "MGR_JSON";

    /// <summary>
    /// Reads an unsigned 64-bit id from a JSON number or numeric string, so -1, 1.5 or
    /// "18446744073709551616" all end as errors.
    /// </summary>
    internal static Result<ulong> TryReadVertexId(JsonElement element)
    {
        try
        {
            return Result.Success(ReadUInt64(element));
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException or InvalidOperationException)
        {
            return Result.Error<ulong>(new SimpleError(
                $"Invalid vertex id JSON value: {exception.Message}",
                ErrorCode));
        }
    }

    /// <summary>
    /// Converts one JSON value into a cell of the given wire type. Numeric and boolean types take a
    /// JSON number or a numeric string; wide integers keep every digit; other types go through the
    /// bulk-import text codec.
    /// </summary>
    internal static Result<LorrovexCellValue> TryParse(LorrovexWireType wire, JsonElement element)
    {
        // Null is refused before any reader runs, so a JSON null never becomes a cell of any type.
        if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError($"JSON null is not a value for wire type '{wire}'.", ErrorCode));
        }

        // The filter catches parse failures, out-of-range values, bad arguments and getter calls
        // on the wrong value kind; any other exception propagates.
        try
        {
            // Int128, UInt128 and BigInteger reach the codec as exact digit text, e.g.
            // 123456789012345678901234567890 is not rounded through double. Unlisted types go
            // through ReadString, so an object or array reaches the codec as raw JSON.
            return wire switch
            {
                LorrovexWireType.Int32 => Result.Success(LorrovexCellValue.Int32(ReadInt32(element))),
                LorrovexWireType.Int64 => Result.Success(LorrovexCellValue.Int64(ReadInt64(element))),
                LorrovexWireType.UInt32 => Result.Success(LorrovexCellValue.UInt32(ReadUInt32(element))),
                LorrovexWireType.UInt64 => Result.Success(LorrovexCellValue.UInt64(ReadUInt64(element))),
                LorrovexWireType.Int16 => Result.Success(LorrovexCellValue.Int16(ReadInt16(element))),
                LorrovexWireType.UInt16 => Result.Success(LorrovexCellValue.UInt16(ReadUInt16(element))),
                LorrovexWireType.Byte => Result.Success(LorrovexCellValue.Byte(ReadByte(element))),
                LorrovexWireType.SByte => Result.Success(LorrovexCellValue.SByte(ReadSByte(element))),
                LorrovexWireType.Boolean => Result.Success(LorrovexCellValue.Boolean(ReadBoolean(element))),
                LorrovexWireType.Double => Result.Success(LorrovexCellValue.Double(ReadDouble(element))),
                LorrovexWireType.Single => Result.Success(LorrovexCellValue.Single(ReadSingle(element))),
                LorrovexWireType.Decimal => Result.Success(LorrovexCellValue.Decimal(ReadDecimal(element))),
                LorrovexWireType.Half => Result.Success(LorrovexCellValue.Half(ReadHalf(element))),
                LorrovexWireType.Utf8String => Result.Success(LorrovexCellValue.Utf8String(ReadString(element))),
                LorrovexWireType.JsonUtf8 => Result.Success(LorrovexCellValue.JsonUtf8(ReadJsonUtf8(element))),
                LorrovexWireType.Int128 or LorrovexWireType.UInt128 or LorrovexWireType.BigInteger =>
                    Ingest.GraphIngestTextCellCodec.TryParse(wire, ReadWideIntegerText(element), ErrorCode),
                _ => Ingest.GraphIngestTextCellCodec.TryParse(wire, ReadString(element), ErrorCode)
            };
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or ArgumentException or InvalidOperationException)
        {
            // The exception text is kept, e.g. 3000000000 for Int32 makes GetInt32 throw
            // FormatException, which is reported with the wire type.
            return Result.Error<LorrovexCellValue>(new SimpleError(
                $"Invalid JSON value for wire type '{wire}': {exception.Message}",
                ErrorCode));
        }
    }

    /// <summary>
    /// A string yields its unescaped content, and any other kind yields its raw JSON text, so the
    /// number 12 becomes "12".
    /// </summary>
    private static string ReadString(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.GetRawText();
    }

    private static string ReadJsonUtf8(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.GetRawText();
    }

    /// <summary>
    /// A quoted "-42" gives its digits, and a bare numeric token gives its raw text, so long
    /// literals reach the codec unrounded.
    /// </summary>
    private static string ReadWideIntegerText(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.GetRawText();
    }

    private static bool ReadBoolean(JsonElement element)
    {
        // Accepts true/false or a string bool.Parse understands, such as "True"; the number 1 or
        // the string "yes" fails.
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.Parse(element.GetString()!),
            _ => throw new FormatException("Expected boolean JSON value.")
        };
    }

    /// <summary>
    /// Every integer reader works this way: a JSON number uses the checked getter, which throws on
    /// fractional or out-of-range values. Other kinds are parsed from their text with the invariant
    /// culture, so "12" works and "1,000" fails.
    /// </summary>
    private static int ReadInt32(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetInt32()
            : int.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static long ReadInt64(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetInt64()
            : long.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static uint ReadUInt32(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetUInt32()
            : uint.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static ulong ReadUInt64(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetUInt64()
            : ulong.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static short ReadInt16(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetInt16()
            : short.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static ushort ReadUInt16(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetUInt16()
            : ushort.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static byte ReadByte(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetByte()
            : byte.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static sbyte ReadSByte(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetSByte()
            : sbyte.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static double ReadDouble(JsonElement element)
    {
        // Invariant culture means "1.5" always reads as one and a half, whatever the machine
        // locale.
        return element.ValueKind == JsonValueKind.Number
            ? element.GetDouble()
            : double.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static float ReadSingle(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.Number
            ? element.GetSingle()
            : float.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static decimal ReadDecimal(JsonElement element)
    {
        // GetDecimal reads the decimal digits directly, so 0.1 stays exactly 0.1.
        return element.ValueKind == JsonValueKind.Number
            ? element.GetDecimal()
            : decimal.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static Half ReadHalf(JsonElement element)
    {
        // A number passes through float before it is narrowed, so anything above Half's largest
        // finite value 65504, e.g. 70000, becomes infinity instead of an error.
        return element.ValueKind == JsonValueKind.Number
            ? (Half)element.GetSingle()
            : Half.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }
}
