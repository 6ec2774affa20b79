using System;
using System.Buffers.Binary;
using LorrovexWire.Hashing;
using Robotico.Result;

namespace PelraNor.Wal;

/// <summary>
///     On-disk WAL framer. Decoded payloads are materialised as owning
///     <c>byte[]</c> / <see cref="ReadOnlyMemory{T}" /> so they can cross an
///     <c>await</c> boundary — never <c>Span&lt;byte&gt;</c> out of a <c>ref struct</c>.
///     Only GraphWAL frames belong to this stream; WireWAL
///     <c>record_type</c> values are deliberately absent. GraphWALs use a distinct
///     file magic and <c>format_revision</c> (<c>= 1u</c>).
/// </summary>
internal static class GraphWalFrameMarshaller
{
    /// <summary>Validates the 16-byte file header.</summary>
    public static Result TryValidateFileHeader(ReadOnlySpan<byte> source)
    {
        if (source.Length < 16)
            return Result.Error(GraphErrors.WalHeader("WAL file too small for header."));
        // Bytes 0–7 hold the magic and bytes 8–11 hold the revision. Bytes 12–15 are padding and
        // are not checked here.
        if (!source.Slice(0, 8).SequenceEqual("MISHGWAL"u8))
            return Result.Error(GraphErrors.WalMagic("Invalid graph WAL magic (expected MISHGWAL)."));
        var version = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(8, 4));
        if (version != 1u)
            return Result.Error(GraphErrors.WalVersion($"Unsupported WAL format_revision {version}."));
        return Result.Success();
    }

    /// <summary>
    ///     Writes a 16-byte WAL file header: <c>MISHGWAL</c> + u32 rev + 4 pad zero bytes.
    /// </summary>
    public static void WriteFileHeader(Span<byte> destination)
    {
        if (destination.Length < 16)
            throw new ArgumentException(
                "Destination too small for WAL header.",
                nameof(destination));
        // Clearing the whole 16 bytes first guarantees the padding bytes 12–15 are zero.
        destination.Slice(0, 16).Clear();
        "MISHGWAL"u8.CopyTo(destination);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8, 4), 1u);
    }

    /// <summary>
    ///     Writes a single framed record into <paramref name="destination" />. The
    ///     caller must provide a buffer of at least 24 bytes plus the payload length.
    /// </summary>
    public static int WriteFrame(
        Span<byte> destination,
        ulong sequence,
        GraphWalPayloadKind kind,
        ReadOnlySpan<byte> payload)
    {
        var total = 24 + payload.Length;
        if (destination.Length < total)
            throw new ArgumentException(
                "Destination span too small for frame + payload.",
                nameof(destination));
        // Frame prefix layout, all little-endian: marker u32 at 0, sequence u64 at 4, kind u16 at
        // 12, reserved u16 zero at 14, payload CRC u32 at 16, payload length u32 at 20, payload
        // from 24.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, 843335245u);
        BinaryPrimitives.WriteUInt64LittleEndian(destination.Slice(4, 8), sequence);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(12, 2), (ushort)kind);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(14, 2), 0);
        // The CRC covers only the payload. The prefix fields, including the sequence and kind, are
        // not checksummed.
        var crc = LorrovexIeeeCrc32.Compute(payload);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(16, 4), crc);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(20, 4), (uint)payload.Length);
        payload.CopyTo(destination.Slice(24));
        // The return value is the number of bytes written, which callers use to advance within a
        // shared buffer.
        return total;
    }

    /// <summary>
    ///     Validates and decodes a single frame starting at the very beginning of
    ///     <paramref name="source" />. Returns <paramref name="consumed" /> as the
    ///     total frame size (header + payload + CRC verified).
    /// </summary>
    public static Result<GraphWalDecodedFrame> TryReadFrame(
        ReadOnlySpan<byte> source,
        out int consumed)
    {
        // consumed stays 0 on every error path, so a caller can never move past a frame that was
        // rejected.
        consumed = 0;
        if (source.Length < 24)
            return Result.Error<GraphWalDecodedFrame>(GraphErrors.WalTrunc("WAL frame truncated."));
        var marker = BinaryPrimitives.ReadUInt32LittleEndian(source);
        if (marker != 843335245u)
            return Result.Error<GraphWalDecodedFrame>(GraphErrors.WalFrame("Invalid WAL frame marker."));
        var sequence = BinaryPrimitives.ReadUInt64LittleEndian(source.Slice(4, 8));
        var kindRaw = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(12, 2));
        var crcExpected = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(16, 4));
        var payloadLength = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(20, 4));
        // This check keeps 24 + payloadLength from overflowing int when the length is cast below.
        if (payloadLength > int.MaxValue - 24)
            return Result.Error<GraphWalDecodedFrame>(GraphErrors.WalSize("WAL payload too large."));
        var total = 24 + (int)payloadLength;
        if (source.Length < total)
            return Result.Error<GraphWalDecodedFrame>(GraphErrors.WalTrunc("WAL frame truncated."));
        var payloadSpan = source.Slice(24, (int)payloadLength);
        var crcActual = LorrovexIeeeCrc32.Compute(payloadSpan);
        if (crcActual != crcExpected)
            return Result.Error<GraphWalDecodedFrame>(GraphErrors.WalCrc("WAL payload CRC mismatch."));
        consumed = total;
        return Result.Success<GraphWalDecodedFrame>(
            new GraphWalDecodedFrame(sequence, (GraphWalPayloadKind)kindRaw, payloadSpan.ToArray()));
    }
}
