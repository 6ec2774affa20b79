/*
 * Opens read snapshots and hands out the committed root, reading peer state under the database's
 * read lock. ReadCommitted views are built from the live engine, indexes, schema and RDF store at
 * the current committed id. All other isolation levels start from the published committed root.
 * WithCommittedRoot captures the root under the lock and then runs the caller's action on that
 * captured reference.
 */
namespace PelraNor.Storage;

using PelraNor;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// Read snapshot and committed root capture for the live graph engine.
/// </summary>
internal static class GraphLiveDatabaseReadViews
{
    public static Result<GraphReadSnapshot> TryBeginRead(
        PelraNorLiveDatabase db,
        GraphReadIsolationLevel isolationLevel)
    {
        // Only ReadCommitted reads live peer state; every other level goes to the branch below.
        if (isolationLevel == GraphReadIsolationLevel.ReadCommitted)
        {
            return db.WithReadLock(() =>
                GraphLiveReadViewOps.TryOpenReadCommitted(
                    db.Peers.CommittedTxnId,
                    db.Peers.Engine,
                    db.Peers.Indexes,
                    db.Schema,
                    db.Peers.RdfStore,
                    db.Peers.SparqlServiceClient,
                    db.Peers.Gate));
        }

        // The committed id is passed as a delegate, so the callee reads the field when it invokes
        // it, not at this point.
        return db.WithReadLock(() =>
            GraphLiveReadViewOps.TryOpenFromCommittedRoot(
                isolationLevel,
                db.Peers.CommittedRoot,
                db.Peers.SparqlServiceClient,
                db.Peers.Gate,
                () => db.Peers.CommittedTxnId));
    }

    public static Result<GraphCommittedRoot> TryCaptureCommittedRoot(PelraNorLiveDatabase db)
    {
        return db.WithReadLock(() =>
        {
            // The root is null until something publishes it, for example the open step that binds
            // indexes; callers get an Internal error instead of a null.
            if (db.Peers.CommittedRoot == null)
            {
                return Result.Error<GraphCommittedRoot>(GraphErrors.Internal("Committed root is not published."));
            }

            return Result.Success(db.Peers.CommittedRoot);
        });
    }

    public static Result<T> WithCommittedRoot<T>(
        PelraNorLiveDatabase db,
        Func<GraphCommittedRoot, CancellationToken, Result<T>> action,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        cancellationToken.ThrowIfCancellationRequested();

        var rootResult = TryCaptureCommittedRoot(db);
        if (rootResult.IsSuccess(out var committedRoot, out var error))
        {
            // The action runs outside the read lock on the captured reference. A root published
            // later replaces the field but not this local.
            return action(committedRoot, cancellationToken);
        }

        return Result.Error<T>(error);
    }
}
