/*
 * Extension methods that run read-only queries (index seeks, full-text, geo, vector,
 * recommendations and graph algorithms) against the database's committed root and return the
 * outcome as a Result. Most methods hand a lambda to WithCommittedRoot, which supplies the root
 * and a cancellation token. Some lambdas forward that token to the read operation and others
 * discard it. Overloads that take a ReadOnlySpan instead call TryCaptureCommittedRoot themselves,
 * because a span is a ref struct and cannot be captured by a lambda. Shortest path, centrality,
 * community and min-cut calls go through RecordAlgoAndRun, which records a meter entry before
 * running the query.
 */
using System.Threading;
using PelraNor.Algorithms;
using PelraNor.Diagnostics;
using PelraNor.Geo;
using PelraNor.Query;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Text;
using PelraNor.Vector;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor;

/// <summary>
/// Additional <see cref="PelraNorLiveDatabase"/> helpers that read from the committed root (search, geo, vector).
/// </summary>
public static class PelraNorLiveDatabaseCommittedQueryExtensions
{
    /// <summary>Tries a secondary-index range seek on the committed root (without running explain).</summary>
    public static Result<GraphVertexSeekResult> TrySeekVertices(this PelraNorLiveDatabase db, string labelName,
        GraphIndexSeekSpec seek, CancellationToken cancellationToken = default)
    {
        // The label is checked before any root access, so null throws ArgumentNullException and an
        // empty or whitespace-only name throws ArgumentException. No other method in this class
        // validates its arguments before delegating.
        ArgumentException.ThrowIfNullOrWhiteSpace(labelName);
        // The seek runs directly on the root's Secondary index with the given seek spec. The
        // per-call token from the callback is discarded, so the token reaches WithCommittedRoot
        // but not TrySeek.
        return db.WithCommittedRoot((root, _) => root.Secondary.TrySeek(labelName, seek), cancellationToken);
    }

    /// <summary>Suggests full-text and geo indexes for the committed root.</summary>
    public static Result<GraphSpecializedIndexSuggestionResult> TrySuggestFullTextAndGeoIndexes(this PelraNorLiveDatabase db,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, _) => GraphLiveCommittedReadOps.TrySuggestFullTextAndGeoIndexes(root), cancellationToken);

    /// <summary>Full-text search over string node properties on the committed root.</summary>
    public static Result<GraphFullTextSearchResult> TrySearchFullText(this PelraNorLiveDatabase db, string labelName,
        string propertyFieldName, string query, int limit, GraphFullTextMatchMode matchMode = GraphFullTextMatchMode.AllTokens,
        GraphFullTextRanking ranking = GraphFullTextRanking.TokenCount, GraphBm25Parameters? bm25 = null,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, _) =>
            GraphLiveCommittedReadOps.TrySearchFullText(root, labelName, propertyFieldName, query, limit, matchMode, ranking, bm25), cancellationToken);

    /// <summary>Explain plan for the same full-text path as <see cref="TrySearchFullText"/>.</summary>
    public static Result<GraphExplainPlan> TryExplainFullTextSearch(this PelraNorLiveDatabase db, string labelName,
        string propertyFieldName, string query, int limit, GraphFullTextMatchMode matchMode = GraphFullTextMatchMode.AllTokens,
        GraphFullTextRanking ranking = GraphFullTextRanking.TokenCount, GraphBm25Parameters? bm25 = null,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, _) =>
            GraphLiveCommittedReadOps.TryExplainFullTextSearch(root, labelName, propertyFieldName, query, limit, matchMode, ranking, bm25), cancellationToken);

    /// <summary>Geo search using a query envelope (committed root).</summary>
    public static Result<GraphGeoSearchResult> TrySearchGeo(this PelraNorLiveDatabase db, string labelName,
        string propertyFieldName, LorrovexEnvelope queryBbox, GraphGeoBboxPredicate predicate, int limit,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, _) =>
            GraphLiveCommittedReadOps.TrySearchGeo(root, labelName, propertyFieldName, queryBbox, predicate, limit),
            cancellationToken);

    /// <summary>
    /// Geo search using a WKB geometry query (committed root).
    /// </summary>
    public static Result<GraphGeoSearchResult> TrySearchGeo(this PelraNorLiveDatabase db, string labelName,
        string propertyFieldName, ReadOnlySpan<byte> queryGeometryWkb, GraphGeoBboxPredicate predicate, int limit,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once, here, before the root is captured. The search call
        // below takes no token, so it cannot be cancelled from this method once it has started.
        cancellationToken.ThrowIfCancellationRequested();
        // WithCommittedRoot cannot be used here because queryGeometryWkb is a ReadOnlySpan<byte>,
        // and a ref struct cannot be captured by a lambda. The root is therefore captured
        // directly, and a failed capture is unwrapped through the IsSuccess out-pattern.
        if (!db.TryCaptureCommittedRoot().IsSuccess(out var committedRoot, out var rootErr))
        {
            // When the capture fails, its error is re-wrapped as a failure of the search's own
            // result type. The null-forgiving operator relies on the error being set whenever
            // IsSuccess returns false.
            return Result.Error<GraphGeoSearchResult>(rootErr!);
        }

        // Reaching this line means the capture succeeded, so committedRoot is non-null. The span
        // is passed straight through without being copied into an array.
        return GraphLiveCommittedReadOps.TrySearchGeo(committedRoot!, labelName, propertyFieldName, queryGeometryWkb,
            predicate, limit);
    }

    /// <summary>Explain plan for the same geo path as <see cref="TrySearchGeo(PelraNorLiveDatabase,string,string,LorrovexEnvelope,GraphGeoBboxPredicate,int,CancellationToken)"/>.</summary>
    public static Result<GraphExplainPlan> TryExplainGeoSearch(this PelraNorLiveDatabase db, string labelName,
        string propertyFieldName, LorrovexEnvelope queryBbox, GraphGeoBboxPredicate predicate, int limit,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, _) =>
            GraphLiveCommittedReadOps.TryExplainGeoSearch(root, labelName, propertyFieldName, queryBbox, predicate,
                limit), cancellationToken);

    /// <summary>Explain plan for the WKB-flavored geo path.</summary>
    public static Result<GraphExplainPlan> TryExplainGeoSearch(this PelraNorLiveDatabase db, string labelName,
        string propertyFieldName, ReadOnlySpan<byte> queryGeometryWkb, GraphGeoBboxPredicate predicate, int limit,
        CancellationToken cancellationToken = default)
    {
        // This follows the same manual-capture pattern as the WKB search overload. There is a
        // single up-front cancellation check, and nothing is cancellable after that point.
        cancellationToken.ThrowIfCancellationRequested();
        // The WKB span cannot ride inside a WithCommittedRoot lambda, so the committed root is
        // captured here instead.
        if (!db.TryCaptureCommittedRoot().IsSuccess(out var committedRoot, out var rootErr))
        {
            // The capture error is returned as a failed Result<GraphExplainPlan>, and no explain
            // work is attempted.
            return Result.Error<GraphExplainPlan>(rootErr!);
        }

        // The explain call receives the same arguments as the matching WKB TrySearchGeo call. This
        // lets the plan describe the path that search would take.
        return GraphLiveCommittedReadOps.TryExplainGeoSearch(committedRoot!, labelName, propertyFieldName,
            queryGeometryWkb, predicate, limit);
    }

    /// <summary>Vector top-k similarity search (committed root).</summary>
    public static Result<GraphVectorSearchResult> TrySearchVectorNeighbors(this PelraNorLiveDatabase db,
        string labelName, string propertyFieldName, ReadOnlySpan<float> query, int k,
        CancellationToken cancellationToken = default)
    {
        // The token is checked once before capture. The vector search below is not given the
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        // Only the float-span overload captures manually. The LorrovexCellValue overload below can
        // use WithCommittedRoot because its argument is not a ref struct.
        if (!db.TryCaptureCommittedRoot().IsSuccess(out var committedRoot, out var rootErr))
        {
            // A failure to capture the root is surfaced as the vector search's error, and no
            // similarity work is done.
            return Result.Error<GraphVectorSearchResult>(rootErr!);
        }

        // Because the query is a ReadOnlySpan<float>, it is passed directly here rather than
        // through a WithCommittedRoot closure.
        return GraphLiveCommittedReadOps.TrySearchVectorNeighbors(committedRoot!, labelName, propertyFieldName, query, k);
    }

    /// <summary>Vector top-k from a <see cref="LorrovexCellValue"/> query embedding.</summary>
    public static Result<GraphVectorSearchResult> TrySearchVectorNeighbors(this PelraNorLiveDatabase db,
        string labelName, string propertyFieldName, LorrovexCellValue queryEmbedding, int k,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, _) =>
            GraphLiveCommittedReadOps.TrySearchVectorNeighbors(root, labelName, propertyFieldName, queryEmbedding, k),
            cancellationToken);

    /// <summary>Bounded subgraph around a seed vertex (committed root).</summary>
    public static Result<GraphContextSubgraphResult> TryExtractContextSubgraph(this PelraNorLiveDatabase db,
        ulong seedVertexId, int maxDepth, int maxVertices, string? edgeTypeName = null,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, ct) =>
            GraphLiveCommittedReadOps.TryExtractContextSubgraph(root, seedVertexId, maxDepth, maxVertices, edgeTypeName,
                ct), cancellationToken);

    /// <summary>Content-based recommendation: top-k vertices of a label by embedding similarity.</summary>
    public static Result<GraphRecommendationResult> TryRecommendSimilarVertices(this PelraNorLiveDatabase db,
        string labelName, string propertyFieldName, ulong seedVertexId, int k,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, _) =>
            GraphLiveCommittedReadOps.TryRecommendSimilarVertices(root, labelName, propertyFieldName, seedVertexId, k),
            cancellationToken);

    /// <summary>Recommendation: co-interaction neighbors of a seed.</summary>
    public static Result<GraphRecommendationResult> TryRecommendCoInteracted(this PelraNorLiveDatabase db,
        ulong seedVertexId, string edgeTypeName, int k, CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, _) =>
            GraphLiveCommittedReadOps.TryRecommendCoInteracted(root, seedVertexId, edgeTypeName, k),
            cancellationToken);

    // ---------------- Graph algorithms ----------------

    /// <summary>BFS traversal from a seed vertex.</summary>
    public static Result<GraphBfsResult> TryBreadthFirst(this PelraNorLiveDatabase db, ulong startVertexId,
        int? maxDepth = null, string? edgeTypeName = null, CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, ct) =>
            GraphLiveCommittedReadOps.TryBreadthFirst(root, startVertexId, maxDepth, edgeTypeName, ct),
            cancellationToken);

    /// <summary>Weakly connected components.</summary>
    public static Result<GraphConnectedComponentsResult> TryWeaklyConnectedComponents(this PelraNorLiveDatabase db,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, ct) => GraphLiveCommittedReadOps.TryWeaklyConnectedComponents(root, ct),
            cancellationToken);

    /// <summary>PageRank over the committed graph.</summary>
    public static Result<GraphPageRankResult> TryPageRank(this PelraNorLiveDatabase db,
        double dampingFactor = 0.85, int maxIterations = 20, double tolerance = 1e-6,
        CancellationToken cancellationToken = default) =>
        db.WithCommittedRoot((root, ct) =>
            GraphLiveCommittedReadOps.TryPageRank(root, dampingFactor, maxIterations, tolerance, ct),
            cancellationToken);

    /// <summary>Shortest path between two vertices, optionally weighted by edge type.</summary>
    public static Result<GraphShortestPathResult> TryShortestPath(this PelraNorLiveDatabase db,
        ulong sourceVertexId, ulong targetVertexId, bool weighted = false,
        IReadOnlyDictionary<string, double>? edgeTypeWeights = null, double defaultWeight = 1d,
        CancellationToken cancellationToken = default) =>
        RecordAlgoAndRun(weighted ? "shortest-weighted" : "shortest",
            () => db.WithCommittedRoot((root, ct) =>
                GraphLiveCommittedReadOps.TryShortestPath(root, sourceVertexId, targetVertexId, weighted,
                    edgeTypeWeights, defaultWeight, ct), cancellationToken));

    /// <summary>Degree centrality over the committed graph.</summary>
    public static Result<GraphCentralityResult> TryDegreeCentrality(this PelraNorLiveDatabase db,
        CancellationToken cancellationToken = default) =>
        RecordAlgoAndRun("degree", () => db.WithCommittedRoot((root, ct) =>
            GraphLiveCommittedReadOps.TryDegreeCentrality(root, ct), cancellationToken));

    /// <summary>Sampled betweenness centrality.</summary>
    public static Result<GraphCentralityResult> TryBetweennessCentralitySampled(this PelraNorLiveDatabase db,
        int sampleCount = 32, int? seed = null,
        CancellationToken cancellationToken = default) =>
        RecordAlgoAndRun("betweenness", () => db.WithCommittedRoot((root, ct) =>
            GraphLiveCommittedReadOps.TryBetweennessCentralitySampled(root, sampleCount, seed, ct), cancellationToken));

    /// <summary>Label-propagation community detection.</summary>
    public static Result<GraphCommunityResult> TryLabelPropagationCommunities(this PelraNorLiveDatabase db,
        int maxIterations = 20, int? seed = null,
        CancellationToken cancellationToken = default) =>
        RecordAlgoAndRun("community-lp", () => db.WithCommittedRoot((root, ct) =>
            GraphLiveCommittedReadOps.TryLabelPropagationCommunities(root, maxIterations, seed, ct), cancellationToken));

    /// <summary>Minimum cut between a source and a sink vertex.</summary>
    public static Result<GraphMinCutResult> TryMinCut(this PelraNorLiveDatabase db, ulong sourceVertexId,
        ulong sinkVertexId, IReadOnlyDictionary<string, double>? edgeTypeCapacities = null,
        double defaultCapacity = 1d,
        CancellationToken cancellationToken = default) =>
        RecordAlgoAndRun("mincut", () => db.WithCommittedRoot((root, ct) =>
            GraphLiveCommittedReadOps.TryMinCut(root, sourceVertexId, sinkVertexId, edgeTypeCapacities,
                defaultCapacity, ct), cancellationToken));

    /// <summary>Rejects multi-partition topologies for graph algorithms.</summary>
    public static Result TryRequireSinglePartitionAlgoTopology(this PelraNorLiveDatabase db) =>
        GraphClusterAlgoGate.TryRequireSinglePartition(db.PartitionMap);

    /// <summary>
    /// This wraps an algorithm call so that a meter entry tagged with kind is recorded before the
    /// call runs. For example, TryShortestPath with weighted set to true records
    /// "shortest-weighted", while an unweighted call records "shortest". Only the shortest-path,
    /// degree, betweenness, label-propagation and min-cut entry points use this wrapper. BFS,
    /// weakly connected components and PageRank are not metered here.
    /// </summary>
    private static Result<T> RecordAlgoAndRun<T>(string kind, Func<Result<T>> action)
    {
        // The meter is recorded before the action executes. The count therefore includes calls
        // whose root capture or algorithm later fails, is cancelled or throws.
        GraphEngineMeters.RecordAlgo(kind);
        // The query is deferred behind a Func so that it runs only after the meter entry. Its
        // Result is returned unchanged.
        return action();
    }
}
