/*
 * Persists and copies the live graph's durable state. TryCheckpoint serializes the engine, an RDF
 * snapshot and the index regions into one primary image. It replaces the primary file with that
 * image and then truncates the WAL back to its header. TryBackupBundle copies the primary, the WAL
 * and the prepared-transaction sidecar into a backup root and writes a manifest last.
 * TryBackupSharded runs TryBackupBundle under a per-node subfolder and then writes a one-entry
 * cluster catalog. Each method stops at the first failing step and returns that step's error.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using System.IO;
using LorrovexWire.IO;
using PelraNor.Backup;
using PelraNor.Format;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Topology;
using PelraNor.Wal;

namespace PelraNor.Storage;

internal static class GraphLiveDurabilityOps
{
    internal static Result<GraphFileHeader> TryCheckpoint(
        IFileAccessPort files,
        string primaryPath,
        GraphWalAppender wal,
        LiveGraphEngine engine,
        GraphSchemaRegistry schema,
        RdfQuadStore rdf,
        GraphLiveIndexCoordinator indexes)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryPath);
        ArgumentNullException.ThrowIfNull(wal);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(rdf);
        ArgumentNullException.ThrowIfNull(indexes);

        // The index regions are exported first because the primary image embeds the postings,
        // vector, full-text and geo blobs. If the export fails, nothing has been written and the
        // WAL is untouched.
        Result<(byte[] postings, byte[] vector, byte[] fullText, byte[] geo)> idx =
            indexes.TryExportRegions(schema);
        if (!idx.IsSuccess(out (byte[] postings, byte[] vector, byte[] fullText, byte[] geo) blobs, out IError idxErr))
        {
            return Result.Error<GraphFileHeader>(idxErr);
        }

        // The RDF store contributes a snapshot rather than the live store, so the image is built
        // from one consistent view of its quads.
        Result<byte[]> bytes = engine.TryMaterializePrimary(
            schema,
            rdf.Snapshot(),
            blobs.postings,
            blobs.vector,
            blobs.fullText,
            blobs.geo);
        if (!bytes.IsSuccess(out byte[] primary, out IError serErr))
        {
            return Result.Error<GraphFileHeader>(serErr);
        }

        try
        {
            // The primary is replaced before the WAL is truncated. If this write fails, the method
            // returns without touching the WAL, which still sits beside the old primary.
            files.WriteAllBytesAtomic(primaryPath, primary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphFileHeader>(GraphErrors.Io(ex.Message));
        }

        // This step runs only after the new primary is on disk. If truncation fails, the primary
        // has already been replaced, yet the caller gets an error and no header.
        Result walRes = wal.TruncateToHeader();
        if (walRes.IsError(out IError walErr))
        {
            return Result.Error<GraphFileHeader>(walErr);
        }

        // The header is parsed from the in-memory bytes that were just written, not reread from
        // disk, so it describes the image that was persisted.
        Result<GraphFileHeader> header = GraphFileHeader.TryParse(primary.AsSpan());
        if (!header.IsSuccess(out GraphFileHeader parsed, out IError parseErr))
        {
            return Result.Error<GraphFileHeader>(parseErr);
        }

        return Result.Success(parsed);
    }

    internal static Result<GraphBackupManifest> TryBackupBundle(
        IFileAccessPort files,
        string backupRootPath,
        string primaryPath,
        string walPath,
        string preparedSidecarPath,
        ulong lastCommittedTxnId,
        ulong walNextSequence)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupRootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(primaryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(walPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(preparedSidecarPath);

        string manifestPath = GraphBackupPaths.Combine(backupRootPath, GraphBackupFormatConstants.ManifestFileName);
        string primaryDest = GraphBackupPaths.Combine(backupRootPath, GraphBackupFormatConstants.PrimaryFileName);
        string walDest = GraphBackupPaths.Combine(backupRootPath, GraphBackupFormatConstants.WalFileName);
        string sidecarDest = GraphBackupPaths.Combine(backupRootPath, GraphBackupFormatConstants.PreparedTxnFileName);
        // The method refuses to write into a root that holds any of the four bundle files, so an
        // earlier bundle is never partly overwritten.
        if (files.FileExists(manifestPath) || files.FileExists(primaryDest) || files.FileExists(walDest)
            || files.FileExists(sidecarDest))
        {
            return Result.Error<GraphBackupManifest>(GraphErrors.FileExists("Backup root already contains bundle files."));
        }

        try
        {
            // All three source files must exist. The checks run inside the try so that IO failures
            // while probing also come back as backup errors.
            if (!files.FileExists(primaryPath) || !files.FileExists(walPath))
            {
                return Result.Error<GraphBackupManifest>(GraphErrors.Backup("Primary or WAL is missing; cannot create backup."));
            }

            if (!files.FileExists(preparedSidecarPath))
            {
                return Result.Error<GraphBackupManifest>(GraphErrors.Backup(
                    "Prepared-txn sidecar is missing; cannot create backup."));
            }

            // All three sources are read into memory before any destination is written, so a read
            // failure adds no files to the backup root.
            byte[] primaryBytes = files.ReadAllBytes(primaryPath);
            byte[] walBytes = files.ReadAllBytes(walPath);
            byte[] sidecarBytes = files.ReadAllBytes(preparedSidecarPath);
            // The manifest records the given transaction id and WAL sequence as passed in, plus a
            // UTC Unix-millisecond timestamp taken after the reads.
            GraphBackupManifest manifest = new(
                GraphBackupFormatConstants.FormatVersion,
                lastCommittedTxnId,
                walNextSequence,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                GraphBackupFormatConstants.PrimaryFileName,
                GraphBackupFormatConstants.WalFileName,
                GraphBackupFormatConstants.PreparedTxnFileName);
            files.WriteAllBytesAtomic(primaryDest, primaryBytes);
            files.WriteAllBytesAtomic(walDest, walBytes);
            files.WriteAllBytesAtomic(sidecarDest, sidecarBytes);
            // The manifest is written last, so a root that holds a manifest also holds all three
            // data files. A failure midway leaves data files without a manifest.
            files.WriteAllBytesAtomic(manifestPath, GraphBackupManifestCodec.Write(manifest));
            return Result.Success(manifest);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphBackupManifest>(GraphErrors.Backup(ex.Message));
        }
    }

    internal static Result<GraphClusterBackupManifest> TryBackupSharded(
        IFileAccessPort files,
        string clusterBackupRootPath,
        GraphPartitionMap partitionMap,
        string primaryPath,
        string walPath,
        string preparedSidecarPath,
        ulong lastCommittedTxnId,
        ulong walNextSequence)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(clusterBackupRootPath);
        ArgumentNullException.ThrowIfNull(partitionMap);

        // The shard's relative folder is derived from the local node id. If that fails, the method
        // returns before any file is checked or written.
        Result<string> shardRel = GraphClusterBackup.TryShardRelativeRoot(partitionMap.LocalNodeId.Value);
        if (!shardRel.IsSuccess(out string relPath, out IError relErr))
        {
            return Result.Error<GraphClusterBackupManifest>(relErr);
        }

        string catalogPath = GraphBackupPaths.Combine(clusterBackupRootPath, GraphClusterBackupFormatConstants.ManifestFileName);
        // Only the catalog is checked here; the shard's own bundle files are checked inside
        // TryBackupBundle. The primary, WAL and sidecar paths are also validated there.
        if (files.FileExists(catalogPath))
        {
            return Result.Error<GraphClusterBackupManifest>(GraphErrors.FileExists("Cluster backup catalog already exists."));
        }

        string shardRoot = GraphBackupPaths.Combine(clusterBackupRootPath, relPath);
        Result<GraphBackupManifest> inner = TryBackupBundle(
            files,
            shardRoot,
            primaryPath,
            walPath,
            preparedSidecarPath,
            lastCommittedTxnId,
            walNextSequence);
        if (!inner.IsSuccess(out GraphBackupManifest shardManifest, out IError innerErr))
        {
            return Result.Error<GraphClusterBackupManifest>(innerErr);
        }

        // The transaction id and WAL sequence are read back from the shard manifest, so the
        // catalog entry matches what the bundle recorded.
        GraphClusterBackupShardEntry entry = new(
            partitionMap.LocalNodeId.Value,
            relPath,
            shardManifest.LastCommittedTxnId,
            shardManifest.WalNextSequence);
        // The catalog is written only after the shard bundle has succeeded, and it lists just this
        // node's shard.
        return GraphClusterBackup.TryWriteCatalog(
            files,
            clusterBackupRootPath,
            partitionMap,
            [entry],
            partitionMap.LocalNodeId.Value);
    }
}
