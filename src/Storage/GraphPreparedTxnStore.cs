/*
 * Keeps the participant's prepared transaction branches in memory and mirrors every change to a
 * sidecar file. TryOpen loads the file, or creates it with no branches. TryPersistPrepare and
 * TryForget build a new branch list and write it with TryWrite, and only then does Commit swap it
 * into _branches, so memory never holds a list the file lacks. Every read and change of _branches
 * runs under _sync, and CaptureActiveBranches hands out a copy instead of the live list.
 */
using System.Collections.Immutable;
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Format;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// The participant's sidecar of prepared two-phase-commit branches, keyed by (coordinator node id,
/// coordinator txn id). Every change rewrites the whole file atomically before it returns. Layout:
/// "MGRP", u16 version 1, u16 0, u32 n; per branch u32 partition id, str coordinator node id, u64
/// coordinator txn id, blob frame list.
/// </summary>
internal sealed class GraphPreparedTxnStore
{
    private const ushort Version = 1;
    private static ReadOnlySpan<byte> Magic => "MGRP"u8;

    private readonly IFileAccessPort _files;
    /// <summary>
    /// Serialises every read and rewrite of _branches; file writes happen while it is held, so two
    /// changes never interleave their writes.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Replaced as a whole instead of mutated, and only after the file holding the new list was
    /// written.
    /// </summary>
    private List<GraphTxnPrepareRequest> _branches;

    private GraphPreparedTxnStore(IFileAccessPort files, string path, List<GraphTxnPrepareRequest> branches)
    {
        _files = files;
        Path = path;
        _branches = branches;
    }

    internal string Path { get; }

    internal static string ResolvePath(string databaseFilePath) => databaseFilePath + ".mishprep";

    /// <summary>Loads the sidecar; a missing or empty file is written at once as an empty sidecar.</summary>
    internal static Result<GraphPreparedTxnStore> TryOpen(IFileAccessPort files, string path)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            // The store starts with an empty list so the empty-sidecar path below can write it
            // directly; otherwise the decoded list replaces it.
            var store = new GraphPreparedTxnStore(files, path, []);
            // A zero-length file counts as missing, so it is overwritten with a header whose
            // branch count is 0.
            if (!files.FileExists(path) || files.GetFileLengthBytes(path) == 0)
            {
                var created = store.TryWrite(store._branches);
                return created.IsError(out var createError) ? Result.Error<GraphPreparedTxnStore>(createError) : Result.Success(store);
            }

            if (!TryDecode(files.ReadAllBytes(path), out var branches, out var message))
            {
                return Result.Error<GraphPreparedTxnStore>(GraphErrors.TxnPrep($"Prepared transaction sidecar '{path}' is malformed: {message}"));
            }

            store._branches = branches;
            return Result.Success(store);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access exceptions become TxnPrep results; any other exception reaches
            // the caller.
            return Result.Error<GraphPreparedTxnStore>(GraphErrors.TxnPrep(ex.Message));
        }
    }

    internal ImmutableArray<GraphTxnPrepareRequest> CaptureActiveBranches()
    {
        lock (_sync)
        {
            // The copy is taken under the lock, so later changes do not show in the returned
            // array.
            return [.. _branches];
        }
    }

    /// <summary>Adds the branch, or replaces the branch of the same key in place, durably.</summary>
    internal Result TryPersistPrepare(GraphTxnPrepareRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_sync)
        {
            // Works on a copy so a failed write leaves _branches as it was.
            var next = new List<GraphTxnPrepareRequest>(_branches);
            // At most one branch per key: a repeated prepare for the same coordinator node and txn
            // id overwrites the earlier branch at its old position instead of appending.
            var index = next.FindIndex(b => SameKey(b, request.CoordinatorNodeId, request.CoordinatorTxnId));
            if (index >= 0)
            {
                next[index] = request;
            }
            else
            {
                next.Add(request);
            }

            return Commit(next);
        }
    }

    /// <summary>Drops a branch; an unknown key is success.</summary>
    internal Result TryForget(GraphNodeId coordinatorNodeId, ulong coordinatorTxnId)
    {
        lock (_sync)
        {
            var next = _branches.Where(b => !SameKey(b, coordinatorNodeId, coordinatorTxnId)).ToList();
            // When nothing matched, the counts are equal and the file is not rewritten.
            return next.Count == _branches.Count ? Result.Success() : Commit(next);
        }
    }

    /// <summary>Rewrites the file from memory.</summary>
    internal Result TryCompact()
    {
        lock (_sync)
        {
            return TryWrite(_branches);
        }
    }

    /// <summary>
    /// Node ids compare ordinally, so ids that differ only in case are different keys.
    /// </summary>
    private static bool SameKey(GraphTxnPrepareRequest branch, GraphNodeId node, ulong txnId) =>
        branch.CoordinatorTxnId == txnId && string.Equals(branch.CoordinatorNodeId.Value, node.Value, StringComparison.Ordinal);

    /// <summary>
    /// Disk first, memory second: on a write error the caller gets the error and _branches still
    /// holds the previous list.
    /// </summary>
    private Result Commit(List<GraphTxnPrepareRequest> next)
    {
        var written = TryWrite(next);
        if (written.IsSuccess())
        {
            _branches = next;
        }

        return written;
    }

    private Result TryWrite(List<GraphTxnPrepareRequest> branches)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteFileHeader(Magic, Version, branches.Count);
        foreach (var branch in branches)
        {
            // A default Frames array is written as an empty frame list.
            var frames = branch.Frames.IsDefault ? [] : branch.Frames;
            // All encoding happens in memory before the file is touched, so one branch that fails
            // to encode aborts the whole rewrite and leaves the old file.
            if (!GraphRaftCommandCodec.TryEncodeFrames(frames).IsSuccess(out var frameList, out var encodeError))
            {
                return Result.Error(GraphErrors.TxnPrep(encodeError.Message));
            }

            writer.WriteUInt32(branch.PartitionId.Value);
            // A null node id is written as an empty string.
            writer.WriteString(branch.CoordinatorNodeId.Value ?? string.Empty);
            writer.WriteUInt64(branch.CoordinatorTxnId);
            writer.WriteBlob(frameList);
        }

        return writer.TryWriteFileAtomic(_files, Path, GraphErrors.TxnPrep);
    }

    private static bool TryDecode(byte[] bytes, out List<GraphTxnPrepareRequest> branches, out string message)
    {
        branches = [];
        message = string.Empty;
        var reader = new GraphBinaryReader(bytes);
        // Checks magic, version and the branch count before any branch is read.
        if (!reader.TryReadFileHeader(Magic, Version, 20, out var count))
        {
            message = "bad magic, version or count";
            return false;
        }

        for (var i = 0; i < count; i++)
        {
            // Fields are read in the order TryWrite wrote them: partition id, node id, txn id,
            // frame blob. Any short read fails the whole file.
            if (!reader.TryReadUInt32(out var partition) || !reader.TryReadString(out var node) ||
                !reader.TryReadUInt64(out var txnId) || !reader.TryReadBlob(out var frameList))
            {
                message = "truncated branch";
                return false;
            }

            if (!GraphRaftCommandCodec.TryDecodeFrames(frameList).IsSuccess(out var frames, out var frameError))
            {
                // The frame codec's message is passed up, and TryOpen prefixes it with the file
                // path.
                message = frameError.Message;
                return false;
            }

            branches.Add(new GraphTxnPrepareRequest(new GraphPartitionId(partition), new GraphNodeId(node), txnId, frames));
        }

        // Bytes left after the last counted branch make the file malformed even when every branch
        // decoded.
        if (!reader.IsAtEnd)
        {
            message = "trailing bytes";
            return false;
        }

        return true;
    }
}
