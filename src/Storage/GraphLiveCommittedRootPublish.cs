/*
 * Builds the next committed root from live state. It clones the engine's committed state and takes
 * the index sets either from the previous root or from the coordinator's shared capture. It then
 * takes RDF either from the previous root or as a clone, and derives the catalog from the cloned
 * engine. The schema registry is passed in as given.
 */
using PelraNor.Rdf;
using PelraNor.Schema;
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphLiveCommittedRootPublish
{
    internal static Result<GraphCommittedRoot> TryBuild(
        ulong lastCommittedTxnId,
        LiveGraphEngine engine,
        GraphLiveIndexCoordinator indexes,
        GraphSchemaRegistry schema,
        RdfQuadStore rdf,
        GraphCommittedRoot? previousRoot = null,
        bool reuseIndexes = false,
        bool reuseRdf = false)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(indexes);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(rdf);

        var publishedEngine = engine.CloneCommittedState();
        GraphLiveSecondaryIndexes secondary;
        Vector.GraphLiveVectorIndexes vector;
        Text.GraphLiveFullTextIndexes fullText;
        Geo.GraphLiveGeoIndexes geo;
        // Index sets are reused only when the flag is set and a previous root exists; otherwise
        // the coordinator supplies all four of them.
        if (reuseIndexes && previousRoot is not null)
        {
            secondary = previousRoot.Secondary;
            vector = previousRoot.Vector;
            fullText = previousRoot.FullText;
            geo = previousRoot.Geo;
        }
        else
        {
            indexes.CaptureSharedForPublish(out secondary, out vector, out fullText, out geo);
        }

        // RDF follows the same rule: reuseRdf without a previous root falls back to cloning the
        // live store.
        var publishedRdf = reuseRdf && previousRoot is not null ? previousRoot.Rdf : rdf.Clone();
        return Result.Success<GraphCommittedRoot>(new GraphCommittedRoot(
            lastCommittedTxnId,
            publishedEngine,
            secondary,
            vector,
            fullText,
            geo,
            schema,
            publishedEngine.ToCatalog(),
            publishedRdf));
    }
}
