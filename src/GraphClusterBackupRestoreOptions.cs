using PelraNor.Diagnostics;
using PelraNor.Schema;
using PelraNor.Rdf;
using PelraNor.Topology;

namespace PelraNor;

/// <summary>
/// Settings for backup/restore operations over a <b>cluster layout</b> in one parent folder.
/// </summary>
/// <remarks>
/// Expected layout:
/// <c>ClusterBackupRootPath/partition-map.json</c> and <c>ClusterBackupRootPath/shards/&lt;node-id&gt;/...</c>.
/// </remarks>
public sealed class GraphClusterBackupRestoreOptions
{
    /// <summary>
    /// ShardNodeId stays null unless given; the backup and restore paths treat null as the whole
    /// cluster layout, as described on the property.
    /// </summary>
    public GraphClusterBackupRestoreOptions(
        string clusterBackupRootPath,
        string databaseFilePath,
        string? shardNodeId = null,
        string? walFilePath = null,
        GraphSchemaRegistry? schemaRegistry = null,
        ISparqlServiceClient? sparqlServiceClient = null,
        GraphSlowQueryLogOptions? slowQueryLog = null,
        GraphPartitionMap? partitionMap = null)
    {
        ClusterBackupRootPath = clusterBackupRootPath;
        DatabaseFilePath = databaseFilePath;
        ShardNodeId = shardNodeId;
        WalFilePath = walFilePath;
        SchemaRegistry = schemaRegistry;
        SparqlServiceClient = sparqlServiceClient;
        // A null argument falls back to GraphSlowQueryLogOptions.Default, so SlowQueryLog is never
        // null after construction.
        SlowQueryLog = slowQueryLog ?? GraphSlowQueryLogOptions.Default;
        PartitionMap = partitionMap;
    }

    /// <summary>Cluster backup root that contains <c>partition-map.json</c> and <c>shards/</c>.</summary>
    public string ClusterBackupRootPath { get; }

    /// <summary>Absolute <c>.mishgraph</c> path for the live graph.</summary>
    public string DatabaseFilePath { get; }

    /// <summary>
    /// Shard identifier used when backing up or restoring one shard in cluster mode.
    /// For backup, when null exactly one shard directory must exist under <c>shards/</c>.
    /// For restore, null restores all shard directories and optionally restores the map file.
    /// </summary>
    public string? ShardNodeId { get; }

    /// <summary>Optional explicit WAL path; when null or blank, <see cref="DatabaseFilePath"/> + ".mishgraph.wal".</summary>
    public string? WalFilePath { get; }

    /// <summary>Optional schema used when the graph is re-opened after restore.</summary>
    public GraphSchemaRegistry? SchemaRegistry { get; }

    public ISparqlServiceClient? SparqlServiceClient { get; }

    public GraphSlowQueryLogOptions SlowQueryLog { get; }

    public GraphPartitionMap? PartitionMap { get; }

    /// <summary>
    /// Same rule as the single-file options: whitespace counts as absent, and ".mishgraph.wal" is
    /// appended to the whole database path, extension included.
    /// </summary>
    public string ResolveWalPath()
        => !string.IsNullOrWhiteSpace(WalFilePath)
            ? WalFilePath
            : DatabaseFilePath + ".mishgraph.wal";
}
