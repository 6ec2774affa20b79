/*
 * Restores one backup bundle into a new database location by copying its primary file, its WAL
 * and, when the manifest names one, its prepared-transaction sidecar. Manifest paths are first
 * checked to be bundle-relative. Then every destination must be absent and every source present
 * before any bytes are written. Files are read whole and written with WriteAllBytesAtomic, and IO
 * or access-denied exceptions raised during the copy phase come back as restore errors instead of
 * propagating.
 */
using PelraNor.Storage;
using LorrovexWire.IO;
using Robotico.Result;

namespace PelraNor.Backup;

internal static class GraphBackupBundleMaterializer
{
    internal static Result TryMaterialize(
        IFileAccessPort files,
        string backupRootPath,
        GraphBackupManifest manifest,
        string databaseFilePath,
        string destWalPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(backupRootPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(databaseFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destWalPath);

        // Primary and WAL paths are required. The sidecar path is checked only when non-blank,
        // since a blank value means the bundle has none.
        if (!IsBundleRelativePath(manifest.PrimaryRelativePath)
            || !IsBundleRelativePath(manifest.WalRelativePath)
            || (!string.IsNullOrWhiteSpace(manifest.PreparedTxnRelativePath)
                && !IsBundleRelativePath(manifest.PreparedTxnRelativePath)))
            return Result.Error(GraphErrors.Restore("Backup manifest path must be relative to the bundle root."));

        string primaryPath = GraphBackupPaths.Combine(backupRootPath, manifest.PrimaryRelativePath);
        string walPath = GraphBackupPaths.Combine(backupRootPath, manifest.WalRelativePath);
        // The sidecar destination is derived from the database path rather than passed in. It is
        // checked for existence even when the bundle has no sidecar.
        string preparedTxnPath = GraphPreparedTxnStore.ResolvePath(databaseFilePath);

        if (files.FileExists(databaseFilePath)
            || files.FileExists(destWalPath)
            || files.FileExists(preparedTxnPath))
            return Result.Error(GraphErrors.FileExists("Restore destination already exists."));

        try
        {
            if (!files.FileExists(primaryPath) || !files.FileExists(walPath))
                return Result.Error(GraphErrors.Restore("Backup bundle is missing primary or WAL."));

            string? preparedTxnSource = string.IsNullOrWhiteSpace(manifest.PreparedTxnRelativePath)
                ? null
                : GraphBackupPaths.Combine(backupRootPath, manifest.PreparedTxnRelativePath);
            if (preparedTxnSource is not null && !files.FileExists(preparedTxnSource))
                return Result.Error(GraphErrors.Restore("Backup bundle is missing prepared-txn sidecar."));

            // Copies run primary, then WAL, then sidecar. If a later copy fails, the files already
            // written stay in place, and a retry then stops at the destination-exists check.
            files.WriteAllBytesAtomic(databaseFilePath, files.ReadAllBytes(primaryPath));
            files.WriteAllBytesAtomic(destWalPath, files.ReadAllBytes(walPath));

            if (preparedTxnSource is not null)
                files.WriteAllBytesAtomic(preparedTxnPath, files.ReadAllBytes(preparedTxnSource));

            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error(GraphErrors.Restore(ex.Message));
        }
    }

    /// <summary>
    /// Rejects blank, rooted, slash-led and backslash-led paths, any colon and any ".." substring.
    /// So "store.mishgraph" passes, while "../x", "C:x" and even "a..b" fail.
    /// </summary>
    private static bool IsBundleRelativePath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            return false;

        return !Path.IsPathRooted(relativePath)
               && !relativePath.StartsWith('/')
               && !relativePath.StartsWith('\\')
               && !relativePath.Contains(':', StringComparison.Ordinal)
               && !relativePath.Contains("..", StringComparison.Ordinal);
    }
}
