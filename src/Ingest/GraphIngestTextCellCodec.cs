/*
 * Converts one text token into a LorrovexCellValue of a given wire type and reports failures as a
 * Result instead of throwing. TryParse checks its arguments and rejects empty tokens. It then
 * switches on the wire type: scalars go to invariant-culture .NET parsers, and composite types go
 * to private helpers that split the token themselves. Vector, quaternion, matrix and envelope
 * helpers share TrySplitDoubles, while geometry types decode base64 WKB and pass the bytes to
 * LorrovexCellValue factories. The helpers run inside TryParse's try block, so format, overflow
 * and argument exceptions they raise are caught there and become errors carrying the caller's
 * errorCode.
 */
using System.Globalization;
using System.Numerics;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Ingest;

internal static class GraphIngestTextCellCodec
{
    /// <summary>
    /// Every error returned carries errorCode as its code. Only a null text, or a null or empty
    /// errorCode, throws an exception rather than returning an error.
    /// </summary>
    internal static Result<LorrovexCellValue> TryParse(LorrovexWireType wire, string text, string errorCode)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentException.ThrowIfNullOrEmpty(errorCode);

        // A zero-length token is an error for every wire type, including Utf8String and JsonUtf8,
        // so no parser ever sees an empty string. Whitespace-only tokens get past this check and
        // are left to each parser.
        if (text.Length == 0)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError($"Empty token for wire type '{wire}'.", errorCode));
        }

        try
        {
            // Numeric parsers use the invariant culture, so '.' is the decimal separator whatever
            // the machine locale. Utf8String and JsonUtf8 keep the text unchanged, and Binary
            // expects base64. DateTime and DateTimeOffset use RoundtripKind, so a 'Z' or offset
            // suffix is kept. Wire types not listed reach the default arm and return an error.
            return wire switch
            {
                LorrovexWireType.Int32 => Result.Success(LorrovexCellValue.Int32(int.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Int64 => Result.Success(LorrovexCellValue.Int64(long.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.UInt32 => Result.Success(LorrovexCellValue.UInt32(uint.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.UInt64 => Result.Success(LorrovexCellValue.UInt64(ulong.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Int16 => Result.Success(LorrovexCellValue.Int16(short.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.UInt16 => Result.Success(LorrovexCellValue.UInt16(ushort.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Byte => Result.Success(LorrovexCellValue.Byte(byte.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.SByte => Result.Success(LorrovexCellValue.SByte(sbyte.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Boolean => Result.Success(LorrovexCellValue.Boolean(bool.Parse(text))),
                LorrovexWireType.Double => Result.Success(LorrovexCellValue.Double(double.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Single => Result.Success(LorrovexCellValue.Single(float.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Decimal => Result.Success(LorrovexCellValue.Decimal(decimal.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Half => Result.Success(LorrovexCellValue.Half(Half.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Char => ParseChar(text, errorCode),
                LorrovexWireType.Utf8String => Result.Success(LorrovexCellValue.Utf8String(text)),
                LorrovexWireType.JsonUtf8 => Result.Success(LorrovexCellValue.JsonUtf8(text)),
                LorrovexWireType.Binary => Result.Success(LorrovexCellValue.Binary(Convert.FromBase64String(text))),
                LorrovexWireType.Guid => Result.Success(LorrovexCellValue.Guid(System.Guid.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.DateTime => Result.Success(LorrovexCellValue.DateTime(System.DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))),
                LorrovexWireType.DateTimeOffset => Result.Success(LorrovexCellValue.DateTimeOffset(System.DateTimeOffset.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))),
                LorrovexWireType.TimeSpan => Result.Success(LorrovexCellValue.TimeSpan(System.TimeSpan.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.DateOnly => Result.Success(LorrovexCellValue.DateOnly(System.DateOnly.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.TimeOnly => Result.Success(LorrovexCellValue.TimeOnly(System.TimeOnly.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Int128 => Result.Success(LorrovexCellValue.Int128(System.Int128.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.UInt128 => Result.Success(LorrovexCellValue.UInt128(System.UInt128.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.BigInteger => Result.Success(LorrovexCellValue.BigInteger(System.Numerics.BigInteger.Parse(text, CultureInfo.InvariantCulture))),
                LorrovexWireType.Complex => ParseComplex(text, errorCode),
                LorrovexWireType.Vector2 => ParseVector2(text, errorCode),
                LorrovexWireType.Vector3 => ParseVector3(text, errorCode),
                LorrovexWireType.Vector4 => ParseVector4(text, errorCode),
                LorrovexWireType.Matrix3x2 => ParseMatrix3x2(text, errorCode),
                LorrovexWireType.Matrix4x4 => ParseMatrix4x4(text, errorCode),
                LorrovexWireType.Quaternion => ParseQuaternion(text, errorCode),
                LorrovexWireType.Envelope => ParseEnvelope(text, errorCode),
                LorrovexWireType.Measurement => ParseMeasurement(text, errorCode),
                LorrovexWireType.Quantity => ParseQuantity(text, errorCode),
                LorrovexWireType.Geometry2D or LorrovexWireType.Geometry3D or LorrovexWireType.Geometry4D or
                LorrovexWireType.Geography or LorrovexWireType.CircularString or
                LorrovexWireType.CompoundCurve or LorrovexWireType.CurvePolygon
                    => ParseGeometryWkb(wire, text, errorCode),
                _ => Result.Error<LorrovexCellValue>(new SimpleError(
                    $"Bulk load does not support wire type '{wire}'.",
                    errorCode)),
            };
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException)
        {
            // Both the raw token and the parser's message go into the error, so the caller can see
            // which value failed and why.
            return Result.Error<LorrovexCellValue>(new SimpleError(
                $"Cannot parse '{text}' as {wire}: {ex.Message}",
                errorCode));
        }
    }

    /// <summary>
    /// Takes exactly one UTF-16 code unit. A character outside the Basic Multilingual Plane is
    /// stored as two units, so it fails the length check.
    /// </summary>
    private static Result<LorrovexCellValue> ParseChar(string text, string errorCode)
    {
        if (text.Length != 1)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(
                $"Char wire expects a single character, got length {text.Length}.",
                errorCode));
        }

        return Result.Success(LorrovexCellValue.Char(text[0]));
    }

    /// <summary>
    /// Expects a real part, a sign, an imaginary part and a trailing 'i' or 'I', e.g. "1.5-2e-3i".
    /// </summary>
    private static Result<LorrovexCellValue> ParseComplex(string text, string errorCode)
    {
        string trimmed = text.Trim();
        if (!trimmed.EndsWith('i') && !trimmed.EndsWith('I'))
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(
                "Complex expects 're+imi' or 're-imi' (invariant).",
                errorCode));
        }

        string noI = trimmed[..^1].Trim();
        // The loop keeps the last '+' or '-' that does not follow 'e' or 'E', which skips exponent
        // signs. Starting at index 1 skips a leading sign on the real part. Trace "1.5-2e-3": the
        // signs sit at indices 3 and 6; index 6 follows 'e' and is skipped, so splitIndex is 3.
        int splitIndex = -1;
        for (int i = 1; i < noI.Length; i++)
        {
            char c = noI[i];
            if (c != '+' && c != '-')
            {
                continue;
            }

            char prev = noI[i - 1];
            if (prev is 'e' or 'E')
            {
                continue;
            }

            splitIndex = i;
        }

        // splitIndex stays -1 when there is no separating sign, so tokens such as "3i" or "-2i"
        // with no real part are rejected here.
        if (splitIndex <= 0)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(
                "Complex expects 're+imi' or 're-imi' (invariant).",
                errorCode));
        }

        double real = double.Parse(noI[..splitIndex].Trim(), CultureInfo.InvariantCulture);
        // The sign at splitIndex stays in the imaginary slice, so "-2e-3" parses to -0.002. For
        // "1+i" the slice is just "+", and double.Parse throws a FormatException that TryParse
        // catches.
        double imaginary = double.Parse(noI[splitIndex..].Trim(), CultureInfo.InvariantCulture);
        return Result.Success(LorrovexCellValue.Complex(new System.Numerics.Complex(real, imaginary)));
    }

    /// <summary>
    /// Components are parsed as double and then narrowed to float. Precision beyond float is lost,
    /// and values outside the float range become infinity.
    /// </summary>
    private static Result<LorrovexCellValue> ParseVector2(string text, string errorCode)
    {
        Result<double[]> parts = TrySplitDoubles(text, 2, errorCode);
        if (!parts.IsSuccess(out double[] values, out IError? error))
        {
            return Result.Error<LorrovexCellValue>(error);
        }

        return Result.Success(LorrovexCellValue.Vector2(new System.Numerics.Vector2((float)values[0], (float)values[1])));
    }

    private static Result<LorrovexCellValue> ParseVector3(string text, string errorCode)
    {
        Result<double[]> parts = TrySplitDoubles(text, 3, errorCode);
        if (!parts.IsSuccess(out double[] values, out IError? error))
        {
            return Result.Error<LorrovexCellValue>(error);
        }

        return Result.Success(LorrovexCellValue.Vector3(
            new System.Numerics.Vector3((float)values[0], (float)values[1], (float)values[2])));
    }

    private static Result<LorrovexCellValue> ParseVector4(string text, string errorCode)
    {
        Result<double[]> parts = TrySplitDoubles(text, 4, errorCode);
        if (!parts.IsSuccess(out double[] values, out IError? error))
        {
            return Result.Error<LorrovexCellValue>(error);
        }

        return Result.Success(LorrovexCellValue.Vector4(
            new System.Numerics.Vector4((float)values[0], (float)values[1], (float)values[2], (float)values[3])));
    }

    /// <summary>
    /// The four values map in order to the Quaternion constructor's X, Y, Z and W.
    /// </summary>
    private static Result<LorrovexCellValue> ParseQuaternion(string text, string errorCode)
    {
        Result<double[]> parts = TrySplitDoubles(text, 4, errorCode);
        if (!parts.IsSuccess(out double[] values, out IError? error))
        {
            return Result.Error<LorrovexCellValue>(error);
        }

        return Result.Success(LorrovexCellValue.Quaternion(
            new System.Numerics.Quaternion((float)values[0], (float)values[1], (float)values[2], (float)values[3])));
    }

    /// <summary>
    /// The six values fill M11, M12, M21, M22, M31 and M32 in constructor order, which is row by
    /// row.
    /// </summary>
    private static Result<LorrovexCellValue> ParseMatrix3x2(string text, string errorCode)
    {
        Result<double[]> parts = TrySplitDoubles(text, 6, errorCode);
        if (!parts.IsSuccess(out double[] values, out IError? error))
        {
            return Result.Error<LorrovexCellValue>(error);
        }

        return Result.Success(LorrovexCellValue.Matrix3x2(new System.Numerics.Matrix3x2(
            (float)values[0], (float)values[1], (float)values[2], (float)values[3], (float)values[4], (float)values[5])));
    }

    /// <summary>
    /// The sixteen values fill M11 through M44 row by row, in constructor order.
    /// </summary>
    private static Result<LorrovexCellValue> ParseMatrix4x4(string text, string errorCode)
    {
        Result<double[]> parts = TrySplitDoubles(text, 16, errorCode);
        if (!parts.IsSuccess(out double[] values, out IError? error))
        {
            return Result.Error<LorrovexCellValue>(error);
        }

        return Result.Success(LorrovexCellValue.Matrix4x4(new System.Numerics.Matrix4x4(
            (float)values[0], (float)values[1], (float)values[2], (float)values[3],
            (float)values[4], (float)values[5], (float)values[6], (float)values[7],
            (float)values[8], (float)values[9], (float)values[10], (float)values[11],
            (float)values[12], (float)values[13], (float)values[14], (float)values[15])));
    }

    /// <summary>
    /// The four values stay at double precision and pass in order to the LorrovexEnvelope
    /// constructor; this method does not check how they relate to each other.
    /// </summary>
    private static Result<LorrovexCellValue> ParseEnvelope(string text, string errorCode)
    {
        Result<double[]> parts = TrySplitDoubles(text, 4, errorCode);
        if (!parts.IsSuccess(out double[] values, out IError? error))
        {
            return Result.Error<LorrovexCellValue>(error);
        }

        return Result.Success(LorrovexCellValue.Envelope(
            new LorrovexWire.LorrovexEnvelope(values[0], values[1], values[2], values[3])));
    }

    private static Result<LorrovexCellValue> ParseMeasurement(string text, string errorCode)
    {
        // "+/-" is rewritten to '±' first, so "12.5+/-0.3" and "12.5±0.3" both give a value of
        // 12.5 and a sigma of 0.3.
        string trimmed = text.Trim().Replace("+/-", "±", StringComparison.Ordinal);
        int plusMinusIndex = trimmed.IndexOf('±', StringComparison.Ordinal);
        // An index of -1 means there is no sign, 0 means nothing comes before it, and the last
        // index means no sigma follows it.
        if (plusMinusIndex <= 0 || plusMinusIndex >= trimmed.Length - 1)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(
                "Measurement expects 'value±sigma' (or value+/-sigma).",
                errorCode));
        }

        double value = double.Parse(trimmed[..plusMinusIndex].Trim(), CultureInfo.InvariantCulture);
        double sigma = double.Parse(trimmed[(plusMinusIndex + 1)..].Trim(), CultureInfo.InvariantCulture);
        // A negative uncertainty is rejected even though it parsed as a valid double.
        if (sigma < 0d)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(
                "Measurement sigma must be non-negative.",
                errorCode));
        }

        return Result.Success(LorrovexCellValue.Measurement(value, sigma));
    }

    private static Result<LorrovexCellValue> ParseQuantity(string text, string errorCode)
    {
        // Splits at the first space, so "9.81 m/s^2" gives a value of 9.81 and the unit "m/s^2". A
        // unit that contains spaces keeps everything after the first one.
        string trimmed = text.Trim();
        int spaceIndex = trimmed.IndexOf(' ', StringComparison.Ordinal);
        // After Trim the space cannot be the first or last character, so in practice this rejects
        // only tokens that have no space at all.
        if (spaceIndex <= 0 || spaceIndex >= trimmed.Length - 1)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(
                "Quantity expects 'value unit' (space-separated).",
                errorCode));
        }

        double value = double.Parse(trimmed[..spaceIndex].Trim(), CultureInfo.InvariantCulture);
        string? unit = trimmed[(spaceIndex + 1)..].Trim();
        // Handling ArgumentException here keeps the factory's own message as the error text,
        // without the token prefix TryParse would add.
        try
        {
            return Result.Success(LorrovexCellValue.Quantity(value, unit));
        }
        catch (ArgumentException ex)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(ex.Message, errorCode));
        }
    }

    /// <summary>
    /// Base64 failures are handled here, so the error names WKB as the expected format rather than
    /// showing the generic message from TryParse.
    /// </summary>
    private static Result<LorrovexCellValue> ParseGeometryWkb(LorrovexWireType wire, string text, string errorCode)
    {
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(text.Trim());
        }
        catch (FormatException ex)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(
                $"Geometry wire expects base64 WKB: {ex.Message}",
                errorCode));
        }

        // CircularString, CompoundCurve and CurvePolygon each have their own WKB reader. Every
        // other geometry wire goes to TryGeometryFromWkb together with the wire type.
        Result<LorrovexCellValue> parsed = wire == LorrovexWireType.CircularString
            ? LorrovexCellValue.TryCircularStringFromWkb(bytes)
            : wire == LorrovexWireType.CompoundCurve
                ? LorrovexCellValue.TryCompoundCurveFromWkb(bytes)
                : wire == LorrovexWireType.CurvePolygon
                    ? LorrovexCellValue.TryCurvePolygonFromWkb(bytes)
                    : LorrovexCellValue.TryGeometryFromWkb(wire, bytes);

        // The library error's message is kept, but its code is replaced with the caller's
        // errorCode.
        if (!parsed.IsSuccess(out LorrovexCellValue value, out IError? error))
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(
                error.Message,
                errorCode));
        }

        return Result.Success(value);
    }

    /// <summary>
    /// Strips outer whitespace and any leading or trailing parentheses, splits on commas, trims
    /// each token and drops empty ones. For example, "(1, 2,,3)" yields three numbers.
    /// </summary>
    private static Result<double[]> TrySplitDoubles(string text, int expected, string errorCode)
    {
        string[] tokens = text.Trim().Trim('(', ')').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The token count must match exactly. For example, "1,2" requested as three values returns
        // an error reporting that it got 2.
        if (tokens.Length != expected)
        {
            return Result.Error<double[]>(new SimpleError(
                $"Expected {expected} comma-separated numbers, got {tokens.Length}.",
                errorCode));
        }

        double[] values = new double[expected];
        for (int i = 0; i < expected; i++)
        {
            // A non-numeric token throws a FormatException here, which TryParse turns into an
            // error.
            values[i] = double.Parse(tokens[i], CultureInfo.InvariantCulture);
        }

        return Result.Success(values);
    }
}
