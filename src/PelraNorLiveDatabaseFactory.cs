using PelraNor.Backup;
using PelraNor.Cluster;
using PelraNor.Format;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Topology;
using LorrovexWire.IO;

using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor;

/// <summary>Create a new empty logical `.mishgraph` store and open it as a live database.</summary>
public static class PelraNorLiveDatabaseFactory
{
    /// <summary>
    /// Create a new empty logical `.mishgraph` persistence and open a live database on it.
    /// </summary>
    /// <remarks>Fails when the database file already exists; any existing WAL, prepared and coordinator sidecars are discarded. Not for cloning another database on disk (call <see cref="TryRestoreLive" /> (or cluster restore)). Throws when <paramref name="options" /> is null.</remarks>
    /// <param name="options">Options.</param>
    /// <param name="fileAccess">File access.</param>
    public static Result<PelraNorLiveDatabase> TryCreateLive(
        PelraNorCreateLiveOptions options,
        IFileAccessPort fileAccess = null)
    {
        // Only a null options object throws; every other bad input below comes back as an error
        // result so callers can branch without catching.
        ArgumentNullException.ThrowIfNull(options);

        fileAccess ??= new PhysicalFileAccess();

        if (string.IsNullOrWhiteSpace(options.DatabaseFilePath))
        {
            return Result.Error<PelraNorLiveDatabase>(GraphErrors.Path("Database path is required."));
        }

        // Refusing an existing file keeps create from overwriting a populated store; use restore
        // or open to work with one that is already there.
        if (fileAccess.FileExists(options.DatabaseFilePath))
        {
            return Result.Error<PelraNorLiveDatabase>(GraphErrors.FileExists("Graph store already exists."));
        }

        // The partition map is built first and always for a single "local" node, so a bad
        // partition count fails before any file is touched.
        var pmResult = GraphPartitionMap.TryCreate(options.PartitionCount, "local");
        if (!pmResult.IsSuccess(out var partitionMap, out var pmError))
        {
            return Result.Error<PelraNorLiveDatabase>(pmError);
        }

        var schemaResult = GraphSchemaRegistry.TryCreate(
            options.Labels,
            options.LabelSchemas,
            options.EdgeTypes,
            options.EdgeSchemas);
        if (!schemaResult.IsSuccess(out var schema, out var schemaError))
        {
            return Result.Error<PelraNorLiveDatabase>(schemaError);
        }

        // The empty store image is built from the same labels, edge types and schema that are
        // handed to open, so its header and the registry agree from the start.
        var bytesResult = GraphStoreBuilder.TryBuildEmpty(
            options.Labels,
            options.EdgeTypes,
            schema);
        if (!bytesResult.IsSuccess(out var bytes, out var buildError))
        {
            return Result.Error<PelraNorLiveDatabase>(buildError);
        }

        var walPath = options.ResolveWalPath();
        var preparedPath = GraphPreparedTxnStore.ResolvePath(options.DatabaseFilePath);
        var coordinatorPath = GraphCoordinatorTxnStore.ResolvePath(options.DatabaseFilePath);
        options.SlowQueryLog.Validate();

        try
        {
            // The store is written atomically before the sidecars are deleted, so a reader never
            // sees a half-written file; if a delete then fails, the new store already exists and a
            // retry of create is refused.
            fileAccess.WriteAllBytesAtomic(options.DatabaseFilePath, bytes);
            // Left-over WAL, prepared and coordinator sidecars from an earlier store at this path
            // would otherwise be replayed or recovered against the fresh, empty file during open.
            fileAccess.DeleteFileIfExists(walPath);
            fileAccess.DeleteFileIfExists(preparedPath);
            fileAccess.DeleteFileIfExists(coordinatorPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<PelraNorLiveDatabase>(GraphErrors.Io(ex.Message));
        }

        var openOptions = new PelraNorLiveOpenOptions(
            options.DatabaseFilePath,
            walPath,
            schema,
            options.SparqlServiceClient,
            options.SlowQueryLog,
            partitionMap);
        // Create ends in the normal open path, so WAL loading and coordinator recovery behave the
        // same as for any other open.
        return TryOpenLive(openOptions, fileAccess);
    }

    /// <summary>
    /// Read and validate `backup.manifest` under a single-shard backup root directory.
    /// </summary>
    /// <remarks>Use for inspection before restore or cluster catalog checks. Fails when the root path is empty, the backup manifest is missing, or it cannot be decoded.</remarks>
    /// <param name="backupRootPath">Backup root path.</param>
    /// <param name="fileAccess">File access.</param>
    public static Result<GraphBackupManifest> TryReadBackupManifest(
        string backupRootPath,
        IFileAccessPort fileAccess = null)
    {
        // An empty or whitespace root is rejected before any file access, and the file access port
        // is only defaulted after that check.
        if (string.IsNullOrWhiteSpace(backupRootPath))
        {
            return Result.Error<GraphBackupManifest>(GraphErrors.Path("Backup root path is required."));
        }

        fileAccess ??= new PhysicalFileAccess();
        var manifestPath = GraphBackupPaths.Combine(backupRootPath, GraphBackupFormatConstants.ManifestFileName);

        try
        {
            // A missing manifest gets its own restore error naming the full path instead of a
            // generic IO message.
            if (!fileAccess.FileExists(manifestPath))
            {
                return Result.Error<GraphBackupManifest>(
                    GraphErrors.Restore("Backup manifest not found: " + manifestPath));
            }

            return GraphBackupManifestCodec.TryRead(fileAccess.ReadAllBytes(manifestPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphBackupManifest>(GraphErrors.Restore(ex.Message));
        }
    }

    /// <summary>Materialize a single-shard backup to database + WAL paths and open a live database.</summary>
    /// <remarks>Use with the same <see cref="GraphBackupRestoreOptions.SchemaRegistry" /> as the source database. Use <see cref="TryOpenLive" /> when paths are already materialized. Returns an error result on failure. Throws when <paramref name="options" /> is null.</remarks>
    /// <param name="options">Options.</param>
    /// <param name="fileAccess">File access.</param>
    public static Result<PelraNorLiveDatabase> TryRestoreLive(
        GraphBackupRestoreOptions options,
        IFileAccessPort fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        fileAccess ??= new PhysicalFileAccess();
        if (string.IsNullOrWhiteSpace(options.BackupRootPath))
        {
            return Result.Error<PelraNorLiveDatabase>(GraphErrors.Path("Backup root path is required."));
        }

        if (string.IsNullOrWhiteSpace(options.DatabaseFilePath))
        {
            return Result.Error<PelraNorLiveDatabase>(GraphErrors.Path("Database path is required."));
        }

        // The manifest is read and decoded before anything is materialized, so a damaged backup
        // fails without writing the target paths.
        var manifestResult = TryReadBackupManifest(options.BackupRootPath, fileAccess);
        if (!manifestResult.IsSuccess(out var manifest, out var manifestError))
        {
            return Result.Error<PelraNorLiveDatabase>(manifestError);
        }

        // The WAL target comes from the restore options, so an explicit WAL path there overrides
        // the default sidecar.
        var walPath = options.ResolveWalPath();
        var materializeResult = GraphBackupBundleMaterializer.TryMaterialize(
            fileAccess,
            options.BackupRootPath,
            manifest,
            options.DatabaseFilePath,
            walPath);
        if (materializeResult.IsError(out var materializeError))
        {
            return Result.Error<PelraNorLiveDatabase>(materializeError);
        }

        // The schema and partition map come from the caller, not the backup; a schema different
        // from the source database is not detected here.
        var openOptions = new PelraNorLiveOpenOptions(
            options.DatabaseFilePath,
            walPath,
            options.SchemaRegistry,
            options.SparqlServiceClient,
            options.SlowQueryLog,
            options.PartitionMap);
        return TryOpenLive(openOptions, fileAccess);
    }

    /// <summary>Read a multi-shard backup catalog from disk.</summary>
    /// <remarks>Use before sharded restore to inspect `backup.cluster.manifest`. Uses physical file access when <paramref name="fileAccess" /> is null.</remarks>
    /// <param name="clusterBackupRootPath">Cluster backup root path.</param>
    /// <param name="fileAccess">File access.</param>
    public static Result<GraphClusterBackupManifest> TryReadClusterBackupManifest(
        string clusterBackupRootPath,
        IFileAccessPort fileAccess = null)
    {
        // No path check is made here; an empty root is left to the catalog reader.
        fileAccess ??= new PhysicalFileAccess();
        return GraphClusterBackup.TryReadCatalog(fileAccess, clusterBackupRootPath);
    }

    /// <summary>Restore the shard pointed to by <see cref="GraphClusterBackupRestoreOptions.ShardNodeId" /> from a multi-shard backup root.</summary>
    /// <remarks>Use for one shard from a cluster backup root; topology comes from catalog entries unless <see cref="GraphClusterBackupRestoreOptions.PartitionMap" /> is provided. Fails when the catalog read fails, the shard id is unknown, or materialization/open fails.</remarks>
    /// <param name="options">Options.</param>
    /// <param name="fileAccess">File access.</param>
    public static Result<PelraNorLiveDatabase> TryRestoreShardedLive(
        GraphClusterBackupRestoreOptions options,
        IFileAccessPort fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        fileAccess ??= new PhysicalFileAccess();
        if (string.IsNullOrWhiteSpace(options.ClusterBackupRootPath))
        {
            return Result.Error<PelraNorLiveDatabase>(
                GraphErrors.Path("Cluster backup root path is required."));
        }

        if (string.IsNullOrWhiteSpace(options.DatabaseFilePath))
        {
            return Result.Error<PelraNorLiveDatabase>(GraphErrors.Path("Database path is required."));
        }

        var catalogResult = GraphClusterBackup.TryReadCatalog(fileAccess, options.ClusterBackupRootPath);
        if (!catalogResult.IsSuccess(out var catalog, out var catalogError))
        {
            return Result.Error<PelraNorLiveDatabase>(catalogError);
        }

        // A blank shard id falls back to the coordinator node recorded in the catalog; a given id
        // is trimmed before the lookup, so " n1 " matches "n1".
        var shardNodeId = string.IsNullOrWhiteSpace(options.ShardNodeId)
            ? catalog.CoordinatorNodeId
            : options.ShardNodeId.Trim();
        var shardResult = GraphClusterBackup.TryGetShard(catalog, shardNodeId);
        if (!shardResult.IsSuccess(out var shard, out var shardError))
        {
            return Result.Error<PelraNorLiveDatabase>(shardError);
        }

        // A caller-supplied partition map takes precedence, and the catalog topology is only built
        // when none was given.
        var partitionMap = options.PartitionMap;
        if (partitionMap is null)
        {
            var topologyResult = GraphClusterBackup.TryMaterializeTopology(catalog, shardNodeId);
            if (!topologyResult.IsSuccess(out partitionMap, out var topologyError))
            {
                return Result.Error<PelraNorLiveDatabase>(topologyError);
            }
        }

        // The shard root is resolved relative to the cluster root, so the restore works from
        // whichever directory the cluster backup was copied to.
        var shardRoot = GraphBackupPaths.Combine(options.ClusterBackupRootPath, shard.RelativeRoot);
        var singleOptions = new GraphBackupRestoreOptions(
            shardRoot,
            options.DatabaseFilePath,
            options.WalFilePath,
            options.SchemaRegistry,
            options.SparqlServiceClient,
            options.SlowQueryLog,
            partitionMap);

        // From here the shard is restored exactly like a single-shard backup, including manifest
        // reading and materialization.
        return TryRestoreLive(singleOptions, fileAccess);
    }

    /// <summary>Load WAL, apply segments, and open a live coordinator handle without creating files from empty.</summary>
    /// <remarks>Use for the normal open path after create/restore. Prefer <see cref="TryCreateLive" /> on empty files. Hydration failure surfaces as a result error; throws when <paramref name="options" /> is null. </remarks>
    /// <param name="options">Options.</param>
    /// <param name="fileAccess">File access.</param>
    public static Result<PelraNorLiveDatabase> TryOpenLive(
        PelraNorLiveOpenOptions options,
        IFileAccessPort fileAccess = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        fileAccess ??= new PhysicalFileAccess();

        // All WAL replay and region hydration happens in the pipeline; the database is only
        // constructed once that has succeeded.
        var loadResult = GraphLiveOpenPipeline.TryLoad(options, fileAccess);
        if (!loadResult.IsSuccess(out var context, out var loadError))
        {
            return Result.Error<PelraNorLiveDatabase>(loadError);
        }

        try
        {
            var live = new PelraNorLiveDatabase(
                context.DatabaseFilePath,
                context.WalPath,
                context.Files,
                context.Wal,
                context.Engine,
                context.Header,
                context.Schema,
                context.Rdf,
                context.SparqlServiceClient,
                context.IndexPostings,
                context.PreferHydrateIndexes,
                context.SlowQueryLog,
                context.PartitionMap,
                context.LastCommittedTxnId,
                context.VectorRegion,
                context.FullTextRegion,
                context.GeoRegion,
                context.PreparedStore,
                context.RebuildIndexesOnCorruptHydration,
                context.CoordinatorStore);
            // Commit decisions left by an earlier coordinator are recovered before the handle is
            // returned, so callers never see a database with unresolved cross-partition outcomes.
            var cdRecover = live.TryRecoverCoordinatorCommitDecisions();
            if (cdRecover.IsError(out var cdError))
            {
                // The handle is disposed on recovery failure so the files and WAL it opened are
                // not leaked.
                live.Dispose();
                return Result.Error<PelraNorLiveDatabase>(cdError);
            }

            return Result.Success(
                live);
        }
        catch (Storage.GraphIndexHydrationException ex)
        {
            return Result.Error<PelraNorLiveDatabase>(ex.Error);
        }
    }
}
