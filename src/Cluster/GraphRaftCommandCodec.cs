/*
 * Packs a list of WAL mutation frames into one Raft command and unpacks it again. Decoding checks
 * every count and length against the bytes present, and it rejects a truncated list or any bytes
 * after the last frame.
 */
using System.Collections.Immutable;
using PelraNor.Format;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// A list of WAL frames as one Raft command (also inside both transaction sidecars): u32 n, then
/// per frame u16 kind, u32 length, payload.
/// </summary>
internal static class GraphRaftCommandCodec
{
    internal static Result<byte[]> TryEncodeFrames(IReadOnlyList<GraphPreparedTxnMutationFrame> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        var writer = new GraphBinaryWriter();
        writer.WriteUInt32((uint)frames.Count);
        foreach (var (kind, payload) in frames)
        {
            writer.WriteUInt16((ushort)kind);
            // A null payload is written as an empty blob, so it decodes as an empty array rather
            // than null.
            writer.WriteBlob(payload ?? []);
        }

        return Result.Success(writer.ToArray());
    }

    internal static Result<ImmutableArray<GraphPreparedTxnMutationFrame>> TryDecodeFrames(ReadOnlySpan<byte> command)
    {
        var reader = new GraphBinaryReader(command);
        // Each frame takes at least 6 bytes (u16 kind and u32 length), so a count of 3 needs 18
        // bytes left before the builder is sized.
        if (!reader.TryReadCount(6, out var count))
        {
            return Fail("Frame list count is truncated or too large.");
        }

        var frames = ImmutableArray.CreateBuilder<GraphPreparedTxnMutationFrame>(count);
        for (var i = 0; i < count; i++)
        {
            if (!reader.TryReadUInt16(out var kind) || !reader.TryReadBlob(out var payload))
            {
                return Fail("Frame list entry is truncated.");
            }

            frames.Add(((GraphWalPayloadKind)kind, payload));
        }

        // Bytes left after the last frame reject the whole command.
        return reader.IsAtEnd ? Result.Success(frames.MoveToImmutable()) : Fail("Frame list has trailing bytes.");
    }

    private static Result<ImmutableArray<GraphPreparedTxnMutationFrame>> Fail(string message) =>
        Result.Error<ImmutableArray<GraphPreparedTxnMutationFrame>>(GraphErrors.WalPayload(message));
}
