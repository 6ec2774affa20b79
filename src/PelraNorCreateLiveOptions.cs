using PelraNor.Diagnostics;
using PelraNor.Rdf;
using PelraNor.Schema;

namespace PelraNor;

/// <summary>Options for creating a live graph file.</summary>
public sealed class PelraNorCreateLiveOptions
{
    /// <summary>Minimal live create (labels and edge types only). Optional per-label/edge-type property schemas; default empty.</summary>
    public PelraNorCreateLiveOptions(
        string databaseFilePath,
        IReadOnlyList<string> labels,
        IReadOnlyList<string> edgeTypes,
        string? walFilePath = null,
        IReadOnlyList<GraphLabelPropertySchema>? labelSchemas = null,
        ISparqlServiceClient? sparqlServiceClient = null,
        GraphSlowQueryLogOptions? slowQueryLog = null,
        int partitionCount = 1,
        IReadOnlyList<GraphEdgePropertySchema>? edgeSchemas = null)
    {
        // The labels and edge types lists are stored as given, with no null or duplicate checks
        // here.
        DatabaseFilePath = databaseFilePath;
        Labels = labels;
        EdgeTypes = edgeTypes;
        WalFilePath = walFilePath;
        // Null schema lists become empty arrays, so the schema properties are never null.
        LabelSchemas = labelSchemas ?? Array.Empty<GraphLabelPropertySchema>();
        EdgeSchemas = edgeSchemas ?? Array.Empty<GraphEdgePropertySchema>();
        SparqlServiceClient = sparqlServiceClient;
        // A null argument falls back to GraphSlowQueryLogOptions.Default.
        SlowQueryLog = slowQueryLog ?? GraphSlowQueryLogOptions.Default;
        // The partition count is stored without range validation; zero or negative values pass
        // through as given.
        PartitionCount = partitionCount;
    }

    /// <summary>Absolute file path that will hold the <c>.mishgraph</c> live image.</summary>
    public string DatabaseFilePath { get; }

    public IReadOnlyList<string> Labels { get; }

    public IReadOnlyList<string> EdgeTypes { get; }

    /// <summary>
    /// When null, empty or blank, WAL path is <c><see cref="DatabaseFilePath"/> + ".mishgraph.wal"</c>
    /// (file name is exactly the store file name plus <c>.mishgraph.wal</c>).
    /// </summary>
    public string? WalFilePath { get; }

    /// <summary>Optional property schemas per label. Omitted properties use default vertex locators.</summary>
    public IReadOnlyList<GraphLabelPropertySchema> LabelSchemas { get; }

    /// <summary>Optional property schemas per edge type. Omitted properties use non-indexed edge stream read locators.</summary>
    public IReadOnlyList<GraphEdgePropertySchema> EdgeSchemas { get; }

    public ISparqlServiceClient? SparqlServiceClient { get; }

    public GraphSlowQueryLogOptions SlowQueryLog { get; }

    public int PartitionCount { get; }

    /// <summary>
    /// A blank WAL path yields the database path plus ".mishgraph.wal", which matches the naming
    /// that the backup options expect.
    /// </summary>
    public string ResolveWalPath()
        => !string.IsNullOrWhiteSpace(WalFilePath)
            ? WalFilePath
            : DatabaseFilePath + ".mishgraph.wal";
}
