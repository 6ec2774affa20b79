using PelraNor.Rdf;
using PelraNor.Schema;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>Opens read views: the live committed state, or a published committed root.</summary>
internal static class GraphLiveReadViewOps
{
    /// <summary>A view of the live state; every call of the view takes the read lock.</summary>
    internal static Result<GraphReadSnapshot> TryOpenReadCommitted(
        ulong committedTxnId,
        LiveGraphEngine engine,
        GraphLiveIndexCoordinator indexes,
        GraphSchemaRegistry schema,
        RdfQuadStore rdf,
        ISparqlServiceClient? sparqlServiceClient,
        ReaderWriterLockSlim liveGate)
    {
        return Result.Success(new GraphReadSnapshot(
            committedTxnId, GraphReadIsolationLevel.ReadCommitted, engine, indexes.Secondary, indexes.Vector,
            indexes.FullText, indexes.Geo, schema, engine.ToCatalog(), rdf, sparqlServiceClient, liveGate));
    }

    /// <summary>
    /// A frozen view of the committed root; a Serializable view also holds the live gate and a probe
    /// of the committed id, so it fails once a newer commit exists.
    /// </summary>
    internal static Result<GraphReadSnapshot> TryOpenFromCommittedRoot(
        GraphReadIsolationLevel isolationLevel,
        GraphCommittedRoot? root,
        ISparqlServiceClient? sparqlServiceClient,
        ReaderWriterLockSlim liveGate,
        Func<ulong> committedTxnIdProbe)
    {
        if (root is null)
        {
            return Result.Error<GraphReadSnapshot>(GraphErrors.Internal("Committed root is not published."));
        }

        var serializable = isolationLevel == GraphReadIsolationLevel.Serializable;
        if (!serializable && isolationLevel != GraphReadIsolationLevel.Snapshot)
        {
            return Result.Error<GraphReadSnapshot>(GraphErrors.Query($"Unsupported isolation level {isolationLevel}."));
        }

        return Result.Success(new GraphReadSnapshot(
            root.LastCommittedTxnId, isolationLevel, root.Engine, root.Secondary, root.Vector, root.FullText, root.Geo,
            root.Schema, root.Catalog, root.Rdf, sparqlServiceClient,
            serializable ? liveGate : null, serializable ? committedTxnIdProbe : null));
    }
}
