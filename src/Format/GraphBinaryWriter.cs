using System.Buffers.Binary;
using System.Text;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Format;

/// <summary>Little-endian writer shared by the codecs and sidecars; strings and blobs carry a u32 length.</summary>
internal sealed class GraphBinaryWriter
{
    private readonly MemoryStream _stream = new();

    internal void WriteByte(byte value) => _stream.WriteByte(value);

    internal void WriteUInt16(ushort value)
    {
        Span<byte> buffer = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(buffer, value);
        _stream.Write(buffer);
    }

    internal void WriteUInt32(uint value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
        _stream.Write(buffer);
    }

    internal void WriteUInt64(ulong value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(buffer, value);
        _stream.Write(buffer);
    }

    internal void WriteInt32(int value) => WriteUInt32(unchecked((uint)value));

    internal void WriteSingle(float value) => WriteUInt32(BitConverter.SingleToUInt32Bits(value));

    internal void WriteDouble(double value) => WriteUInt64(BitConverter.DoubleToUInt64Bits(value));

    internal void WriteString(string value) => WriteBlob(Encoding.UTF8.GetBytes(value ?? string.Empty));

    internal void WriteBlob(ReadOnlySpan<byte> value)
    {
        WriteUInt32((uint)value.Length);
        _stream.Write(value);
    }

    internal void WriteRaw(ReadOnlySpan<byte> value) => _stream.Write(value);

    /// <summary>A sidecar file header: 4-byte magic, u16 version, u16 0, u32 item count.</summary>
    internal void WriteFileHeader(ReadOnlySpan<byte> magic, ushort version, int count)
    {
        WriteRaw(magic);
        WriteUInt16(version);
        WriteUInt16(0);
        WriteUInt32((uint)count);
    }

    internal byte[] ToArray() => _stream.ToArray();

    /// <summary>Writes what this writer holds to <paramref name="path"/> atomically; an I/O failure becomes the error that <paramref name="toError"/> makes of its message.</summary>
    internal Result TryWriteFileAtomic(IFileAccessPort files, string path, Func<string, IError> toError)
    {
        try
        {
            files.WriteAllBytesAtomic(path, ToArray());
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(toError(ex.Message));
        }
    }
}
