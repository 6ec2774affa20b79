using System;
using System.Globalization;
using System.Text.Json;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Json;

/// <summary>
/// Converts JSON cell values into typed values for the graph loader, failing with the "MGR_JSON"
/// code.
/// </summary>
internal static class GraphJsonCellParser
{
    private const string ErrorCode = "MGR_JSON";

    /// <summary>
    /// Accepts a vertex id as a JSON number or as a numeric string, so both 42 and "42" yield 42.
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
    /// A JSON string yields its unquoted text, and any other kind yields its raw JSON text, so true
    /// yields "true".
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

    private static string ReadWideIntegerText(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : element.GetRawText();
    }

    /// <summary>
    /// Besides JSON true and false, a string such as "True" or "false" is accepted through
    /// bool.Parse.
    /// </summary>
    private static bool ReadBoolean(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.Parse(element.GetString()!),
            _ => throw new FormatException("Expected boolean JSON value.")
        };
    }

    private static int ReadInt32(JsonElement element)
    {
        // Numbers that do not fit the target type throw here, so 300 fails for a byte instead of
        // wrapping.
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
        return element.ValueKind == JsonValueKind.Number
            ? element.GetDecimal()
            : decimal.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }

    private static Half ReadHalf(JsonElement element)
    {
        // Numbers are read as float and then narrowed, so values beyond the half range become
        // infinity rather than failing.
        return element.ValueKind == JsonValueKind.Number
            ? (Half)element.GetSingle()
            : Half.Parse(ReadString(element), CultureInfo.InvariantCulture);
    }
}
