/*
 * Read entry points that take one committed root and pass the matching parts of it to index or
 * algorithm code, adding no logic of their own. Full-text, geo and vector searches go to the
 * root's per-label-and-property index sets. Traversal, path, cut, recommendation and community
 * algorithms receive the root's engine, and also its catalog where edge types are named by string.
 * Because every part comes from one root, a call sees the engine, indexes and catalog of a single
 * commit. A null root is not checked here and fails at the first member access.
 */
using PelraNor.Algorithms;
using PelraNor.Diagnostics;
using PelraNor.Geo;
using PelraNor.Query;
using PelraNor.Text;
using PelraNor.Vector;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>Low-level read helpers that operate over a published <see cref="GraphCommittedRoot"/> (staging-agnostic).</summary>
internal static class GraphLiveCommittedReadOps
{
    /// <summary>
    /// Forwards every argument unchanged to the full-text index set, which does all validation of
    /// label, field, query and limit; its Result is returned as is.
    /// </summary>
    internal static Result<GraphFullTextSearchResult> TrySearchFullText(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        string query,
        int limit,
        GraphFullTextMatchMode matchMode,
        GraphFullTextRanking ranking,
        GraphBm25Parameters bm25)
    {
        return root.FullText.TrySearch(labelName, propertyFieldName, query, limit, matchMode, ranking, bm25);
    }

    /// <summary>
    /// Takes exactly the arguments of TrySearchFullText, so a plan describes the same query that
    /// the search would run.
    /// </summary>
    internal static Result<GraphExplainPlan> TryExplainFullTextSearch(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        string query,
        int limit,
        GraphFullTextMatchMode matchMode,
        GraphFullTextRanking ranking,
        GraphBm25Parameters bm25)
    {
        return root.FullText.TryExplain(labelName, propertyFieldName, query, limit, matchMode, ranking, bm25);
    }

    /// <summary>
    /// Bounding-box overload: the query shape is an envelope, matched using the given predicate.
    /// </summary>
    internal static Result<GraphGeoSearchResult> TrySearchGeo(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        LorrovexEnvelope queryBbox,
        GraphGeoBboxPredicate predicate,
        int limit)
    {
        return root.Geo.TrySearch(labelName, propertyFieldName, queryBbox, predicate, limit);
    }

    /// <summary>
    /// Geometry overload: the query shape arrives as WKB bytes in a span. This method passes the
    /// span straight through and leaves the parsing to the geo index set.
    /// </summary>
    internal static Result<GraphGeoSearchResult> TrySearchGeo(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        ReadOnlySpan<byte> queryGeometryWkb,
        GraphGeoBboxPredicate predicate,
        int limit)
    {
        return root.Geo.TrySearch(labelName, propertyFieldName, queryGeometryWkb, predicate, limit);
    }

    /// <summary>
    /// Explain counterpart of the envelope geo search, with identical arguments.
    /// </summary>
    internal static Result<GraphExplainPlan> TryExplainGeoSearch(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        LorrovexEnvelope queryBbox,
        GraphGeoBboxPredicate predicate,
        int limit)
    {
        return root.Geo.TryExplain(labelName, propertyFieldName, queryBbox, predicate, limit);
    }

    /// <summary>
    /// Explain counterpart of the WKB geo search, with identical arguments.
    /// </summary>
    internal static Result<GraphExplainPlan> TryExplainGeoSearch(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        ReadOnlySpan<byte> queryGeometryWkb,
        GraphGeoBboxPredicate predicate,
        int limit)
    {
        return root.Geo.TryExplain(labelName, propertyFieldName, queryGeometryWkb, predicate, limit);
    }

    /// <summary>
    /// Raw float query vector: asks the vector index of the given label and field for k neighbours.
    /// </summary>
    internal static Result<GraphVectorSearchResult> TrySearchVectorNeighbors(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        ReadOnlySpan<float> query,
        int k)
    {
        return root.Vector.TrySearch(labelName, propertyFieldName, query, k);
    }

    /// <summary>
    /// Overload taking a cell value as the query embedding; turning it into a vector is left to the
    /// vector index set.
    /// </summary>
    internal static Result<GraphVectorSearchResult> TrySearchVectorNeighbors(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        LorrovexCellValue queryEmbedding,
        int k)
    {
        return root.Vector.TrySearch(labelName, propertyFieldName, queryEmbedding, k);
    }

    /// <summary>
    /// Passes both engine and catalog from the root. When the root was built by TryBuild, the
    /// catalog was derived from this same cloned engine, so edge type names resolve against the
    /// state that is traversed.
    /// </summary>
    internal static Result<GraphContextSubgraphResult> TryExtractContextSubgraph(
        GraphCommittedRoot root,
        ulong seedVertexId,
        int maxDepth,
        int maxVertices,
        string edgeTypeName,
        CancellationToken cancellationToken = default)
    {
        return GraphContextSubgraph.TryExtract(
            root.Engine,
            root.Catalog,
            seedVertexId,
            maxDepth,
            maxVertices,
            edgeTypeName,
            cancellationToken);
    }

    /// <summary>
    /// Receives only the vector index set, so neighbours are found without the graph engine or
    /// catalog.
    /// </summary>
    internal static Result<GraphRecommendationResult> TryRecommendSimilarVertices(
        GraphCommittedRoot root,
        string labelName,
        string propertyFieldName,
        ulong seedVertexId,
        int k)
    {
        return GraphRecommendation.TrySimilarVertices(root.Vector, labelName, propertyFieldName, seedVertexId, k);
    }

    /// <summary>
    /// Receives engine and catalog but no vector indexes, so the result depends only on graph data
    /// around the seed and the named edge type.
    /// </summary>
    internal static Result<GraphRecommendationResult> TryRecommendCoInteracted(
        GraphCommittedRoot root,
        ulong seedVertexId,
        string edgeTypeName,
        int k)
    {
        return GraphRecommendation.TryCoInteracted(root.Engine, root.Catalog, seedVertexId, edgeTypeName, k);
    }

    /// <summary>
    /// A null maxDepth or edgeTypeName is passed through as given; what null means is decided by
    /// the traversal code.
    /// </summary>
    internal static Result<GraphBfsResult> TryBreadthFirst(
        GraphCommittedRoot root,
        ulong startVertexId,
        int? maxDepth,
        string? edgeTypeName,
        CancellationToken cancellationToken = default)
    {
        return GraphTraversalAlgorithms.TryBreadthFirst(root.Engine, root.Catalog, startVertexId, maxDepth, edgeTypeName, cancellationToken);
    }

    /// <summary>
    /// Engine-only call with no edge type argument.
    /// </summary>
    internal static Result<GraphConnectedComponentsResult> TryWeaklyConnectedComponents(
        GraphCommittedRoot root,
        CancellationToken cancellationToken = default)
    {
        return GraphTraversalAlgorithms.TryWeaklyConnectedComponents(root.Engine, cancellationToken);
    }

    /// <summary>
    /// This is the only method that reads the schema registry. It combines the registry with the
    /// existing full-text and geo index sets, and it takes no cancellation token.
    /// </summary>
    internal static Result<GraphSpecializedIndexSuggestionResult> TrySuggestFullTextAndGeoIndexes(GraphCommittedRoot root)
    {
        return GraphFtsGeoIndexAdvisor.TrySuggestFromSchema(root.Schema, root.FullText, root.Geo);
    }

    /// <summary>
    /// Damping factor, iteration cap and tolerance go straight through; any range checks are left
    /// to the PageRank code.
    /// </summary>
    internal static Result<GraphPageRankResult> TryPageRank(
        GraphCommittedRoot root,
        double dampingFactor,
        int maxIterations,
        double tolerance,
        CancellationToken cancellationToken = default)
    {
        return GraphPageRank.TryCompute(root.Engine, dampingFactor, maxIterations, tolerance, cancellationToken);
    }

    /// <summary>
    /// Passes engine, catalog and all weighting arguments through in order. The optional weight map
    /// and the default weight are interpreted by the shortest-path code.
    /// </summary>
    internal static Result<GraphShortestPathResult> TryShortestPath(
        GraphCommittedRoot root,
        ulong sourceVertexId,
        ulong targetVertexId,
        bool weighted,
        IReadOnlyDictionary<string, double>? edgeTypeWeights,
        double defaultWeight,
        CancellationToken cancellationToken = default)
    {
        return GraphShortestPath.TryCompute(
            root.Engine,
            root.Catalog,
            sourceVertexId,
            targetVertexId,
            weighted,
            edgeTypeWeights,
            defaultWeight,
            cancellationToken);
    }

    /// <summary>
    /// Engine-only call; the catalog is not needed because no edge type names are involved.
    /// </summary>
    internal static Result<GraphCentralityResult> TryDegreeCentrality(GraphCommittedRoot root, CancellationToken cancellationToken = default)
    {
        return GraphCentrality.TryDegree(root.Engine, cancellationToken);
    }

    /// <summary>
    /// A null seed is passed through unchanged to the sampling code.
    /// </summary>
    internal static Result<GraphCentralityResult> TryBetweennessCentralitySampled(
        GraphCommittedRoot root,
        int sampleCount,
        int? seed,
        CancellationToken cancellationToken = default)
    {
        return GraphCentrality.TryBetweennessSampled(root.Engine, sampleCount, seed, cancellationToken);
    }

    /// <summary>
    /// A null seed is passed through unchanged to the label-propagation code.
    /// </summary>
    internal static Result<GraphCommunityResult> TryLabelPropagationCommunities(
        GraphCommittedRoot root,
        int maxIterations,
        int? seed,
        CancellationToken cancellationToken = default)
    {
        return GraphCommunity.TryLabelPropagation(root.Engine, maxIterations, seed, cancellationToken);
    }

    /// <summary>
    /// Same pattern as TryShortestPath, with capacities in place of weights.
    /// </summary>
    internal static Result<GraphMinCutResult> TryMinCut(
        GraphCommittedRoot root,
        ulong sourceVertexId,
        ulong sinkVertexId,
        IReadOnlyDictionary<string, double>? edgeTypeCapacities,
        double defaultCapacity,
        CancellationToken cancellationToken = default)
    {
        return GraphMinCut.TryCompute(
            root.Engine,
            root.Catalog,
            sourceVertexId,
            sinkVertexId,
            edgeTypeCapacities,
            defaultCapacity,
            cancellationToken);
    }
}
