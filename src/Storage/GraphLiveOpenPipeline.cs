/*
 * Builds the live database's open context from one in-memory read of the primary file, returning
 * the first error any step reports. Edge properties are hydrated against the primary before WAL
 * replay changes the engine. The WAL appender opens after replay, and the index regions are sliced
 * from the same primary bytes. Whether to hydrate indexes depends on the appender's next sequence.
 * Missing partition maps are created, and the prepared and coordinator sidecars are opened from
 * paths derived from the database path.
 */
using LorrovexWire.IO;
using PelraNor.Format;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// Loads a store for the live database: header, engine, RDF, edge properties, WAL replay, index
/// regions, partition map and both transaction sidecars, in that order.
/// </summary>
internal static class GraphLiveOpenPipeline
{
    internal static Result<GraphLiveOpenContext> TryLoad(PelraNorLiveOpenOptions options, IFileAccessPort files)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(files);
        var path = options.DatabaseFilePath;
        // A blank or whitespace path is rejected before any file access.
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result.Error<GraphLiveOpenContext>(GraphErrors.Path("Database path is required."));
        }

        var walPath = options.ResolveWalPath();
        byte[] primary;
        try
        {
            // A missing store gets its own error code rather than an IO error.
            if (!files.FileExists(path))
            {
                return Result.Error<GraphLiveOpenContext>(GraphErrors.Of("MGR_NOT_FOUND", "Graph store not found: " + path));
            }

            // The whole store is read once. The header, engine, RDF, edge-property and region
            // loaders all read this one array.
            primary = files.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Error<GraphLiveOpenContext>(GraphErrors.Io(ex.Message));
        }

        // Each step in this chain runs only if the previous ones succeeded, and they share one
        // error variable. The replay returns the last committed transaction id, which ends up in
        // the context.
        if (!GraphFileHeader.TryParse(primary).IsSuccess(out var header, out var error) ||
            !LiveGraphEngine.TryLoadFromPrimary(primary).IsSuccess(out var engine, out error) ||
            !GraphPrimaryRegionLoader.TryLoadRdf(header, primary).IsSuccess(out var rdf, out error) ||
            // Edge bags refer to edges of the primary that later WAL deletes may remove, so they
            // load before the replay.
            !GraphLiveEdgePropertyResolver.TryResolveAndHydrate(options.SchemaRegistry, options.SchemaRegistry, header, primary, engine).IsSuccess(out var schema, out error) ||
            !GraphWalReplayEngine.TryReplay(files, walPath, engine, rdf).IsSuccess(out var lastCommittedTxnId, out error) ||
            !GraphWalAppender.TryOpen(files, walPath).IsSuccess(out var wal, out error) ||
            !GraphPrimaryRegionLoader.TryLoadIndexPostings(header, primary).IsSuccess(out var postings, out error) ||
            !GraphPrimaryRegionLoader.TryLoadVector(header, primary).IsSuccess(out var vector, out error) ||
            !GraphPrimaryRegionLoader.TryLoadFullText(header, primary).IsSuccess(out var fullText, out error) ||
            !GraphPrimaryRegionLoader.TryLoadGeo(header, primary).IsSuccess(out var geo, out error))
        {
            return Result.Error<GraphLiveOpenContext>(error);
        }

        // Nothing logged since the last checkpoint means the saved index regions match the engine.
        var preferHydrate = wal.NextSequence == 1;
        // The || short-circuits, so TryCreate runs only when the options supply no partition map.
        var partitionMap = options.PartitionMap;
        if ((partitionMap is null && !GraphPartitionMap.TryCreate(1, "local").IsSuccess(out partitionMap, out error)) ||
            !GraphPreparedTxnStore.TryOpen(files, GraphPreparedTxnStore.ResolvePath(path)).IsSuccess(out var preparedStore, out error) ||
            !GraphCoordinatorTxnStore.TryOpen(files, GraphCoordinatorTxnStore.ResolvePath(path)).IsSuccess(out var coordinatorStore, out error))
        {
            return Result.Error<GraphLiveOpenContext>(error!);
        }

        // Optional regions and postings are passed on as loaded, and index binding happens later
        // from this context.
        return Result.Success(new GraphLiveOpenContext(
            path, walPath, files, wal, engine, header, schema, rdf, options.SparqlServiceClient, postings, preferHydrate,
            options.SlowQueryLog, partitionMap!, lastCommittedTxnId, vector, fullText, geo, preparedStore,
            options.RebuildIndexesOnCorruptHydration, coordinatorStore));
    }
}
