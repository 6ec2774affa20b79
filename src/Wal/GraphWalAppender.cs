using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using PelraNor.Model;
using LorrovexWire.IO;
using Robotico.Result;

namespace PelraNor.Wal;

/// <summary>
///     Append-only graph WAL. <c>format_revision = 1u</c> on-disk layout (16-byte
///     header + 24-byte frame prefix + IEEE CRC-32 over the payload). Each frame is
///     fully owning (<c>byte[]</c>), so no <c>ref struct</c> leak crosses an
///     <c>async</c> boundary. Only GraphWAL frames belong here;
///     WireWAL <c>record_type</c> values do NOT apply.
/// </summary>
public sealed class GraphWalAppender
{
    private readonly IFileAccessPort _files;
    private readonly System.Threading.Lock _gate = new();
    private readonly string _path;
    private ulong _nextSequence;

    /// <summary>
    /// Private so that every instance comes from TryOpen, which either writes a fresh header or
    /// walks the existing frame chain; nextSequence is 1 for an empty log, otherwise one past the
    /// last valid frame.
    /// </summary>
    private GraphWalAppender(IFileAccessPort files, string path, ulong nextSequence)
    {
        _files = files;
        _path = path;
        _nextSequence = nextSequence;
    }

    /// <summary>Sequence to assign to the next appended frame (≥ 1).</summary>
    public ulong NextSequence
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _nextSequence;
        }
    }

    /// <summary>Opens or creates a WAL file and validates header + frame chain (no replay into graph).</summary>
    public static Result<GraphWalAppender> TryOpen(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(path);
        if (string.IsNullOrWhiteSpace(path))
            return Result.Error<GraphWalAppender>(GraphErrors.Path("WAL path is required."));

        try
        {
            // A missing file and a zero-length file are handled the same way: a header-only log is
            // written and numbering starts at 1. A file of 1 to 15 bytes is not treated this way
            // and fails header validation below.
            if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0L)
            {
                // Header is exactly 16 bytes.
                // Re-create a fresh WAL atomically.
                var fresh = new byte[16];
                GraphWalFrameMarshaller.WriteFileHeader(fresh);
                files.WriteAllBytesAtomic(path, fresh);
                return Result.Success<GraphWalAppender>(new GraphWalAppender(files, path, 1UL));
            }

            // Existing file: validate header and walk frames to determine the
            // next sequence, rejecting truncated or garbled trailers.
            var raw = files.ReadAllBytes(path);
            var hdrValid = GraphWalFrameMarshaller.TryValidateFileHeader(raw);
            if (hdrValid.IsError(out var hdrErr)) return Result.Error<GraphWalAppender>(hdrErr);

            // Frames start right after the 16-byte header. A header-only file skips the loop and
            // yields next sequence 1.
            int offset = 16;
            ulong expected = 1UL;
            while (offset < raw.Length)
            {
                var slice = raw.AsSpan(offset);
                var res = GraphWalFrameMarshaller.TryReadFrame(slice, out var consumed);
                // Any bad trailing bytes (short frame, wrong marker, CRC mismatch) make the whole
                // open fail. Nothing is cut off or skipped, so a torn last write blocks opening
                // until the file is repaired.
                if (!res.IsSuccess(out var frame, out var err)) return Result.Error<GraphWalAppender>(err);
                // Sequences must run 1, 2, 3… with no gaps or repeats. For example, frames 1, 2, 4
                // fail with "expected 3, got 4".
                if (frame.Sequence != expected)
                    return Result.Error<GraphWalAppender>(
                        GraphErrors.WalOrder($"WAL sequence gap: expected {expected}, got {frame.Sequence}."));
                expected++;
                offset += consumed;
            }

            // After N valid frames, expected is N + 1, which is the sequence the next append gets.
            return Result.Success<GraphWalAppender>(new GraphWalAppender(files, path, expected));
        }
        catch (IOException ex)
        {
            return Result.Error<GraphWalAppender>(GraphErrors.WalIo(ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Result.Error<GraphWalAppender>(GraphErrors.WalIo(ex.Message));
        }
    }

    /// <summary>Appends one frame.</summary>
    public Result AppendFrame(GraphWalPayloadKind kind, ReadOnlySpan<byte> payload)
    {
        using var scope = _gate.EnterScope();
        try
        {
            // Frame size is the 24-byte prefix plus the payload. For example, a 100-byte payload
            // becomes a 124-byte write.
            var tail = new byte[24 + payload.Length];
            var seq = _nextSequence;
            GraphWalFrameMarshaller.WriteFrame(tail, seq, kind, payload);
            _files.AppendAllBytes(_path, tail);
            // The counter only advances after the append returns. If the write throws, the same
            // sequence is used again on the next call.
            _nextSequence = seq + 1UL;
            return Result.Success();
        }
        catch (IOException ex)
        {
            return Result.Error(GraphErrors.WalIo(ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Result.Error(GraphErrors.WalIo(ex.Message));
        }
    }

    /// <summary>Appends multiple frames in one write. Sequences are assigned contiguously.</summary>
    public Result AppendFrames(IReadOnlyList<(GraphWalPayloadKind Kind, byte[] Payload)> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);
        using var scope = _gate.EnterScope();
        try
        {
            var total = 0;
            foreach (var f in frames)
                total = checked(total + 24 + f.Payload.Length);
            var tail = new byte[total];
            var written = 0;
            var seq = _nextSequence;
            foreach (var f in frames)
            {
                var n = GraphWalFrameMarshaller.WriteFrame(tail.AsSpan(written), seq, f.Kind, f.Payload);
                written += n;
                seq++;
            }

            // All frames go out in one append call and the counter moves only after it returns. If
            // the call fails, no sequences are used up. An empty list appends zero bytes and
            // leaves the counter unchanged.
            _files.AppendAllBytes(_path, tail);
            _nextSequence = seq;
            return Result.Success();
        }
        catch (IOException ex)
        {
            return Result.Error(GraphErrors.WalIo(ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Result.Error(GraphErrors.WalIo(ex.Message));
        }
    }

    /// <summary>Truncates to header-only (used after a successful checkpoint).</summary>
    public Result TruncateToHeader()
    {
        using var scope = _gate.EnterScope();
        try
        {
            var fresh = new byte[16];
            GraphWalFrameMarshaller.WriteFileHeader(fresh);
            // The header-only file is written atomically before the counter goes back to 1. This
            // way the file and the counter never disagree about where numbering restarts.
            _files.WriteAllBytesAtomic(_path, fresh);
            _nextSequence = 1UL;
            return Result.Success();
        }
        catch (IOException ex)
        {
            return Result.Error(GraphErrors.WalIo(ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Result.Error(GraphErrors.WalIo(ex.Message));
        }
    }
}
