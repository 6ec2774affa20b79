/*
 * Wraps the live engine, its secondary, vector, full-text and geo indexes, the schema and the RDF
 * store behind read-only calls whose locking depends on the isolation level fixed at construction.
 * Each public query checks the disposed flag, then hands a lambda to WithCommittedRead, which
 * either runs it directly when no gate is bound or runs it inside a reader lock, adding an epoch
 * comparison for Serializable. The constructor enforces which of gate and probe each level
 * carries, so WithCommittedRead can rely on that pairing.
 */
using System.Collections.Immutable;
using System.Threading;
using PelraNor.Algorithms;
using PelraNor.Diagnostics;
using PelraNor.Geo;
using PelraNor.Model;
using PelraNor.Query;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Text;
using PelraNor.Vector;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor;

/// <summary>
/// Read-only view over a <b>live</b> PelraNor session.
/// </summary>
/// <remarks>
/// <para>
/// <b>ReadCommitted</b> and <b>Serializable</b> hold a live <b>reader</b> lock for each operation (operation granularity).
/// A writer transaction must not commit while any read view operation is actively touching in-memory live state.
/// </para>
/// <para>
/// <b>Serializable</b> additionally enforces that no transaction has committed after this view was materialized; if the committed-transaction epoch
/// advances, subsequent calls fail with <see cref="GraphErrors.Serialization"/>
/// (re-open a view to continue). This is a writer-freeze style conflict check, not SQL <c>SERIALIZABLE</c> key-range / predicate locking.
/// </para>
/// <para>
/// <b>Snapshot</b> instances never consult the live writer lock.
/// Use <see cref="SnapshotTxnId"/> as a stable epoch hint for long-lived callers.
/// </para>
/// </remarks>
public sealed class GraphReadSnapshot : IDisposable
{
    private readonly LiveGraphEngine _engine;
    private readonly GraphLiveSecondaryIndexes _indexes;
    private readonly GraphLiveVectorIndexes _vectorIndexes;
    private readonly GraphLiveFullTextIndexes _fullTextIndexes;
    private readonly GraphLiveGeoIndexes _geoIndexes;
    private readonly GraphSchemaRegistry _schema;
    private readonly RdfQuadStore _rdf;
    private readonly ISparqlServiceClient? _sparqlServiceClient;
    /// <summary>
    /// Null for Snapshot views, which makes WithCommittedRead skip locking entirely; the
    /// constructor requires it for ReadCommitted and Serializable.
    /// </summary>
    private readonly ReaderWriterLockSlim? _liveGate;
    /// <summary>
    /// Returns the latest committed transaction id; bound only for Serializable and compared
    /// against SnapshotTxnId on every call.
    /// </summary>
    private readonly Func<ulong>? _committedTxnIdProbe;
    /// <summary>
    /// Set by Dispose and checked at the start of each public query method; nothing resets it.
    /// </summary>
    private bool _disposed;

    internal GraphReadSnapshot(
        ulong snapshotTxnId,
        GraphReadIsolationLevel isolationLevel,
        LiveGraphEngine engine,
        GraphLiveSecondaryIndexes indexes,
        GraphLiveVectorIndexes vectorIndexes,
        GraphLiveFullTextIndexes fullTextIndexes,
        GraphLiveGeoIndexes geoIndexes,
        GraphSchemaRegistry schema,
        GraphCatalog catalog,
        RdfQuadStore rdf,
        ISparqlServiceClient? sparqlServiceClient = null,
        ReaderWriterLockSlim? liveGate = null,
        Func<ulong>? committedTxnIdProbe = null)
    {
        // The four checks form a matrix: ReadCommitted needs a gate and no probe, Serializable
        // needs both, Snapshot needs neither. For example, Serializable with a gate but a null
        // probe is rejected here, which is what lets WithCommittedRead call the probe with the
        // null-forgiving operator.
        if (isolationLevel == GraphReadIsolationLevel.ReadCommitted && liveGate is null)
            throw new ArgumentException("ReadCommitted requires a live reader lock.", nameof(liveGate));

        if (isolationLevel == GraphReadIsolationLevel.Serializable
            && (liveGate is null || committedTxnIdProbe is null))
            throw new ArgumentException(
                "Serializable requires a live reader lock and committed-txn probe.",
                nameof(liveGate));

        if (isolationLevel == GraphReadIsolationLevel.Snapshot
            && (liveGate is not null || committedTxnIdProbe is not null))
            throw new ArgumentException(
                "Snapshot views must not bind a live gate or epoch probe.",
                liveGate is not null ? nameof(liveGate) : nameof(committedTxnIdProbe));

        if (isolationLevel == GraphReadIsolationLevel.ReadCommitted && committedTxnIdProbe is not null)
            throw new ArgumentException(
                "ReadCommitted must not bind a committed-txn probe.",
                nameof(committedTxnIdProbe));

        SnapshotTxnId = snapshotTxnId;
        IsolationLevel = isolationLevel;
        _engine = engine;
        _indexes = indexes;
        _vectorIndexes = vectorIndexes;
        _fullTextIndexes = fullTextIndexes;
        _geoIndexes = geoIndexes;
        _schema = schema;
        Catalog = catalog;
        _rdf = rdf;
        _sparqlServiceClient = sparqlServiceClient;
        _liveGate = liveGate;
        _committedTxnIdProbe = committedTxnIdProbe;
    }

    /// <summary>Transaction id visible to this snapshot (monotonic per commit).</summary>
    public ulong SnapshotTxnId { get; }

    public GraphReadIsolationLevel IsolationLevel { get; }

    public GraphCatalog Catalog { get; }

    /// <summary>
    /// The enumeration runs inside the read window, so the immutable array is built while the lock
    /// is held; the lambda ignores the token because the engine call takes none.
    /// </summary>
    public Result<ImmutableArray<GraphVertexView>> TryEnumerateVertices(LorrovexTypeDescriptor? propertyType = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(_ => Result.Success(_engine.EnumerateVertices(propertyType)));
    }

    public Result<ImmutableArray<GraphEdgeView>> TryEnumerateEdges()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(_ => Result.Success(_engine.EnumerateEdges()));
    }

    /// <summary>Predicate / index seek or label scan over the live secondary indexes.</summary>
    public Result<GraphVertexSeekResult> TrySeekVertices(string labelName, GraphIndexSeekSpec seek)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Validated before the lock is taken, so a blank label throws ArgumentException instead of
        // returning an error result; the seek spec is passed through unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(labelName);
        return WithCommittedRead(
            _ => _indexes.TrySeek(labelName, seek));
    }

    /// <summary>
    /// Schema, full-text and geo index state are all read within one reader window.
    /// </summary>
    public Result<GraphSpecializedIndexSuggestionResult> TrySuggestFullTextAndGeoIndexes()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            _ => GraphFtsGeoIndexAdvisor.TrySuggestFromSchema(_schema, _fullTextIndexes, _geoIndexes));
    }

    public Result<GraphVectorSearchResult> TrySearchVectorNeighbors(
        string labelName,
        string propertyFieldName,
        ReadOnlySpan<float> query,
        int k)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A ReadOnlySpan is a ref struct and cannot be captured by the lambda, so the query vector
        // is copied to an array first; the copy also keeps later changes to the caller's buffer
        // out of the search.
        var queryCopy = query.ToArray();
        return WithCommittedRead(_ => _vectorIndexes.TrySearch(labelName, propertyFieldName, queryCopy, k));
    }

    public Result<GraphFullTextSearchResult> TrySearchFullText(
        string labelName,
        string propertyFieldName,
        string query,
        int limit,
        GraphFullTextMatchMode matchMode = GraphFullTextMatchMode.AllTokens,
        GraphFullTextRanking ranking = GraphFullTextRanking.TokenCount,
        GraphBm25Parameters? bm25 = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            _ => _fullTextIndexes.TrySearch(labelName, propertyFieldName, query, limit, matchMode, ranking, bm25));
    }

    public Result<GraphExplainPlan> TryExplainFullTextSearch(
        string labelName,
        string propertyFieldName,
        string query,
        int limit,
        GraphFullTextMatchMode matchMode = GraphFullTextMatchMode.AllTokens,
        GraphFullTextRanking ranking = GraphFullTextRanking.TokenCount,
        GraphBm25Parameters? bm25 = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            _ => _fullTextIndexes.TryExplain(labelName, propertyFieldName, query, limit, matchMode, ranking, bm25));
    }

    public Result<GraphGeoSearchResult> TrySearchGeo(
        string labelName,
        string propertyFieldName,
        LorrovexEnvelope queryBbox,
        GraphGeoBboxPredicate predicate,
        int limit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            _ => _geoIndexes.TrySearch(labelName, propertyFieldName, queryBbox, predicate, limit));
    }

    /// <summary>
    /// Runs a geo query using the WKB of the query shape (e.g., a Polygon).
    /// The shape bytes are copied before the read runs.
    /// </summary>
    public Result<GraphGeoSearchResult> TrySearchGeo(
        string labelName,
        string propertyFieldName,
        ReadOnlySpan<byte> queryGeometryWkb,
        GraphGeoBboxPredicate predicate,
        int limit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Same span-to-array copy as the vector search, needed because the WKB bytes are used
        // inside the deferred lambda.
        var wkbCopy = queryGeometryWkb.ToArray();
        return WithCommittedRead(
            _ => _geoIndexes.TrySearch(labelName, propertyFieldName, wkbCopy, predicate, limit));
    }

    public Result<GraphExplainPlan> TryExplainGeoSearch(
        string labelName,
        string propertyFieldName,
        LorrovexEnvelope queryBbox,
        GraphGeoBboxPredicate predicate,
        int limit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            _ => _geoIndexes.TryExplain(labelName, propertyFieldName, queryBbox, predicate, limit));
    }

    /// <summary>
    /// Dry-runs a geo query using the given query-shape WKB (same routing behavior as <see cref="TrySearchGeo(string,string,ReadOnlySpan{byte},GraphGeoBboxPredicate,int)"/>).
    /// </summary>
    public Result<GraphExplainPlan> TryExplainGeoSearch(
        string labelName,
        string propertyFieldName,
        ReadOnlySpan<byte> queryGeometryWkb,
        GraphGeoBboxPredicate predicate,
        int limit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Copied for the same reason as in the WKB search overload, so the explain sees the same
        // bytes the caller passed.
        var wkbCopy = queryGeometryWkb.ToArray();
        return WithCommittedRead(
            _ => _geoIndexes.TryExplain(labelName, propertyFieldName, wkbCopy, predicate, limit));
    }

    /// <summary>
    /// Traversal methods forward the lambda's token, so the algorithm itself can observe
    /// cancellation while it runs under the lock; the token is also checked once before the lock is
    /// taken.
    /// </summary>
    public Result<GraphContextSubgraphResult> TryExtractContextSubgraph(
        ulong seedVertexId,
        int maxDepth,
        int maxVertices,
        string? edgeTypeName = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphContextSubgraph.TryExtract(_engine, Catalog, seedVertexId, maxDepth, maxVertices, edgeTypeName, ct),
            cancellationToken);
    }

    public Result<GraphBfsResult> TryBreadthFirst(
        ulong startVertexId,
        int? maxDepth = null,
        string? edgeTypeName = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphTraversalAlgorithms.TryBreadthFirst(_engine, Catalog, startVertexId, maxDepth, edgeTypeName, ct),
            cancellationToken);
    }

    public Result<GraphConnectedComponentsResult> TryWeaklyConnectedComponents(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphTraversalAlgorithms.TryWeaklyConnectedComponents(_engine, ct),
            cancellationToken);
    }

    /// <summary>
    /// Defaults of 0.85 damping, 20 iterations and 1e-6 tolerance are forwarded unchanged; this
    /// method does no range checking of its own.
    /// </summary>
    public Result<GraphPageRankResult> TryPageRank(
        double dampingFactor = 0.85,
        int maxIterations = 20,
        double tolerance = 1e-6,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphPageRank.TryCompute(_engine, dampingFactor, maxIterations, tolerance, ct),
            cancellationToken);
    }

    public Result<GraphShortestPathResult> TryShortestPath(
        ulong sourceVertexId,
        ulong targetVertexId,
        bool weighted = false,
        IReadOnlyDictionary<string, double>? edgeTypeWeights = null,
        double defaultWeight = 1.0,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphShortestPath.TryCompute(
                _engine,
                Catalog,
                sourceVertexId,
                targetVertexId,
                weighted,
                edgeTypeWeights,
                defaultWeight,
                ct),
            cancellationToken);
    }

    public Result<GraphCentralityResult> TryDegreeCentrality(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphCentrality.TryDegree(_engine, ct),
            cancellationToken);
    }

    /// <summary>
    /// sampleCount and seed are forwarded as given; a null seed is passed through rather than
    /// replaced here.
    /// </summary>
    public Result<GraphCentralityResult> TryBetweennessCentralitySampled(
        int sampleCount = 32,
        int? seed = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphCentrality.TryBetweennessSampled(_engine, sampleCount, seed, ct),
            cancellationToken);
    }

    public Result<GraphCommunityResult> TryLabelPropagationCommunities(
        int maxIterations = 20,
        int? seed = null,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphCommunity.TryLabelPropagation(_engine, maxIterations, seed, ct),
            cancellationToken);
    }

    public Result<GraphMinCutResult> TryMinCut(
        ulong sourceVertexId,
        ulong sinkVertexId,
        IReadOnlyDictionary<string, double>? edgeTypeCapacities = null,
        double defaultCapacity = 1.0,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return WithCommittedRead(
            ct => GraphMinCut.TryCompute(
                _engine,
                Catalog,
                sourceVertexId,
                sinkVertexId,
                edgeTypeCapacities,
                defaultCapacity,
                ct),
            cancellationToken);
    }

    /// <summary>
    /// The public and internal schema accessors both return the same instance held in _schema.
    /// </summary>
    public GraphSchemaRegistry Schema => _schema;

    internal LiveGraphEngine Engine => _engine;

    internal GraphLiveSecondaryIndexes SecondaryIndexes => _indexes;

    internal GraphSchemaRegistry SchemaRegistry => _schema;

    internal RdfQuadStore RdfStore => _rdf;

    internal ISparqlServiceClient? SparqlServiceClient => _sparqlServiceClient;

    /// <summary>
    /// Lets callers holding a parameterless action reuse the same gate and Serializable epoch
    /// check; the action does not receive the token, which is checked only before entry.
    /// </summary>
    internal Result<T> WithCommittedReadForLanguages<T>(Func<Result<T>> action, CancellationToken cancellationToken = default)
        => WithCommittedRead(_ => action(), cancellationToken);

    /// <summary>
    /// Only marks the view; it does not touch the engine, the indexes or the gate, and no lock
    /// outlives a single WithCommittedRead call.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
    }

    private Result<T> WithCommittedRead<T>(Func<CancellationToken, Result<T>> action, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once up front; after the lock is taken, only the action itself
        // can react to the token.
        cancellationToken.ThrowIfCancellationRequested();
        // Snapshot views have no gate, so the action runs with no locking and no epoch check.
        if (_liveGate is null)
            return action(cancellationToken);

        if (IsolationLevel == GraphReadIsolationLevel.Serializable)
        {
            // The lock is taken before the probe so the epoch comparison and the action share the
            // same reader window. Example: with SnapshotTxnId 42, a probe of 42 runs the action,
            // while 43 returns a Serialization error without running it, and later calls fail the
            // same way while the probe stays above 42.
            _liveGate.EnterReadLock();
            try
            {
                // Strictly greater: an equal value means no commit since the view was made. The
                // probe is non-null here because the constructor requires it for Serializable.
                if (_committedTxnIdProbe!() > SnapshotTxnId)
                    return Result.Error<T>(
                        GraphErrors.Serialization(
                            "Serializable read view observed a newer committed transaction. Re-open the view to continue."));

                return action(cancellationToken);
            }
            finally
            {
                // Releases the read lock on the early error return, on success and when the action
                // throws.
                _liveGate.ExitReadLock();
            }
        }

        // ReadCommitted path: same reader lock but no epoch check, so a commit between two calls
        // is visible to the later call.
        _liveGate.EnterReadLock();
        try
        {
            return action(cancellationToken);
        }
        finally
        {
            _liveGate.ExitReadLock();
        }
    }
}
