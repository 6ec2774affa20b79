// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using Robotico.Result;
using Robotico.Result.Errors;

namespace LorrovexWire;

/// <summary>
/// One typed cell: a wire type and its canonical little-endian payload. <c>default</c> is the null
/// cell. Two cells are equal when both are null, or when type and payload bytes are equal.
/// </summary>
public readonly struct LorrovexCellValue : IEquatable<LorrovexCellValue>
{
    private readonly byte[]? _payload;

    private LorrovexCellValue(LorrovexWireType wireType, byte[] payload)
    {
        WireType = wireType;
        _payload = payload;
    }

    public LorrovexWireType WireType { get; }

    public bool IsNull => _payload is null;

    internal ReadOnlySpan<byte> Payload => _payload;

    /// <summary>Builds a cell over payload bytes the caller no longer changes (the row decoder).</summary>
    internal static LorrovexCellValue FromPayload(LorrovexWireType wireType, byte[] payload) => new(wireType, payload);

    public static LorrovexCellValue Boolean(bool value) => new(LorrovexWireType.Boolean, [value ? (byte)1 : (byte)0]);

    public static LorrovexCellValue Byte(byte value) => new(LorrovexWireType.Byte, [value]);

    public static LorrovexCellValue SByte(sbyte value) => new(LorrovexWireType.SByte, [unchecked((byte)value)]);

    public static LorrovexCellValue Int16(short value) => Fixed(LorrovexWireType.Int16, 2, b => BinaryPrimitives.WriteInt16LittleEndian(b, value));

    public static LorrovexCellValue UInt16(ushort value) => Fixed(LorrovexWireType.UInt16, 2, b => BinaryPrimitives.WriteUInt16LittleEndian(b, value));

    public static LorrovexCellValue Char(char value) => Fixed(LorrovexWireType.Char, 2, b => BinaryPrimitives.WriteUInt16LittleEndian(b, value));

    public static LorrovexCellValue Half(System.Half value) => Fixed(LorrovexWireType.Half, 2, b => BinaryPrimitives.WriteHalfLittleEndian(b, value));

    public static LorrovexCellValue Int32(int value) => Fixed(LorrovexWireType.Int32, 4, b => BinaryPrimitives.WriteInt32LittleEndian(b, value));

    public static LorrovexCellValue UInt32(uint value) => Fixed(LorrovexWireType.UInt32, 4, b => BinaryPrimitives.WriteUInt32LittleEndian(b, value));

    public static LorrovexCellValue Single(float value) => Fixed(LorrovexWireType.Single, 4, b => BinaryPrimitives.WriteSingleLittleEndian(b, value));

    public static LorrovexCellValue Int64(long value) => Fixed(LorrovexWireType.Int64, 8, b => BinaryPrimitives.WriteInt64LittleEndian(b, value));

    public static LorrovexCellValue UInt64(ulong value) => Fixed(LorrovexWireType.UInt64, 8, b => BinaryPrimitives.WriteUInt64LittleEndian(b, value));

    public static LorrovexCellValue Double(double value) => Fixed(LorrovexWireType.Double, 8, b => BinaryPrimitives.WriteDoubleLittleEndian(b, value));

    public static LorrovexCellValue Int128(System.Int128 value) => Fixed(LorrovexWireType.Int128, 16, b => BinaryPrimitives.WriteInt128LittleEndian(b, value));

    public static LorrovexCellValue UInt128(System.UInt128 value) => Fixed(LorrovexWireType.UInt128, 16, b => BinaryPrimitives.WriteUInt128LittleEndian(b, value));

    public static LorrovexCellValue BigInteger(System.Numerics.BigInteger value) => new(LorrovexWireType.BigInteger, value.ToByteArray());

    public static LorrovexCellValue Decimal(decimal value)
    {
        var bits = decimal.GetBits(value);
        return Fixed(LorrovexWireType.Decimal, 16, b =>
        {
            for (var i = 0; i < 4; i++)
            {
                BinaryPrimitives.WriteInt32LittleEndian(b[(i * 4)..], bits[i]);
            }
        });
    }

    public static LorrovexCellValue Utf8String(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(LorrovexWireType.Utf8String, Encoding.UTF8.GetBytes(value));
    }

    public static LorrovexCellValue JsonUtf8(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(LorrovexWireType.JsonUtf8, Encoding.UTF8.GetBytes(value));
    }

    public static LorrovexCellValue Binary(byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(LorrovexWireType.Binary, (byte[])value.Clone());
    }

    public static LorrovexCellValue Guid(System.Guid value) => Fixed(LorrovexWireType.Guid, 16, b => value.TryWriteBytes(b));

    public static LorrovexCellValue DateTime(System.DateTime value) => Fixed(LorrovexWireType.DateTime, 8, b => BinaryPrimitives.WriteInt64LittleEndian(b, value.ToBinary()));

    public static LorrovexCellValue DateTimeOffset(System.DateTimeOffset value) => Fixed(LorrovexWireType.DateTimeOffset, 10, b =>
    {
        BinaryPrimitives.WriteInt64LittleEndian(b, value.Ticks);
        BinaryPrimitives.WriteInt16LittleEndian(b[8..], (short)value.Offset.TotalMinutes);
    });

    public static LorrovexCellValue TimeSpan(System.TimeSpan value) => Fixed(LorrovexWireType.TimeSpan, 8, b => BinaryPrimitives.WriteInt64LittleEndian(b, value.Ticks));

    public static LorrovexCellValue TimeOnly(System.TimeOnly value) => Fixed(LorrovexWireType.TimeOnly, 8, b => BinaryPrimitives.WriteInt64LittleEndian(b, value.Ticks));

    public static LorrovexCellValue DateOnly(System.DateOnly value) => Fixed(LorrovexWireType.DateOnly, 4, b => BinaryPrimitives.WriteInt32LittleEndian(b, value.DayNumber));

    public static LorrovexCellValue Complex(System.Numerics.Complex value) => Doubles(LorrovexWireType.Complex, value.Real, value.Imaginary);

    public static LorrovexCellValue Vector2(System.Numerics.Vector2 value) => Floats(LorrovexWireType.Vector2, value.X, value.Y);

    public static LorrovexCellValue Vector3(System.Numerics.Vector3 value) => Floats(LorrovexWireType.Vector3, value.X, value.Y, value.Z);

    public static LorrovexCellValue Vector4(System.Numerics.Vector4 value) => Floats(LorrovexWireType.Vector4, value.X, value.Y, value.Z, value.W);

    public static LorrovexCellValue Quaternion(System.Numerics.Quaternion value) => Floats(LorrovexWireType.Quaternion, value.X, value.Y, value.Z, value.W);

    public static LorrovexCellValue Matrix3x2(System.Numerics.Matrix3x2 m) =>
        Floats(LorrovexWireType.Matrix3x2, m.M11, m.M12, m.M21, m.M22, m.M31, m.M32);

    public static LorrovexCellValue Matrix4x4(System.Numerics.Matrix4x4 m) =>
        Floats(LorrovexWireType.Matrix4x4, m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44);

    public static LorrovexCellValue NdArray(LorrovexNdArray value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var payload = new byte[2 + (value.Rank * 4) + value.Data.Length];
        payload[0] = (byte)value.ElementKind;
        payload[1] = checked((byte)value.Rank);
        for (var i = 0; i < value.Rank; i++)
        {
            BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(2 + (i * 4)), value.Shape[i]);
        }

        value.Data.Span.CopyTo(payload.AsSpan(2 + (value.Rank * 4)));
        return new(LorrovexWireType.NdArray, payload);
    }

    public static LorrovexCellValue Envelope(LorrovexEnvelope value) =>
        Doubles(LorrovexWireType.Envelope, value.MinX, value.MaxX, value.MinY, value.MaxY);

    public static LorrovexCellValue Measurement(double value, double sigma)
    {
        if (double.IsNaN(sigma) || sigma < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sigma), sigma, "Sigma must be a non-negative number.");
        }

        return Doubles(LorrovexWireType.Measurement, value, sigma);
    }

    public static LorrovexCellValue Quantity(double value, string unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
        {
            throw new ArgumentException("A quantity needs a unit.", nameof(unit));
        }

        var unitBytes = Encoding.UTF8.GetBytes(unit);
        var payload = new byte[8 + unitBytes.Length];
        BinaryPrimitives.WriteDoubleLittleEndian(payload, value);
        unitBytes.CopyTo(payload, 8);
        return new(LorrovexWireType.Quantity, payload);
    }

    public static Result<LorrovexCellValue> TryGeometryFromWkb(LorrovexWireType wire, byte[] wkb)
    {
        ArgumentNullException.ThrowIfNull(wkb);
        if (wire is not (LorrovexWireType.Geometry2D or LorrovexWireType.Geometry3D or LorrovexWireType.Geometry4D
            or LorrovexWireType.Geography or LorrovexWireType.Wkb or LorrovexWireType.Shape
            or LorrovexWireType.Geometry or LorrovexWireType.GeometryCollection))
        {
            return Result.Error<LorrovexCellValue>(new SimpleError($"Wire type '{wire}' is not a geometry type.", "MW_WKB"));
        }

        if (LorrovexNtsGeometryWkb.TryReadWkb(wkb).IsError(out var error))
        {
            return Result.Error<LorrovexCellValue>(error);
        }

        return Result.Success(new LorrovexCellValue(wire, (byte[])wkb.Clone()));
    }

    public static Result<LorrovexCellValue> TryCircularStringFromWkb(byte[] wkb) => TryCurve(LorrovexWireType.CircularString, 8, wkb);

    public static Result<LorrovexCellValue> TryCompoundCurveFromWkb(byte[] wkb) => TryCurve(LorrovexWireType.CompoundCurve, 9, wkb);

    public static Result<LorrovexCellValue> TryCurvePolygonFromWkb(byte[] wkb) => TryCurve(LorrovexWireType.CurvePolygon, 10, wkb);

    public string GetUtf8String() => Encoding.UTF8.GetString(Require(LorrovexWireType.Utf8String));

    public string GetJsonUtf8String() => Encoding.UTF8.GetString(Require(LorrovexWireType.JsonUtf8));

    public LorrovexEnvelope GetEnvelope()
    {
        var p = Require(LorrovexWireType.Envelope);
        return new LorrovexEnvelope(ReadDouble(p, 0), ReadDouble(p, 1), ReadDouble(p, 2), ReadDouble(p, 3));
    }

    public System.Numerics.Vector2 GetVector2()
    {
        var p = Require(LorrovexWireType.Vector2);
        return new(ReadSingle(p, 0), ReadSingle(p, 1));
    }

    public System.Numerics.Vector3 GetVector3()
    {
        var p = Require(LorrovexWireType.Vector3);
        return new(ReadSingle(p, 0), ReadSingle(p, 1), ReadSingle(p, 2));
    }

    public System.Numerics.Vector4 GetVector4()
    {
        var p = Require(LorrovexWireType.Vector4);
        return new(ReadSingle(p, 0), ReadSingle(p, 1), ReadSingle(p, 2), ReadSingle(p, 3));
    }

    public LorrovexNdArray GetNdArray()
    {
        var p = Require(LorrovexWireType.NdArray);
        int rank = p[1];
        var shape = ImmutableArray.CreateBuilder<int>(rank);
        for (var i = 0; i < rank; i++)
        {
            shape.Add(BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(2 + (i * 4))));
        }

        return new LorrovexNdArray((LorrovexNdArrayElementKind)p[0], shape.MoveToImmutable(), p.AsMemory(2 + (rank * 4)));
    }

    public ReadOnlyMemory<byte> GetGeometryWkb()
    {
        if (_payload is null || !IsGeometryType(WireType))
        {
            throw new InvalidOperationException($"Cell of wire type '{WireType}' holds no geometry.");
        }

        return _payload.AsMemory();
    }

    public bool Equals(LorrovexCellValue other)
    {
        if (_payload is null || other._payload is null)
        {
            return _payload is null && other._payload is null;
        }

        return WireType == other.WireType && _payload.AsSpan().SequenceEqual(other._payload);
    }

    public override bool Equals(object? obj) => obj is LorrovexCellValue other && Equals(other);

    public override int GetHashCode()
    {
        if (_payload is null)
        {
            return 0;
        }

        var hash = new HashCode();
        hash.Add(WireType);
        hash.AddBytes(_payload);
        return hash.ToHashCode();
    }

    /// <summary>The value as invariant-culture text; <c>"null"</c> for a null cell.</summary>
    public override string ToString()
    {
        if (_payload is null)
        {
            return "null";
        }

        var p = _payload;
        return WireType switch
        {
            LorrovexWireType.Utf8String => GetUtf8String(),
            LorrovexWireType.JsonUtf8 => GetJsonUtf8String(),
            LorrovexWireType.Binary => Convert.ToBase64String(p),
            LorrovexWireType.Envelope => Join(Enumerable.Range(0, 4).Select(i => (object)ReadDouble(p, i))),
            LorrovexWireType.NdArray => Join(GetNdArrayFloats(p).Select(f => (object)f)),
            LorrovexWireType.Measurement => Join([ReadDouble(p, 0), ReadDouble(p, 1)]),
            LorrovexWireType.Quantity => Join([ReadDouble(p, 0), Encoding.UTF8.GetString(p, 8, p.Length - 8)]),
            _ when IsGeometryType(WireType) => Convert.ToBase64String(p),
            _ => Convert.ToString(ToClrValue(), CultureInfo.InvariantCulture) ?? string.Empty
        };
    }

    /// <summary>The decoded .NET value of an ordered or scalar cell.</summary>
    internal object ToClrValue()
    {
        var p = _payload ?? throw new InvalidOperationException("The cell is null.");
        return WireType switch
        {
            LorrovexWireType.Boolean => p[0] != 0,
            LorrovexWireType.Byte => p[0],
            LorrovexWireType.SByte => unchecked((sbyte)p[0]),
            LorrovexWireType.Int16 => BinaryPrimitives.ReadInt16LittleEndian(p),
            LorrovexWireType.UInt16 => BinaryPrimitives.ReadUInt16LittleEndian(p),
            LorrovexWireType.Char => (char)BinaryPrimitives.ReadUInt16LittleEndian(p),
            LorrovexWireType.Half => BinaryPrimitives.ReadHalfLittleEndian(p),
            LorrovexWireType.Int32 => BinaryPrimitives.ReadInt32LittleEndian(p),
            LorrovexWireType.UInt32 => BinaryPrimitives.ReadUInt32LittleEndian(p),
            LorrovexWireType.Single => BinaryPrimitives.ReadSingleLittleEndian(p),
            LorrovexWireType.Int64 => BinaryPrimitives.ReadInt64LittleEndian(p),
            LorrovexWireType.UInt64 => BinaryPrimitives.ReadUInt64LittleEndian(p),
            LorrovexWireType.Double => BinaryPrimitives.ReadDoubleLittleEndian(p),
            LorrovexWireType.Int128 => BinaryPrimitives.ReadInt128LittleEndian(p),
            LorrovexWireType.UInt128 => BinaryPrimitives.ReadUInt128LittleEndian(p),
            LorrovexWireType.BigInteger => new System.Numerics.BigInteger(p),
            LorrovexWireType.Decimal => new decimal([
                BinaryPrimitives.ReadInt32LittleEndian(p), BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(4)),
                BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8)), BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(12))]),
            LorrovexWireType.Utf8String or LorrovexWireType.JsonUtf8 => Encoding.UTF8.GetString(p),
            LorrovexWireType.Guid => new System.Guid(p),
            LorrovexWireType.DateTime => System.DateTime.FromBinary(BinaryPrimitives.ReadInt64LittleEndian(p)),
            LorrovexWireType.DateTimeOffset => new System.DateTimeOffset(BinaryPrimitives.ReadInt64LittleEndian(p),
                System.TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(8)))),
            LorrovexWireType.TimeSpan => new System.TimeSpan(BinaryPrimitives.ReadInt64LittleEndian(p)),
            LorrovexWireType.TimeOnly => new System.TimeOnly(BinaryPrimitives.ReadInt64LittleEndian(p)),
            LorrovexWireType.DateOnly => System.DateOnly.FromDayNumber(BinaryPrimitives.ReadInt32LittleEndian(p)),
            LorrovexWireType.Complex => new System.Numerics.Complex(ReadDouble(p, 0), ReadDouble(p, 1)),
            LorrovexWireType.Vector2 => GetVector2(),
            LorrovexWireType.Vector3 => GetVector3(),
            LorrovexWireType.Vector4 => GetVector4(),
            LorrovexWireType.Quaternion => new System.Numerics.Quaternion(ReadSingle(p, 0), ReadSingle(p, 1), ReadSingle(p, 2), ReadSingle(p, 3)),
            LorrovexWireType.Matrix3x2 => new System.Numerics.Matrix3x2(ReadSingle(p, 0), ReadSingle(p, 1), ReadSingle(p, 2),
                ReadSingle(p, 3), ReadSingle(p, 4), ReadSingle(p, 5)),
            LorrovexWireType.Matrix4x4 => new System.Numerics.Matrix4x4(ReadSingle(p, 0), ReadSingle(p, 1), ReadSingle(p, 2), ReadSingle(p, 3),
                ReadSingle(p, 4), ReadSingle(p, 5), ReadSingle(p, 6), ReadSingle(p, 7), ReadSingle(p, 8), ReadSingle(p, 9),
                ReadSingle(p, 10), ReadSingle(p, 11), ReadSingle(p, 12), ReadSingle(p, 13), ReadSingle(p, 14), ReadSingle(p, 15)),
            _ => throw new InvalidOperationException($"Wire type '{WireType}' has no scalar value.")
        };
    }

    /// <summary>Payload size of a fixed-size wire type, or -1 for a variable-size one.</summary>
    internal static int FixedPayloadSize(LorrovexWireType wire) => wire switch
    {
        LorrovexWireType.Boolean or LorrovexWireType.Byte or LorrovexWireType.SByte => 1,
        LorrovexWireType.Int16 or LorrovexWireType.UInt16 or LorrovexWireType.Char or LorrovexWireType.Half => 2,
        LorrovexWireType.Int32 or LorrovexWireType.UInt32 or LorrovexWireType.Single or LorrovexWireType.DateOnly => 4,
        LorrovexWireType.Int64 or LorrovexWireType.UInt64 or LorrovexWireType.Double or LorrovexWireType.DateTime
            or LorrovexWireType.TimeSpan or LorrovexWireType.TimeOnly or LorrovexWireType.Vector2 => 8,
        LorrovexWireType.DateTimeOffset => 10,
        LorrovexWireType.Vector3 => 12,
        LorrovexWireType.Int128 or LorrovexWireType.UInt128 or LorrovexWireType.Decimal or LorrovexWireType.Guid
            or LorrovexWireType.Complex or LorrovexWireType.Vector4 or LorrovexWireType.Quaternion
            or LorrovexWireType.Measurement => 16,
        LorrovexWireType.Matrix3x2 => 24,
        LorrovexWireType.Envelope => 32,
        LorrovexWireType.Matrix4x4 => 64,
        _ => -1
    };

    /// <summary>Checks a payload read from a row body against its wire type; null when it is valid.</summary>
    internal static string? ValidatePayload(LorrovexWireType wire, ReadOnlySpan<byte> payload)
    {
        if (!LorrovexWireTypeCatalog.IsSupported(wire))
        {
            return $"Wire type '{wire}' has no value encoding.";
        }

        var size = FixedPayloadSize(wire);
        if (size >= 0)
        {
            return payload.Length == size ? null : $"Payload of {payload.Length} bytes does not fit wire type '{wire}' ({size} bytes).";
        }

        switch (wire)
        {
            case LorrovexWireType.BigInteger when payload.Length == 0:
                return "BigInteger payload is empty.";
            case LorrovexWireType.Quantity when payload.Length < 8:
                return "Quantity payload is shorter than 8 bytes.";
            case LorrovexWireType.NdArray:
                return ValidateNdArray(payload);
            default:
                return null;
        }
    }

    internal static bool IsGeometryType(LorrovexWireType wire) => wire is LorrovexWireType.Geometry2D or LorrovexWireType.Geometry3D
        or LorrovexWireType.Geometry4D or LorrovexWireType.Geography or LorrovexWireType.Wkb or LorrovexWireType.Shape
        or LorrovexWireType.Geometry or LorrovexWireType.GeometryCollection or LorrovexWireType.CircularString
        or LorrovexWireType.CompoundCurve or LorrovexWireType.CurvePolygon;

    private static string? ValidateNdArray(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 2 || payload[0] != (byte)LorrovexNdArrayElementKind.Single || payload[1] == 0)
        {
            return "Malformed NdArray payload header.";
        }

        int rank = payload[1];
        if (payload.Length < 2 + (rank * 4))
        {
            return "NdArray payload is truncated.";
        }

        long count = 1;
        for (var i = 0; i < rank; i++)
        {
            var dimension = BinaryPrimitives.ReadInt32LittleEndian(payload[(2 + (i * 4))..]);
            if (dimension < 0)
            {
                return "NdArray dimension is negative.";
            }

            count *= dimension;
            if (count > int.MaxValue)
            {
                return "NdArray is too large.";
            }
        }

        return payload.Length - 2 - (rank * 4) == count * 4 ? null : "NdArray data does not match its shape.";
    }

    private static IEnumerable<float> GetNdArrayFloats(byte[] p)
    {
        var start = 2 + (p[1] * 4);
        for (var offset = start; offset + 4 <= p.Length; offset += 4)
        {
            yield return BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(offset));
        }
    }

    private static Result<LorrovexCellValue> TryCurve(LorrovexWireType wire, uint expectedType, byte[] wkb)
    {
        ArgumentNullException.ThrowIfNull(wkb);
        if (!LorrovexCellValueGeometry.TryReadCurveWkb(wkb, 8, out var topType, out _, out var message))
        {
            return Result.Error<LorrovexCellValue>(new SimpleError(message, "MW_WKB"));
        }

        if (topType != expectedType)
        {
            return Result.Error<LorrovexCellValue>(new SimpleError($"WKB type {topType} is not a {wire}.", "MW_WKB"));
        }

        return Result.Success(new LorrovexCellValue(wire, (byte[])wkb.Clone()));
    }

    private byte[] Require(LorrovexWireType wire)
    {
        if (_payload is null || WireType != wire)
        {
            throw new InvalidOperationException($"Cell of wire type '{(IsNull ? "null" : WireType.ToString())}' is not a {wire}.");
        }

        return _payload;
    }

    private static LorrovexCellValue Fixed(LorrovexWireType wire, int size, SpanWriter write)
    {
        var payload = new byte[size];
        write(payload);
        return new(wire, payload);
    }

    private static LorrovexCellValue Floats(LorrovexWireType wire, params float[] values)
    {
        var payload = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(i * 4), values[i]);
        }

        return new(wire, payload);
    }

    private static LorrovexCellValue Doubles(LorrovexWireType wire, params double[] values)
    {
        var payload = new byte[values.Length * 8];
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteDoubleLittleEndian(payload.AsSpan(i * 8), values[i]);
        }

        return new(wire, payload);
    }

    private static float ReadSingle(byte[] p, int index) => BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(index * 4));

    private static double ReadDouble(byte[] p, int index) => BinaryPrimitives.ReadDoubleLittleEndian(p.AsSpan(index * 8));

    private static string Join(IEnumerable<object> values) =>
        string.Join(' ', values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));

    private delegate void SpanWriter(Span<byte> buffer);
}
