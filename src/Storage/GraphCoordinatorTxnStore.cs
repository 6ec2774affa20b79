/*
 * Keeps a coordinator's distributed commit decisions in a sidecar file next to the database until
 * they can be forgotten. TryOpen decodes the file into an id-sorted immutable map. TryRecordCommit
 * and TryForget build the next map under a lock and pass it to Commit, which serializes the whole
 * map and writes the file atomically. The in-memory map is swapped in only after the write
 * succeeds, so a failed write leaves memory at the previous state. CaptureDecisions returns the
 * values in ascending transaction id.
 */
using System.Collections.Immutable;
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Format;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// The coordinator's sidecar of commit decisions, each kept until every remote leader acknowledged
/// the commit. Every change rewrites the whole file atomically before it returns. Layout: "MGRD",
/// u16 version 1, u16 0, u32 n; per decision u64 txn id, blob frame list, u32 k, k × str leader.
/// </summary>
internal sealed class GraphCoordinatorTxnStore
{
    /// <summary>
    /// Passed both to the header writer and to the header reader in TryDecode.
    /// </summary>
    private const ushort Version = 1;
    private static ReadOnlySpan<byte> Magic => "MGRD"u8;

    private readonly IFileAccessPort _files;
    private readonly string _path;
    private readonly object _sync = new();
    /// <summary>
    /// Never mutated in place; it is only replaced in Commit, under _sync. Readers take the same
    /// lock.
    /// </summary>
    private ImmutableSortedDictionary<ulong, GraphCoordinatorCommitDecision> _decisions;

    private GraphCoordinatorTxnStore(IFileAccessPort files, string path, ImmutableSortedDictionary<ulong, GraphCoordinatorCommitDecision> decisions)
    {
        _files = files;
        _path = path;
        _decisions = decisions;
    }

    /// <summary>
    /// For example, "graph.db" gives "graph.db.mishcoord".
    /// </summary>
    internal static string ResolvePath(string databaseFilePath) => databaseFilePath + ".mishcoord";

    /// <summary>Loads the sidecar; a missing file opens as an empty store without writing.</summary>
    internal static Result<GraphCoordinatorTxnStore> TryOpen(IFileAccessPort files, string path)
    {
        // Only IO and access exceptions become errors. A malformed file becomes an error through
        // TryDecode. Other exceptions propagate.
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            var decisions = ImmutableSortedDictionary<ulong, GraphCoordinatorCommitDecision>.Empty;
            // A missing file yields an empty map. Nothing is written until the first recorded or
            // forgotten decision.
            if (files.FileExists(path) && !TryDecode(files.ReadAllBytes(path), out decisions))
            {
                return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.TxnCoord($"Coordinator transaction sidecar '{path}' is malformed."));
            }

            return Result.Success(new GraphCoordinatorTxnStore(files, path, decisions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphCoordinatorTxnStore>(GraphErrors.TxnCoord(ex.Message));
        }
    }

    /// <summary>The recorded decisions in ascending transaction id.</summary>
    internal ImmutableArray<GraphCoordinatorCommitDecision> CaptureDecisions()
    {
        lock (_sync)
        {
            return [.. _decisions.Values];
        }
    }

    internal Result TryRecordCommit(ulong txnId, IReadOnlyList<GraphPreparedTxnMutationFrame> localFrames, IReadOnlyCollection<GraphNodeId> remoteLeaders)
    {
        ArgumentNullException.ThrowIfNull(localFrames);
        ArgumentNullException.ThrowIfNull(remoteLeaders);
        // The frames and leaders are spread into new immutable arrays before locking. Later
        // changes to the caller's collections do not reach the stored decision.
        var decision = new GraphCoordinatorCommitDecision(txnId, [.. localFrames], [.. remoteLeaders]);
        lock (_sync)
        {
            // SetItem replaces any existing decision for the same id, so recording a transaction
            // twice keeps the latest one.
            return Commit(_decisions.SetItem(txnId, decision));
        }
    }

    internal Result TryForget(ulong txnId)
    {
        lock (_sync)
        {
            // Forgetting an id that is not recorded succeeds without rewriting the file.
            return _decisions.ContainsKey(txnId) ? Commit(_decisions.Remove(txnId)) : Result.Success();
        }
    }

    /// <summary>
    /// Runs only under _sync, from TryRecordCommit and TryForget. It serializes every decision in
    /// ascending id and writes the whole file.
    /// </summary>
    private Result Commit(ImmutableSortedDictionary<ulong, GraphCoordinatorCommitDecision> next)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteFileHeader(Magic, Version, next.Count);
        foreach (var decision in next.Values)
        {
            // A frame-encoding failure returns before any write, so both the file and _decisions
            // stay unchanged.
            if (!GraphRaftCommandCodec.TryEncodeFrames(decision.LocalFrames).IsSuccess(out var frameList, out var encodeError))
            {
                return Result.Error(GraphErrors.TxnCoord(encodeError.Message));
            }

            writer.WriteUInt64(decision.TxnId);
            writer.WriteBlob(frameList);
            writer.WriteUInt32((uint)decision.RemoteLeaders.Length);
            foreach (var leader in decision.RemoteLeaders)
            {
                // A null leader value is written as an empty string, so WriteString always
                // receives text.
                writer.WriteString(leader.Value ?? string.Empty);
            }
        }

        var written = writer.TryWriteFileAtomic(_files, _path, GraphErrors.TxnCoord);
        if (written.IsSuccess())
        {
            // Updated only once the file holds the new state, which keeps memory and disk in step.
            _decisions = next;
        }

        return written;
    }

    private static bool TryDecode(byte[] bytes, out ImmutableSortedDictionary<ulong, GraphCoordinatorCommitDecision> decisions)
    {
        decisions = ImmutableSortedDictionary<ulong, GraphCoordinatorCommitDecision>.Empty;
        var reader = new GraphBinaryReader(bytes);
        if (!reader.TryReadFileHeader(Magic, Version, 16, out var count))
        {
            return false;
        }

        var builder = decisions.ToBuilder();
        for (var i = 0; i < count; i++)
        {
            if (!reader.TryReadUInt64(out var txnId) || !reader.TryReadBlob(out var frameList) ||
                !GraphRaftCommandCodec.TryDecodeFrames(frameList).IsSuccess(out var frames, out _) ||
                !reader.TryReadCount(4, out var leaderCount))
            {
                return false;
            }

            // Capacity equals leaderCount, and each loop pass adds one leader or returns.
            // MoveToImmutable therefore finds Count equal to Capacity, which it requires.
            var leaders = ImmutableArray.CreateBuilder<GraphNodeId>(leaderCount);
            for (var l = 0; l < leaderCount; l++)
            {
                if (!reader.TryReadString(out var leader))
                {
                    return false;
                }

                leaders.Add(new GraphNodeId(leader));
            }

            // If the file held the same id twice, the later entry overwrites the earlier one.
            builder[txnId] = new GraphCoordinatorCommitDecision(txnId, frames, leaders.MoveToImmutable());
        }

        decisions = builder.ToImmutable();
        // Bytes left after the last decision make the whole file count as malformed.
        return reader.IsAtEnd;
    }
}
