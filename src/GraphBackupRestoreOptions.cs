using PelraNor.Diagnostics;
using PelraNor.Schema;
using PelraNor.Rdf;
using PelraNor.Topology;

namespace PelraNor;

/// <summary>
/// Settings for a full backup or restore operation on a <b>live</b> PelraNor file.
/// </summary>
/// <remarks>
/// <para><b>WAL path</b> defaults to <c><see cref="DatabaseFilePath"/> + ".mishgraph.wal"</c> (same naming as live create).</para>
/// <para><b>Backup</b> captures the primary file and companions that exist on disk at the time of the call (including the global FTS/geo JSON sidecars).
/// <b>Restore</b> copies files actually present in the backup folder — no assumptions about optionality.</para>
/// <para>Restore <b>overwrites</b> the destination database, WAL, and sidecars, removes the per-live-database
/// field-vector sidecar directory when the backup has no vector sidecar subdirectory, then re-opens the restored file with default crash-recovery semantics.</para>
/// </remarks>
public sealed class GraphBackupRestoreOptions
{
    /// <summary>
    /// Only the slow-query log gets a default here; the other optional settings stay null, and a
    /// null WAL path is resolved later by ResolveWalPath.
    /// </summary>
    public GraphBackupRestoreOptions(
        string backupRootPath,
        string databaseFilePath,
        string? walFilePath = null,
        GraphSchemaRegistry? schemaRegistry = null,
        ISparqlServiceClient? sparqlServiceClient = null,
        GraphSlowQueryLogOptions? slowQueryLog = null,
        GraphPartitionMap? partitionMap = null)
    {
        BackupRootPath = backupRootPath;
        DatabaseFilePath = databaseFilePath;
        WalFilePath = walFilePath;
        SchemaRegistry = schemaRegistry;
        SparqlServiceClient = sparqlServiceClient;
        // A null argument falls back to GraphSlowQueryLogOptions.Default, so SlowQueryLog is never
        // null after construction.
        SlowQueryLog = slowQueryLog ?? GraphSlowQueryLogOptions.Default;
        PartitionMap = partitionMap;
    }

    /// <summary>Folder that will contain the copied triad (single-engine layout).</summary>
    public string BackupRootPath { get; }

    /// <summary>Absolute <c>.mishgraph</c> path for the live graph.</summary>
    public string DatabaseFilePath { get; }

    /// <summary>Optional explicit WAL path; when null or blank, <see cref="DatabaseFilePath"/> + ".mishgraph.wal".</summary>
    public string? WalFilePath { get; }

    /// <summary>Optional schema used when the graph is re-opened after restore.</summary>
    public GraphSchemaRegistry? SchemaRegistry { get; }

    public ISparqlServiceClient? SparqlServiceClient { get; }

    public GraphSlowQueryLogOptions SlowQueryLog { get; }

    public GraphPartitionMap? PartitionMap { get; }

    /// <summary>
    /// Blank or whitespace-only WalFilePath counts as absent; for example "/data/g.mishgraph"
    /// resolves to "/data/g.mishgraph.mishgraph.wal", the suffix being appended to the full file
    /// name.
    /// </summary>
    public string ResolveWalPath()
        => !string.IsNullOrWhiteSpace(WalFilePath)
            ? WalFilePath
            : DatabaseFilePath + ".mishgraph.wal";
}
