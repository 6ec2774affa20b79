/*
 * Reads little-endian integers, floats, length-prefixed UTF-8 strings and blobs from a span by
 * advancing one cursor. Each primitive read checks Remaining first and leaves the cursor unmoved
 * when it fails. TryReadCount and TryReadFileHeader also bound a count by the bytes left, so
 * callers can size builders before reading the items.
 */
using System.Buffers.Binary;
using System.Text;

namespace PelraNor.Format;

/// <summary>
/// Little-endian reader shared by the codecs and sidecars. A <c>TryRead*</c> returns false without
/// moving when too few bytes remain; callers turn that into their own error.
/// </summary>
internal ref struct GraphBinaryReader
{
    private readonly ReadOnlySpan<byte> _source;
    private int _position;

    internal GraphBinaryReader(ReadOnlySpan<byte> source)
    {
        _source = source;
        _position = 0;
    }

    internal readonly int Remaining => _source.Length - _position;

    internal readonly bool IsAtEnd => _position == _source.Length;

    internal bool TryReadByte(out byte value)
    {
        value = 0;
        if (Remaining < 1)
        {
            return false;
        }

        value = _source[_position++];
        return true;
    }

    internal bool TryReadUInt16(out ushort value)
    {
        value = 0;
        if (Remaining < 2)
        {
            return false;
        }

        value = BinaryPrimitives.ReadUInt16LittleEndian(_source[_position..]);
        _position += 2;
        return true;
    }

    internal bool TryReadUInt32(out uint value)
    {
        value = 0;
        if (Remaining < 4)
        {
            return false;
        }

        value = BinaryPrimitives.ReadUInt32LittleEndian(_source[_position..]);
        _position += 4;
        return true;
    }

    internal bool TryReadUInt64(out ulong value)
    {
        value = 0;
        if (Remaining < 8)
        {
            return false;
        }

        value = BinaryPrimitives.ReadUInt64LittleEndian(_source[_position..]);
        _position += 8;
        return true;
    }

    internal bool TryReadInt32(out int value)
    {
        var ok = TryReadUInt32(out var raw);
        // The raw bits are reinterpreted, so 0xFFFFFFFF reads as -1.
        value = unchecked((int)raw);
        return ok;
    }

    internal bool TryReadSingle(out float value)
    {
        var ok = TryReadUInt32(out var raw);
        // On a short read raw stays 0, so value comes back as 0.0 along with the false result.
        value = BitConverter.UInt32BitsToSingle(raw);
        return ok;
    }

    internal bool TryReadDouble(out double value)
    {
        var ok = TryReadUInt64(out var raw);
        value = BitConverter.UInt64BitsToDouble(raw);
        return ok;
    }

    internal bool TryReadString(out string value)
    {
        value = string.Empty;
        if (!TryReadLengthPrefixed(out var bytes))
        {
            return false;
        }

        value = Encoding.UTF8.GetString(bytes);
        return true;
    }

    internal bool TryReadBlob(out byte[] value)
    {
        value = [];
        if (!TryReadLengthPrefixed(out var bytes))
        {
            return false;
        }

        // ToArray copies the bytes, so the blob stays valid after the source span is gone; strings
        // are likewise copied when they are decoded.
        value = bytes.ToArray();
        return true;
    }

    /// <summary>Reads a u32 count; false when the count times the smallest item size exceeds the bytes left.</summary>
    internal bool TryReadCount(int minBytesPerItem, out int count)
    {
        count = 0;
        if (Remaining < 4)
        {
            return false;
        }

        var raw = BinaryPrimitives.ReadUInt32LittleEndian(_source[_position..]);
        // Capping raw at int.MaxValue keeps the ulong product from overflowing, and a negative
        // item size counts as 0; raw 3 with 6 bytes per item needs 18 bytes after the count.
        if (raw > int.MaxValue || raw * (ulong)Math.Max(0, minBytesPerItem) > (ulong)(Remaining - 4))
        {
            return false;
        }

        // The cursor moves only after both checks pass.
        _position += 4;
        count = (int)raw;
        return true;
    }

    /// <summary>
    /// Reads the header <see cref="GraphBinaryWriter.WriteFileHeader"/> writes; false when the magic
    /// or version differ or the count does not fit the bytes left.
    /// </summary>
    internal bool TryReadFileHeader(ReadOnlySpan<byte> magic, ushort version, int minBytesPerItem, out int count)
    {
        count = 0;
        if (Remaining < magic.Length || !_source.Slice(_position, magic.Length).SequenceEqual(magic))
        {
            return false;
        }

        _position += magic.Length;
        // After the magic come a u16 version that must match, a u16 that is read and ignored, and
        // then the count. Once the magic matches, the cursor stays past it even if a later check
        // fails.
        return TryReadUInt16(out var actual) && actual == version && TryReadUInt16(out _) && TryReadCount(minBytesPerItem, out count);
    }

    private bool TryReadLengthPrefixed(out ReadOnlySpan<byte> bytes)
    {
        bytes = default;
        if (Remaining < 4)
        {
            return false;
        }

        var length = BinaryPrimitives.ReadUInt32LittleEndian(_source[_position..]);
        // Remaining is at least 4 here, so the unsigned subtraction cannot wrap.
        if (length > (uint)(Remaining - 4))
        {
            return false;
        }

        // The slice is a view into the source, which the callers copy or decode.
        bytes = _source.Slice(_position + 4, (int)length);
        _position += 4 + (int)length;
        return true;
    }
}
