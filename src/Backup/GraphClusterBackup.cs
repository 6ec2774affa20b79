/*
 * Builds, reads and queries the coordinator's cluster backup catalog, which lists each shard's
 * node id, directory under the cluster root and backup counters alongside the partition topology.
 * TryAssembleFromShardRoots reads each shard's own backup manifest from shards/<nodeId> and hands
 * the resulting entries to TryWriteCatalog. TryWriteCatalog validates them against the topology
 * and writes cluster.manifest only if it is not already there. TryReadCatalog decodes that file,
 * and TryGetShard and TryMaterializeTopology pull a shard entry or a partition map out of a
 * decoded catalog. IO and access-denied exceptions around file work become Result errors.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using PelraNor.Topology;
using LorrovexWire.IO;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Backup;

/// <summary>Coordinator-side cluster backup catalog helpers.</summary>
public static class GraphClusterBackup
{
    /// <summary>Writes <c>cluster.manifest</c> under <paramref name="clusterRootPath"/>.</summary>
    public static Result<GraphClusterBackupManifest> TryWriteCatalog(
        IFileAccessPort files,
        string clusterRootPath,
        GraphPartitionMap topology,
        IReadOnlyList<GraphClusterBackupShardEntry> shards,
        string? coordinatorNodeId = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(shards);

        if (string.IsNullOrWhiteSpace(clusterRootPath))
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Path("Cluster backup root path is required."));
        if (shards.Count == 0)
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Backup("Cluster backup requires at least one shard entry."));

        // Without an explicit coordinator, the topology's local node id is recorded.
        string coordinator = string.IsNullOrWhiteSpace(coordinatorNodeId)
            ? topology.LocalNodeId.Value
            : coordinatorNodeId.Trim();

        // An ordinal set of topology node ids, so each shard's membership is checked in constant
        // time.
        HashSet<string> topologyNodeIds = new(StringComparer.Ordinal);
        foreach (GraphNodeId id in topology.NodeIds)
            topologyNodeIds.Add(id.Value);

        HashSet<string> seenShardNodes = new(StringComparer.Ordinal);
        foreach (GraphClusterBackupShardEntry shard in shards)
        {
            if (string.IsNullOrWhiteSpace(shard.NodeId) || string.IsNullOrWhiteSpace(shard.RelativeRoot))
                return Result.Error<GraphClusterBackupManifest>(GraphErrors.Backup("Shard node id and relative root are required."));
            // Rejects backslashes, any ".." and a leading slash. Unlike TryShardRelativeRoot,
            // colons and inner forward slashes pass here.
            if (shard.RelativeRoot.Contains('\\', StringComparison.Ordinal)
                || shard.RelativeRoot.Contains("..", StringComparison.Ordinal)
                || shard.RelativeRoot.StartsWith('/'))
            {
                return Result.Error<GraphClusterBackupManifest>(GraphErrors.Backup("Shard relative root must be a safe relative path."));
            }
            if (!topologyNodeIds.Contains(shard.NodeId))
            {
                return Result.Error<GraphClusterBackupManifest>(
                    GraphErrors.Backup($"Shard node '{shard.NodeId}' is not in the topology NodeIds."));
            }
            // HashSet.Add returns false on a repeat, so a second entry for the same node id fails
            // the whole write before anything reaches disk.
            if (!seenShardNodes.Add(shard.NodeId))
                return Result.Error<GraphClusterBackupManifest>(GraphErrors.Backup($"Duplicate shard entry for node '{shard.NodeId}'."));
        }

        // Creation time comes from the current UTC clock, not from the shard manifests.
        long createdUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // ToArray copies the caller's list, and AsImmutableArray wraps that copy without copying
        // again, so later changes to the list do not reach the catalog.
        GraphClusterBackupManifest catalog = new(
            GraphClusterBackupFormatConstants.FormatVersion,
            createdUnixMilliseconds,
            coordinator,
            topology,
            ImmutableCollectionsMarshal.AsImmutableArray(shards.ToArray()));

        // Encoding can itself fail, and that error is returned before the file is touched.
        Result<byte[]> encoded = GraphClusterBackupManifestCodec.TryWrite(catalog);
        if (!encoded.IsSuccess(out byte[]? buffer, out IError? err))
            return Result.Error<GraphClusterBackupManifest>(err);

        string manifestPath = GraphBackupPaths.Combine(clusterRootPath, GraphClusterBackupFormatConstants.ManifestFileName);
        try
        {
            // An existing catalog is not overwritten; the caller must choose a fresh root or
            // remove the old file.
            if (files.FileExists(manifestPath))
                return Result.Error<GraphClusterBackupManifest>(GraphErrors.FileExists("Cluster backup catalog already exists."));

            files.WriteAllBytesAtomic(manifestPath, buffer);
            return Result.Success(catalog);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Backup(ex.Message));
        }
    }

    /// <summary>Reads <c>cluster.manifest</c> under <paramref name="clusterRootPath"/>.</summary>
    public static Result<GraphClusterBackupManifest> TryReadCatalog(
        IFileAccessPort files,
        string clusterRootPath)
    {
        ArgumentNullException.ThrowIfNull(files);

        if (string.IsNullOrWhiteSpace(clusterRootPath))
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Path("Cluster backup root path is required."));

        string manifestPath = GraphBackupPaths.Combine(clusterRootPath, GraphClusterBackupFormatConstants.ManifestFileName);
        try
        {
            // A missing catalog is reported as a restore error that names the full path.
            if (!files.FileExists(manifestPath))
                return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore($"Cluster backup catalog not found: {manifestPath}"));

            byte[] buffer = files.ReadAllBytes(manifestPath);
            // Decoding errors from the codec pass through unchanged.
            return GraphClusterBackupManifestCodec.TryRead(buffer);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Restore(ex.Message));
        }
    }

    /// <summary>
    /// Assembles a catalog from per-shard backup manifests under <c>clusterRoot/shards/&lt;nodeId&gt;/backup.manifest</c>.
    /// </summary>
    public static Result<GraphClusterBackupManifest> TryAssembleFromShardRoots(
        IFileAccessPort files,
        string clusterRootPath,
        GraphPartitionMap topology,
        IReadOnlyList<string> shardNodeIds,
        string? coordinatorNodeId = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(topology);
        ArgumentNullException.ThrowIfNull(shardNodeIds);

        if (string.IsNullOrWhiteSpace(clusterRootPath))
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Path("Cluster backup root path is required."));
        if (shardNodeIds.Count == 0)
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.Backup("At least one shard node id is required."));

        List<GraphClusterBackupShardEntry> entries = new(shardNodeIds.Count);
        // Entries are built in the order of shardNodeIds. The first blank id, unsafe id or
        // unreadable shard manifest stops the whole assembly with nothing written.
        foreach (string nodeId in shardNodeIds)
        {
            if (string.IsNullOrWhiteSpace(nodeId))
                return Result.Error<GraphClusterBackupManifest>(GraphErrors.Backup("Shard node id is blank."));

            // Ids are trimmed, so " n1 " and "n1" become the same entry and collide as duplicates
            // in TryWriteCatalog.
            string trimmed = nodeId.Trim();
            Result<string> relativeRootResult = TryShardRelativeRoot(trimmed);
            if (!relativeRootResult.IsSuccess(out string? relativeRoot, out IError? err))
                return Result.Error<GraphClusterBackupManifest>(err);

            string shardRoot = GraphBackupPaths.Combine(clusterRootPath, relativeRoot);
            Result<GraphBackupManifest> manifestResult = TryReadShardManifest(files, shardRoot);
            if (!manifestResult.IsSuccess(out GraphBackupManifest? shard, out err))
                return Result.Error<GraphClusterBackupManifest>(err);

            // Only the shard's committed transaction id and next WAL sequence are carried into the
            // catalog, not its paths or creation time.
            entries.Add(new GraphClusterBackupShardEntry(
                trimmed,
                relativeRoot,
                shard!.LastCommittedTxnId,
                shard.WalNextSequence));
        }

        // Topology membership and duplicates are checked there, after every shard manifest has
        // been read.
        return TryWriteCatalog(files, clusterRootPath, topology, entries, coordinatorNodeId);
    }

    /// <summary>Materializes an immutable partition map from a catalog topology.</summary>
    public static Result<GraphPartitionMap> TryMaterializeTopology(
        GraphClusterBackupManifest catalog,
        string localNodeId)
    {
        ArgumentNullException.ThrowIfNull(catalog);

        // Rebuilds the map from the catalog's replicas and replication factor, using the caller's
        // local node id in place of the one stored in the catalog topology.
        return GraphPartitionMap.TryCreateFromReplicas(
            catalog.Topology.Replicas,
            localNodeId,
            catalog.Topology.ReplicationFactor);
    }

    private static Result<GraphBackupManifest> TryReadShardManifest(
        IFileAccessPort files,
        string shardRoot)
    {
        string manifestPath = GraphBackupPaths.Combine(shardRoot, GraphBackupFormatConstants.ManifestFileName);
        try
        {
            // Looks for backup.manifest directly under the shard root; if it is absent, the result
            // is a restore error naming the path.
            if (!files.FileExists(manifestPath))
                return Result.Error<GraphBackupManifest>(GraphErrors.Restore($"Shard backup manifest not found: {manifestPath}"));

            return GraphBackupManifestCodec.TryRead(files.ReadAllBytes(manifestPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphBackupManifest>(GraphErrors.Restore(ex.Message));
        }
    }

    /// <summary>Safe relative root for a shard node under the cluster backup directory.</summary>
    public static Result<string> TryShardRelativeRoot(string nodeId)
    {
        // Trims the id and rejects any slash, backslash, ".." or colon, so the id can only name
        // one directory under shards. Example: " node-1 " gives "shards/node-1", while "a/b" or
        // "C:x" fails.
        if (string.IsNullOrWhiteSpace(nodeId))
            return Result.Error<string>(GraphErrors.Backup("Node id is blank."));

        string trimmed = nodeId.Trim();
        if (trimmed.Contains('/', StringComparison.Ordinal)
            || trimmed.Contains('\\', StringComparison.Ordinal)
            || trimmed.Contains("..", StringComparison.Ordinal)
            || trimmed.Contains(':', StringComparison.Ordinal))
        {
            return Result.Error<string>(GraphErrors.Backup($"Node id '{trimmed}' is not safe as a shard directory name."));
        }

        return Result.Success($"{GraphClusterBackupFormatConstants.ShardsDirectoryName}/{trimmed}");
    }

    /// <summary>Finds the shard entry for a node, if present.</summary>
    public static Result<GraphClusterBackupShardEntry> TryGetShard(
        GraphClusterBackupManifest catalog,
        string nodeId)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (string.IsNullOrWhiteSpace(nodeId))
            return Result.Error<GraphClusterBackupShardEntry>(GraphErrors.Restore("Node id is required."));

        string trimmed = nodeId.Trim();
        // Linear ordinal scan on the trimmed id. The first matching entry wins, and a miss is a
        // restore error.
        foreach (GraphClusterBackupShardEntry entry in catalog.Shards)
        {
            if (string.Equals(entry.NodeId, trimmed, StringComparison.Ordinal))
                return Result.Success(entry);
        }

        return Result.Error<GraphClusterBackupShardEntry>(
            GraphErrors.Restore($"No shard entry for node '{trimmed}'."));
    }
}
