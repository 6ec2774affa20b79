/*
 * Converts a backup manifest to and from its binary form, all little-endian: magic, version, a
 * reserved 16-bit field, three 64-bit counters, then length-prefixed UTF-8 paths. Write picks
 * version 2 whenever a sidecar path exists or the manifest already claims version 2 or later, and
 * otherwise writes version 1 without the third string. TryRead walks a running offset through the
 * same fields, reading the sidecar string only for version 2. It rejects truncation, wrong magic,
 * unknown versions, blank required paths and trailing bytes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Backup;

internal static class GraphBackupManifestCodec
{
    internal static byte[] Write(GraphBackupManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Example: a version-1 manifest with a sidecar path is upgraded to version 2. A version-2
        // manifest without one still gets version 2 and a zero-length third string, which TryRead
        // returns as null.
        bool hasPreparedTxn = manifest.FormatVersion >= GraphBackupFormatConstants.FormatVersion
                              || !string.IsNullOrWhiteSpace(manifest.PreparedTxnRelativePath);
        ushort writeVersion = hasPreparedTxn
            ? GraphBackupFormatConstants.FormatVersion
            : GraphBackupFormatConstants.FormatVersionV1;

        using MemoryStream stream = new();
        // One eight-byte scratch buffer serves every integer write, and each helper writes only
        // its own width from the front of it.
        Span<byte> scratch = stackalloc byte[GraphBackupFormatConstants.Int64ByteLength];

        stream.Write(GraphBackupFormatConstants.Magic);
        WriteUInt16(stream, scratch, writeVersion);
        // Reserved field, written as zero; TryRead skips it without checking its value.
        WriteUInt16(stream, scratch, 0);
        WriteUInt64(stream, scratch, manifest.LastCommittedTxnId);
        WriteUInt64(stream, scratch, manifest.WalNextSequence);
        WriteInt64(stream, scratch, manifest.CreatedUnixMilliseconds);
        WriteLengthPrefixedUtf8(stream, scratch, manifest.PrimaryRelativePath);
        WriteLengthPrefixedUtf8(stream, scratch, manifest.WalRelativePath);
        if (hasPreparedTxn)
            WriteLengthPrefixedUtf8(stream, scratch, manifest.PreparedTxnRelativePath);

        return stream.ToArray();
    }

    internal static Result<GraphBackupManifest> TryRead(ReadOnlySpan<byte> bytes)
    {
        // Anything shorter than the 36-byte minimum is rejected up front, so the fixed-offset
        // header reads below cannot run past the end.
        if (bytes.Length < GraphBackupFormatConstants.MinimumManifestByteLength)
            return Result.Error<GraphBackupManifest>(GraphErrors.Restore("Backup manifest is truncated."));

        if (!bytes[..GraphBackupFormatConstants.MagicByteLength].SequenceEqual(GraphBackupFormatConstants.Magic))
            return Result.Error<GraphBackupManifest>(GraphErrors.Restore("Backup manifest magic mismatch."));

        int o = GraphBackupFormatConstants.MagicByteLength;
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(o, GraphBackupFormatConstants.UInt16ByteLength));
        o += GraphBackupFormatConstants.UInt16ByteLength;
        // Versions other than 1 and 2 fail here, before any counter is read.
        if (version is not GraphBackupFormatConstants.FormatVersionV1 and not GraphBackupFormatConstants.FormatVersion)
        {
            return Result.Error<GraphBackupManifest>(
                GraphErrors.Restore($"Unsupported backup manifest version {version}."));
        }

        o += GraphBackupFormatConstants.UInt16ByteLength;
        ulong lastCommittedTxnId = BinaryPrimitives.ReadUInt64LittleEndian(
            bytes.Slice(o, GraphBackupFormatConstants.UInt64ByteLength));
        o += GraphBackupFormatConstants.UInt64ByteLength;
        ulong walNextSequence = BinaryPrimitives.ReadUInt64LittleEndian(
            bytes.Slice(o, GraphBackupFormatConstants.UInt64ByteLength));
        o += GraphBackupFormatConstants.UInt64ByteLength;
        long createdUnixMilliseconds = BinaryPrimitives.ReadInt64LittleEndian(
            bytes.Slice(o, GraphBackupFormatConstants.Int64ByteLength));
        o += GraphBackupFormatConstants.Int64ByteLength;

        Result<string> primaryResult = TryReadRequiredString(bytes, ref o);
        if (!primaryResult.IsSuccess(out string? primary, out IError? err))
            return Result.Error<GraphBackupManifest>(err);

        Result<string> walResult = TryReadRequiredString(bytes, ref o);
        if (!walResult.IsSuccess(out string? wal, out err))
            return Result.Error<GraphBackupManifest>(err);

        string? preparedTxnRelativePath = null;
        // Version 1 has no third string, so the sidecar path stays null; in version 2 a zero
        // length also yields null.
        if (version >= GraphBackupFormatConstants.FormatVersion)
        {
            Result<string?> preparedTxnResult = TryReadOptionalString(bytes, ref o);
            if (!preparedTxnResult.IsSuccess(out preparedTxnRelativePath, out err))
                return Result.Error<GraphBackupManifest>(err);
        }

        // The offset must land exactly on the end, so extra bytes after the last string fail the
        // read.
        if (o != bytes.Length)
            return Result.Error<GraphBackupManifest>(GraphErrors.Restore("Backup manifest has trailing bytes."));

        return Result.Success(new GraphBackupManifest(
            version,
            lastCommittedTxnId,
            walNextSequence,
            createdUnixMilliseconds,
            primary!,
            wal!,
            preparedTxnRelativePath));
    }

    private static void WriteUInt16(Stream stream, Span<byte> scratch, ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(scratch, value);
        stream.Write(scratch[..GraphBackupFormatConstants.UInt16ByteLength]);
    }

    private static void WriteUInt64(Stream stream, Span<byte> scratch, ulong value)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(scratch, value);
        stream.Write(scratch[..GraphBackupFormatConstants.UInt64ByteLength]);
    }

    private static void WriteInt64(Stream stream, Span<byte> scratch, long value)
    {
        BinaryPrimitives.WriteInt64LittleEndian(scratch, value);
        stream.Write(scratch[..GraphBackupFormatConstants.Int64ByteLength]);
    }

    /// <summary>
    /// Null or empty writes just a zero length. Otherwise the checked cast throws OverflowException
    /// for strings over 65535 UTF-8 bytes rather than writing a wrapped length.
    /// </summary>
    private static void WriteLengthPrefixedUtf8(Stream stream, Span<byte> scratch, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            WriteUInt16(stream, scratch, 0);
            return;
        }

        byte[] utf8 = GraphBackupFormatConstants.Utf8.GetBytes(value);
        WriteUInt16(stream, scratch, checked((ushort)utf8.Length));
        stream.Write(utf8);
    }

    /// <summary>
    /// A zero length comes back from the optional reader as null, which this turns into the
    /// missing-path error.
    /// </summary>
    private static Result<string> TryReadRequiredString(ReadOnlySpan<byte> bytes, ref int o)
    {
        Result<string?> optional = TryReadOptionalString(bytes, ref o);
        if (!optional.IsSuccess(out string? value, out IError? err))
            return Result.Error<string>(err!);
        if (string.IsNullOrWhiteSpace(value))
            return Result.Error<string>(GraphErrors.Restore("Backup manifest path is missing or truncated."));

        return Result.Success<string>(value!);
    }

    /// <summary>
    /// Advances o past the length prefix and the string. Example: prefix 05 00 followed by five
    /// bytes decodes those five bytes and moves o forward by 7, while prefix 00 00 moves o by 2 and
    /// yields null.
    /// </summary>
    private static Result<string?> TryReadOptionalString(ReadOnlySpan<byte> bytes, ref int o)
    {
        if (o + GraphBackupFormatConstants.UInt16ByteLength > bytes.Length)
            return Result.Error<string?>(GraphErrors.Restore("Backup manifest is truncated."));

        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(
            bytes.Slice(o, GraphBackupFormatConstants.UInt16ByteLength));
        o += GraphBackupFormatConstants.UInt16ByteLength;
        if (length == 0)
            return Result.Success<string?>(null);

        if (o + length > bytes.Length)
            return Result.Error<string?>(GraphErrors.Restore("Backup manifest path is missing or truncated."));

        string value = GraphBackupFormatConstants.Utf8.GetString(bytes.Slice(o, length));
        o += length;
        // A non-zero length that decodes to whitespace is an error, not null.
        if (string.IsNullOrWhiteSpace(value))
            return Result.Error<string?>(GraphErrors.Restore("Backup manifest path is blank."));

        return Result.Success<string?>(value);
    }
}
