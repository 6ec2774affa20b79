/*
 * Finishes opening a database by binding its native indexes to the engine from persisted regions
 * and then publishing the first committed root for readers. A failure in either step is turned
 * into a GraphIndexHydrationException, so opening throws instead of returning a Result. Binding
 * must run first because the root is built from db.Peers.Indexes.
 */
namespace PelraNor.Storage;

using Robotico.Result;

/// <summary>
/// Post-open step for native indexes and initial snapshot publish.
/// </summary>
internal static class GraphLiveDatabaseOpenInit
{
    public static void BindIndexesAndPublishRoot(
        PelraNorLiveDatabase db,
        ReadOnlyMemory<byte>? indexPostingsRegion,
        ReadOnlyMemory<byte>? vectorRegion,
        ReadOnlyMemory<byte>? fullTextRegion,
        ReadOnlyMemory<byte>? geoRegion,
        bool preferHydrateIndexes,
        bool rebuildIndexesOnCorruptHydration)
    {
        // A missing region becomes empty memory, so TryBindOnOpen always receives a buffer and
        // never a null.
        var postings = indexPostingsRegion ?? ReadOnlyMemory<byte>.Empty;
        var vectors = vectorRegion ?? ReadOnlyMemory<byte>.Empty;
        var fullText = fullTextRegion ?? ReadOnlyMemory<byte>.Empty;
        var geo = geoRegion ?? ReadOnlyMemory<byte>.Empty;

        var indexBind = db.Peers.Indexes.TryBindOnOpen(
            db.Schema,
            db.Peers.Engine,
            postings,
            vectors,
            fullText,
            geo,
            preferHydrateIndexes,
            rebuildIndexesOnCorruptHydration);
        if (indexBind.IsError(out var indexHydrationError))
        {
            throw new GraphIndexHydrationException(indexHydrationError);
        }

        // Called with the default flags, so neither indexes nor RDF are reused from any earlier
        // root.
        var init = GraphLiveDatabaseTxnKernel.TryPublishCommittedRoot(db);
        if (init.IsError(out var initError))
        {
            throw new GraphIndexHydrationException(initError);
        }
    }
}
