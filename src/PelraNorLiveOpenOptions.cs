using PelraNor.Diagnostics;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Topology;

namespace PelraNor;

/// <summary>Options for opening a live graph database session.</summary>
public sealed class PelraNorLiveOpenOptions
{
    /// <summary>
    /// Live database open options.
    /// </summary>
    /// <param name="databaseFilePath">Logical graph database file.</param>
    /// <param name="walFilePath">Append-only WAL sidecar path (defaults to `databaseFilePath + ".mishgraph.wal"`).</param>
    /// <param name="schemaRegistry">Optional label/edge schema for typed properties.</param>
    /// <param name="sparqlServiceClient">Optional remote SPARQL endpoint for `SERVICE` patterns.</param>
    /// <param name="slowQueryLog">Slow-query and plan logging options.</param>
    /// <param name="partitionMap">Partition topology configuration.</param>
    /// <param name="rebuildIndexesOnCorruptHydration">
    /// When true, reconstruct index overlays from WAL if the durable index payloads cannot be hydrated.
    /// </param>
    public PelraNorLiveOpenOptions(
        string databaseFilePath,
        string walFilePath = null,
        GraphSchemaRegistry schemaRegistry = null,
        ISparqlServiceClient sparqlServiceClient = null,
        GraphSlowQueryLogOptions slowQueryLog = null,
        GraphPartitionMap partitionMap = null,
        bool rebuildIndexesOnCorruptHydration = false)
    {
        DatabaseFilePath = databaseFilePath;
        WalFilePath = walFilePath;
        // A missing schema or slow-query setting falls back to the shared defaults, so the
        // properties are never null; the partition map may stay null.
        SchemaRegistry = schemaRegistry ?? GraphSchemaRegistry.Empty;
        SparqlServiceClient = sparqlServiceClient;
        SlowQueryLog = slowQueryLog ?? GraphSlowQueryLogOptions.Default;
        PartitionMap = partitionMap;
        RebuildIndexesOnCorruptHydration = rebuildIndexesOnCorruptHydration;
    }

    /// <summary>Logical `.mishgraph` database path.</summary>
    public string DatabaseFilePath {
        get;
    }

    /// <summary>WAL sidecar path; defaults to `{DatabaseFilePath}.mishgraph.wal` when empty.</summary>
    public string WalFilePath {
        get;
    }

    /// <summary>Label and edge schema for typed property encoding.</summary>
    public GraphSchemaRegistry SchemaRegistry {
        get;
    }

    /// <summary>Optional SPARQL SERVICE client.</summary>
    public ISparqlServiceClient SparqlServiceClient {
        get;
    }

    /// <summary>Slow query and plan logging configuration.</summary>
    public GraphSlowQueryLogOptions SlowQueryLog {
        get;
    }

    /// <summary>Partition topology for routing and cross-partition planning.</summary>
    public GraphPartitionMap PartitionMap {
        get;
    }

    /// <summary>When true, rebuild indexes from WAL data if the durable index region fails to hydrate.</summary>
    public bool RebuildIndexesOnCorruptHydration {
        get;
    }

    /// <summary>Resolves the configured WAL path or the default sidecar next to the database file.</summary>
    /// <returns>Absolute or relative WAL file path used when the store is opened.</returns>
    public string ResolveWalPath()
    {
        // A blank or whitespace WAL path counts as not set.
        if (!string.IsNullOrWhiteSpace(WalFilePath))
        {
            return WalFilePath;
        }

        // The suffix is appended to the full database path, so "g.mishgraph" gives
        // "g.mishgraph.mishgraph.wal".
        return DatabaseFilePath + ".mishgraph.wal";
    }
}
