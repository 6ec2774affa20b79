/*
 * Serializes a cluster backup manifest to a little-endian binary layout and parses it back.
 * TryWrite emits a 22-byte fixed header (magic, version, a zero reserved field, creation time,
 * partition count, replication factor). After it come length-prefixed strings and counted lists of
 * node ids, replicas and shards. TryRead walks the same layout with one shared offset, checks
 * bounds before each read, rebuilds the topology through GraphPartitionMap and rejects trailing
 * bytes. Field order must stay identical in both methods.
 */
using Robotico.Result;
using PelraNor.Topology;
using System.Buffers.Binary;
using System.Collections.Immutable;

namespace PelraNor.Backup;

internal static class GraphClusterBackupManifestCodec
{
    internal static Result<byte[]> TryWrite(GraphClusterBackupManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // An empty or default shard list is refused here, which matches TryRead's rejection of a
        // zero shard count.
        if (manifest.Shards.IsDefaultOrEmpty)
            return Result.Error<byte[]>(GraphErrors.Backup("Cluster backup catalog requires at least one shard."));
        // The checked cast in WriteString throws OverflowException for any string longer than
        // 65535 encoded bytes. It is caught below and returned as an error result instead of
        // escaping.
        try
        {
            using var ms = new MemoryStream();
            // One 16-byte scratch buffer is reused for every fixed-width field, and each write
            // copies only the prefix that field needs, e.g. small[..8] for the Int64 timestamp.
            Span<byte> small = stackalloc byte[16];
            GraphClusterBackupFormatConstants.Magic.CopyTo(small);
            ms.Write(small[..4]);
            BinaryPrimitives.WriteUInt16LittleEndian(small, manifest.FormatVersion);
            ms.Write(small[..2]);
            // Two reserved bytes, written as zero here; TryRead steps over them.
            BinaryPrimitives.WriteUInt16LittleEndian(small, 0);
            ms.Write(small[..2]);
            BinaryPrimitives.WriteInt64LittleEndian(small, manifest.CreatedUnixMilliseconds);
            ms.Write(small[..8]);
            BinaryPrimitives.WriteUInt32LittleEndian(small, (uint)manifest.Topology.PartitionCount);
            ms.Write(small[..4]);
            BinaryPrimitives.WriteUInt16LittleEndian(small, (ushort)manifest.Topology.ReplicationFactor);
            ms.Write(small[..2]);
            // The coordinator id precedes the node list; TryRead passes it to
            // GraphPartitionMap.TryCreateFromReplicas when rebuilding the topology.
            WriteString(ms, manifest.CoordinatorNodeId);
            BinaryPrimitives.WriteUInt16LittleEndian(small, (ushort)manifest.Topology.NodeIds.Length);
            ms.Write(small[..2]);
            foreach (var nodeId in manifest.Topology.NodeIds)
                WriteString(ms, nodeId.Value);
            BinaryPrimitives.WriteUInt16LittleEndian(small, (ushort)manifest.Topology.Replicas.Length);
            ms.Write(small[..2]);
            // Each replica is encoded as a 4-byte partition id, the node id string, and one byte
            // that is 1 for leader and 0 otherwise.
            foreach (var replica in manifest.Topology.Replicas)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(small, replica.PartitionId.Value);
                ms.Write(small[..4]);
                WriteString(ms, replica.NodeId.Value);
                ms.WriteByte((byte)(replica.IsLeader ? 1 : 0));
            }
            BinaryPrimitives.WriteUInt16LittleEndian(small, (ushort)manifest.Shards.Length);
            ms.Write(small[..2]);
            // Each shard is encoded as its node id, its relative root, then the last committed
            // transaction id and the next WAL sequence at 8 bytes each.
            foreach (var shard in manifest.Shards)
            {
                WriteString(ms, shard.NodeId);
                WriteString(ms, shard.RelativeRoot);
                BinaryPrimitives.WriteUInt64LittleEndian(small, shard.LastCommittedTxnId);
                ms.Write(small[..8]);
                BinaryPrimitives.WriteUInt64LittleEndian(small, shard.WalNextSequence);
                ms.Write(small[..8]);
            }
            // ToArray copies the written bytes out before the using statement disposes the stream.
            return Result.Success<byte[]>(ms.ToArray());
        }
        catch (OverflowException)
        {
            return Result.Error<byte[]>(GraphErrors.Backup("Cluster backup catalog field overflow."));
        }
    }

    /// <summary>
    /// Parses the layout TryWrite produces by advancing offset o field by field. Any failure
    /// returns an error at once and no partial manifest is built.
    /// </summary>
    internal static Result<GraphClusterBackupManifest> TryRead(ReadOnlySpan<byte> bytes)
    {
        // 24 bytes cover the 22 fixed header bytes (4+2+2+8+4+2) plus the coordinator's 2-byte
        // length prefix. The header reads below therefore need no separate bounds checks.
        if (bytes.Length < 24)
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore("Cluster backup catalog is truncated."));
        if (!bytes[..4].SequenceEqual(GraphClusterBackupFormatConstants.Magic))
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore("Cluster backup catalog magic mismatch."));
        var o = 4;
        var formatVersion = BinaryPrimitives.ReadUInt16LittleEndian(bytes[o..]);
        o += 2;
        // Only the exact current format version is accepted; any other value, older or newer, is
        // refused.
        if (formatVersion != GraphClusterBackupFormatConstants.FormatVersion)
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore($"Unsupported cluster backup catalog version {formatVersion}."));
        // Skips the two reserved bytes without reading them.
        o += 2;
        var created = BinaryPrimitives.ReadInt64LittleEndian(bytes[o..]);
        o += 8;
        var partitions = BinaryPrimitives.ReadUInt32LittleEndian(bytes[o..]);
        o += 4;
        var replicationFactor = BinaryPrimitives.ReadUInt16LittleEndian(bytes[o..]);
        o += 2;
        // TryReadString does its own bounds and blank checks, so its error is passed straight
        // through.
        var coordinatorResult = TryReadString(bytes, ref o);
        if (!coordinatorResult.IsSuccess(out var coordinator, out var coordinatorErr))
            return Result.Error<GraphClusterBackupManifest>(coordinatorErr!);
        if (!TryReadUInt16(bytes, ref o, out var nodeCount))
            return Truncated();
        var nodeNames = new List<string>(nodeCount);
        for (var i = 0; i < nodeCount; i++)
        {
            var nodeResult = TryReadString(bytes, ref o);
            if (!nodeResult.IsSuccess(out var nodeName, out var nodeErr))
                return Result.Error<GraphClusterBackupManifest>(nodeErr!);
            nodeNames.Add(nodeName!);
        }
        if (!TryReadUInt16(bytes, ref o, out var replicaCount))
            return Truncated();
        var replicas = new List<GraphPartitionReplica>(replicaCount);
        for (var i = 0; i < replicaCount; i++)
        {
            // Checks that 4 bytes remain for the partition id. The string and the leader byte
            // after it are bounds-checked separately.
            if (o + 4 > bytes.Length) return Truncated();
            var partitionId = BinaryPrimitives.ReadUInt32LittleEndian(bytes[o..]);
            o += 4;
            var nodeResult = TryReadString(bytes, ref o);
            if (!nodeResult.IsSuccess(out var nodeId, out var nodeErr))
                return Result.Error<GraphClusterBackupManifest>(nodeErr!);
            if (o >= bytes.Length) return Truncated();
            var leader = bytes[o++];
            // The leader flag must be exactly 0 or 1; any other byte is treated as corruption.
            if (leader is not 0 and not 1) return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore("Cluster backup replica leader flag invalid."));
            replicas.Add(new GraphPartitionReplica(new GraphPartitionId(partitionId), new GraphNodeId(nodeId!), leader == 1));
        }
        // The topology is rebuilt from the replicas, the coordinator and the replication factor.
        // The stored partition count is only cross-checked against the rebuilt map, so a mismatch
        // is rejected.
        var topologyResult = GraphPartitionMap.TryCreateFromReplicas(replicas, coordinator!, replicationFactor);
        if (!topologyResult.IsSuccess(out var topology, out var topologyErr))
            return Result.Error<GraphClusterBackupManifest>(topologyErr!);
        if (topology!.PartitionCount != (int)partitions)
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore("Cluster backup catalog partition count does not match replicas."));
        // A missing count and a zero count both produce the "no shards" error rather than
        // "truncated".
        if (!TryReadUInt16(bytes, ref o, out var shardCount) || shardCount == 0)
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore("Cluster backup catalog has no shards."));
        // The builder is sized to shardCount because MoveToImmutable requires Count to equal
        // Capacity. The loop either adds exactly shardCount entries or returns early.
        var shards = ImmutableArray.CreateBuilder<GraphClusterBackupShardEntry>(shardCount);
        for (var i = 0; i < shardCount; i++)
        {
            var nodeResult = TryReadString(bytes, ref o);
            if (!nodeResult.IsSuccess(out var nodeId, out var nodeErr))
                return Result.Error<GraphClusterBackupManifest>(nodeErr!);
            var rootResult = TryReadString(bytes, ref o);
            if (!rootResult.IsSuccess(out var root, out var rootErr))
                return Result.Error<GraphClusterBackupManifest>(rootErr!);
            // Both 8-byte integers are covered by one check that 16 bytes remain.
            if (o + 16 > bytes.Length) return Truncated();
            var lastTxn = BinaryPrimitives.ReadUInt64LittleEndian(bytes[o..]);
            o += 8;
            var nextWal = BinaryPrimitives.ReadUInt64LittleEndian(bytes[o..]);
            o += 8;
            shards.Add(new GraphClusterBackupShardEntry(nodeId!, root!, lastTxn, nextWal));
        }
        // Every byte must be consumed; for example, a valid catalog with one extra byte appended
        // fails here.
        if (o != bytes.Length)
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore("Cluster backup catalog has trailing bytes."));
        return Result.Success<GraphClusterBackupManifest>(new GraphClusterBackupManifest(
            formatVersion,
            created,
            coordinator!,
            topology,
            shards.MoveToImmutable()));
    }

    /// <summary>
    /// The prefix is the byte count produced by GraphClusterBackupFormatConstants.Utf8, not the
    /// character count. The checked cast throws when that count exceeds 65535.
    /// </summary>
    private static void WriteString(Stream stream, string value)
    {
        var raw = GraphClusterBackupFormatConstants.Utf8.GetBytes(value);
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(length, checked((ushort)raw.Length));
        stream.Write(length);
        stream.Write(raw);
    }

    /// <summary>
    /// Returns false and leaves o unchanged when fewer than 2 bytes remain.
    /// </summary>
    private static bool TryReadUInt16(ReadOnlySpan<byte> bytes, ref int o, out ushort value)
    {
        if (o + 2 > bytes.Length) { value = 0; return false; }
        value = BinaryPrimitives.ReadUInt16LittleEndian(bytes[o..]);
        o += 2;
        return true;
    }

    /// <summary>
    /// Reads a 2-byte length and then that many bytes. A zero length, a length past the end, or a
    /// decoded value that is empty or whitespace all fail, so every string field in an accepted
    /// catalog is non-blank. On the later failures o has already moved, but every caller stops on
    /// the error.
    /// </summary>
    private static Result<string> TryReadString(ReadOnlySpan<byte> bytes, ref int o)
    {
        if (o + 2 > bytes.Length)
            return Result.Error<string>(GraphErrors.Restore("Cluster backup catalog is truncated."));
        var length = BinaryPrimitives.ReadUInt16LittleEndian(bytes[o..]);
        o += 2;
        if (length == 0 || o + length > bytes.Length)
            return Result.Error<string>(GraphErrors.Restore("Cluster backup catalog string missing or truncated."));
        var value = GraphClusterBackupFormatConstants.Utf8.GetString(bytes.Slice(o, length));
        o += length;
        if (string.IsNullOrWhiteSpace(value))
            return Result.Error<string>(GraphErrors.Restore("Cluster backup catalog string is blank."));
        return Result.Success<string>(value);
    }

    /// <summary>
    /// Shared bounds error for TryRead, with the same message TryReadString uses for a missing
    /// length prefix.
    /// </summary>
    private static Result<GraphClusterBackupManifest> Truncated() =>
        Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore("Cluster backup catalog is truncated."));
}
