/*
 * Turns raw Parquet cell objects into LorrovexCellValue results for a requested wire type, and
 * reads vertex ids as ulong. TryMap rejects null, then switches on the wire type. Numeric and
 * boolean types go through Convert with the invariant culture, and values already of the target
 * CLR type pass straight through. Geo, embedding, fingerprint and hash-set types, plus text forms
 * of binary and date/time values, are stringified and handed to GraphIngestTextCellCodec.TryParse.
 * Conversion exceptions of four kinds are caught in TryMap, including those thrown inside its
 * private helpers, and become error results carrying the shared error code.
 */
using System.Globalization;
using System.Numerics;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Ingest;
using LorrovexWire;

namespace PelraNor.Parquet;

internal static class GraphParquetCellMapper
{
    /// <summary>
    /// Attached to every SimpleError built here and passed to each codec call, so all failures from
    /// this mapper carry one code.
    /// </summary>
    private const string ErrorCode = "MGR_PARQUET";

    /// <summary>
    /// Returns an error result rather than throwing for null input, unsupported wire types and
    /// caught conversion failures. For example, a long of 5000000000 requested as Int32 makes
    /// Convert.ToInt32 throw OverflowException, which becomes "Cannot map Parquet value as Int32:
    /// …".
    /// </summary>
    internal static Result<LorrovexCellValue> TryMap(LorrovexWireType wire, object? value)
    {
        // Null is rejected first because Convert.ToInt32(null) and similar calls return 0, false
        // or an empty string, which would silently store a default instead of failing.
        if (value is null)
        {
            return Result.Error<LorrovexCellValue>(
                new SimpleError($"Null Parquet value for wire type '{wire}'.", ErrorCode));
        }

        try
        {
            // Under the invariant culture a string such as "1.5" parses with a dot separator
            // whatever the thread culture is. Half has no Convert method, so non-Half values are
            // printed to text and re-parsed. Convert.ToChar accepts only a one-character string,
            // and Convert.ToDateTime throws InvalidCastException for numbers. Both failures land
            // in the catch below.
            return wire switch
            {
                LorrovexWireType.Int32 =>
                    Result.Success(LorrovexCellValue.Int32(Convert.ToInt32(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.Int64 =>
                    Result.Success(LorrovexCellValue.Int64(Convert.ToInt64(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.UInt32 =>
                    Result.Success(LorrovexCellValue.UInt32(Convert.ToUInt32(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.UInt64 =>
                    Result.Success(LorrovexCellValue.UInt64(Convert.ToUInt64(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.Int16 =>
                    Result.Success(LorrovexCellValue.Int16(Convert.ToInt16(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.UInt16 =>
                    Result.Success(LorrovexCellValue.UInt16(Convert.ToUInt16(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.Byte =>
                    Result.Success(LorrovexCellValue.Byte(Convert.ToByte(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.SByte =>
                    Result.Success(LorrovexCellValue.SByte(Convert.ToSByte(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.Boolean =>
                    Result.Success(LorrovexCellValue.Boolean(Convert.ToBoolean(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.Double =>
                    Result.Success(LorrovexCellValue.Double(Convert.ToDouble(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.Single =>
                    Result.Success(LorrovexCellValue.Single(Convert.ToSingle(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.Decimal =>
                    Result.Success(LorrovexCellValue.Decimal(
                        value is decimal decimalValue
                            ? decimalValue
                            : Convert.ToDecimal(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.Half =>
                    Result.Success(LorrovexCellValue.Half(
                        value is Half halfValue
                            ? halfValue
                            : Half.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture))),
                LorrovexWireType.Char =>
                    Result.Success(LorrovexCellValue.Char(
                        value is char charValue
                            ? charValue
                            : Convert.ToChar(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.StringUtf8 =>
                    Result.Success(LorrovexCellValue.Utf8String(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)),
                LorrovexWireType.JsonUtf8 =>
                    Result.Success(LorrovexCellValue.JsonUtf8(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty)),
                LorrovexWireType.Binary =>
                    MapBinary(value),
                LorrovexWireType.Guid =>
                    Result.Success(LorrovexCellValue.Guid(
                        value is Guid guidValue
                            ? guidValue
                            : Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture))),
                LorrovexWireType.DateTime =>
                    Result.Success(LorrovexCellValue.DateTime(
                        value is DateTime dateTimeValue
                            ? dateTimeValue
                            : Convert.ToDateTime(value, CultureInfo.InvariantCulture))),
                LorrovexWireType.DateTimeOffset =>
                    MapDateTimeOffset(value),
                LorrovexWireType.TimeSpan =>
                    Result.Success(LorrovexCellValue.TimeSpan(
                        value is TimeSpan spanValue
                            ? spanValue
                            : TimeSpan.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture))),
                LorrovexWireType.DateOnly =>
                    MapDateOnly(value),
                LorrovexWireType.TimeOnly =>
                    MapTimeOnly(value),
                LorrovexWireType.GeoPoint =>
                    GraphIngestTextCellCodec.TryParse(wire, Convert.ToString(value, CultureInfo.InvariantCulture)!, ErrorCode),
                LorrovexWireType.GeoJson =>
                    GraphIngestTextCellCodec.TryParse(wire, Convert.ToString(value, CultureInfo.InvariantCulture)!, ErrorCode),
                LorrovexWireType.BigInteger =>
                    Result.Success(LorrovexCellValue.BigInteger(
                        value is BigInteger integerValue
                            ? integerValue
                            : BigInteger.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture))),
                _ when wire is LorrovexWireType.Embedding128
                    or LorrovexWireType.Embedding256
                    or LorrovexWireType.Embedding384
                    or LorrovexWireType.Embedding512
                    or LorrovexWireType.Embedding768
                    or LorrovexWireType.Embedding1024
                    or LorrovexWireType.Embedding1536
                    or LorrovexWireType.Embedding2048
                    or LorrovexWireType.Embedding3072
                    or LorrovexWireType.Embedding4096
                    or LorrovexWireType.ImageFingerprint
                    or LorrovexWireType.AudioFingerprint
                    or LorrovexWireType.VideoFingerprint
                    or LorrovexWireType.HashSet128
                    or LorrovexWireType.HashSet256
                    or LorrovexWireType.HashSet512
                    or LorrovexWireType.HashSet1024 =>
                    GraphIngestTextCellCodec.TryParse(wire, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, ErrorCode),
                _ => Result.Error<LorrovexCellValue>(new SimpleError(
                    $"Parquet bulk load does not support wire type '{wire}'.",
                    ErrorCode))
            };
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException or ArgumentException)
        {
            // Only FormatException, OverflowException, InvalidCastException and ArgumentException
            // (with its subclasses, such as ArgumentOutOfRangeException) are converted; any other
            // exception propagates to the caller.
            return Result.Error<LorrovexCellValue>(new SimpleError(
                $"Cannot map Parquet value as {wire}: {ex.Message}",
                ErrorCode));
        }
    }

    /// <summary>
    /// Accepts any value Convert.ToUInt64 handles. A string "42" yields 42, and -1 overflows into
    /// an error. A double is rounded half-to-even rather than rejected, so 2.5 becomes 2 and 3.7
    /// becomes 4.
    /// </summary>
    internal static Result<ulong> TryReadVertexId(object? value)
    {
        // Checked explicitly because Convert.ToUInt64(null) returns 0, which would otherwise be
        // read as a valid id.
        if (value is null)
        {
            return Result.Error<ulong>(new SimpleError("Null Parquet vertex id.", ErrorCode));
        }

        try
        {
            return Result.Success(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException or ArgumentException)
        {
            return Result.Error<ulong>(new SimpleError(
                $"Invalid Parquet vertex id: {ex.Message}",
                ErrorCode));
        }
    }

    /// <summary>
    /// Called with a non-null value from TryMap. A ReadOnlyMemory is copied into a new array by
    /// ToArray. Strings are decoded by the text codec, and any other type, such as a list of bytes,
    /// is an error rather than converted.
    /// </summary>
    private static Result<LorrovexCellValue> MapBinary(object? value)
    {
        return value switch
        {
            byte[] bytes => Result.Success(LorrovexCellValue.Binary(bytes)),
            ReadOnlyMemory<byte> memory => Result.Success(LorrovexCellValue.Binary(memory.ToArray())),
            string text => GraphIngestTextCellCodec.TryParse(LorrovexWireType.Binary, text, ErrorCode),
            _ => Result.Error<LorrovexCellValue>(new SimpleError(
                "Parquet Binary expects byte[] or base64 string.",
                ErrorCode))
        };
    }

    /// <summary>
    /// A DateTime's offset comes from its Kind: Utc gives a zero offset, while Local and
    /// Unspecified take the local time zone's offset. Non-string, non-date values are stringified
    /// and parsed by the codec.
    /// </summary>
    private static Result<LorrovexCellValue> MapDateTimeOffset(object? value)
    {
        return value switch
        {
            DateTimeOffset offset => Result.Success(LorrovexCellValue.DateTimeOffset(offset)),
            DateTime dateTime => Result.Success(LorrovexCellValue.DateTimeOffset(new DateTimeOffset(dateTime))),
            string text => GraphIngestTextCellCodec.TryParse(LorrovexWireType.DateTimeOffset, text, ErrorCode),
            _ => GraphIngestTextCellCodec.TryParse(
                LorrovexWireType.DateTimeOffset,
                Convert.ToString(value, CultureInfo.InvariantCulture)!,
                ErrorCode)
        };
    }

    /// <summary>
    /// A DateTime contributes only its date part, and its time of day is discarded. Other shapes
    /// fall back to text parsing by the codec.
    /// </summary>
    private static Result<LorrovexCellValue> MapDateOnly(object? value)
    {
        return value switch
        {
            DateOnly dateOnly => Result.Success(LorrovexCellValue.DateOnly(dateOnly)),
            DateTime dateTime => Result.Success(LorrovexCellValue.DateOnly(DateOnly.FromDateTime(dateTime))),
            string text => GraphIngestTextCellCodec.TryParse(LorrovexWireType.DateOnly, text, ErrorCode),
            _ => GraphIngestTextCellCodec.TryParse(
                LorrovexWireType.DateOnly,
                Convert.ToString(value, CultureInfo.InvariantCulture)!,
                ErrorCode)
        };
    }

    /// <summary>
    /// TimeSpan is checked before DateTime, and TimeOnly.FromTimeSpan throws
    /// ArgumentOutOfRangeException for spans that are negative or at least 24 hours. A 25-hour span
    /// therefore becomes an error result only through TryMap's catch.
    /// </summary>
    private static Result<LorrovexCellValue> MapTimeOnly(object? value)
    {
        return value switch
        {
            TimeOnly timeOnly => Result.Success(LorrovexCellValue.TimeOnly(timeOnly)),
            TimeSpan timeSpan => Result.Success(LorrovexCellValue.TimeOnly(TimeOnly.FromTimeSpan(timeSpan))),
            DateTime dateTime => Result.Success(LorrovexCellValue.TimeOnly(TimeOnly.FromDateTime(dateTime))),
            string text => GraphIngestTextCellCodec.TryParse(LorrovexWireType.TimeOnly, text, ErrorCode),
            _ => GraphIngestTextCellCodec.TryParse(
                LorrovexWireType.TimeOnly,
                Convert.ToString(value, CultureInfo.InvariantCulture)!,
                ErrorCode)
        };
    }
}
