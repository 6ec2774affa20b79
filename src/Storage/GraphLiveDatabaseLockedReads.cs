/*
 * Each method throws ObjectDisposedException if the database is disposed, takes the read lock on
 * its peers, reads one value and releases the lock in a finally block. The values are a catalog
 * built from the engine, the Raft cluster state, the last committed transaction id and the RDF
 * quad count. Because the release sits in finally, a throw inside the read still frees the lock.
 */
namespace PelraNor.Storage;

using PelraNor.Cluster;
using PelraNor.Format;
using PelraNor.Model;

/// <summary>
/// Thread-safe projections of <see cref="PelraNorLiveDatabase"/> peer fields.
/// </summary>
internal static class GraphLiveDatabaseLockedReads
{
    public static GraphCatalog Catalog(PelraNorLiveDatabase db)
    {
        // The disposal check comes before the lock, so a disposed database throws without touching
        // the lock.
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        db.Peers.Locks.EnterReadLock();
        try
        {
            // The catalog is built while the lock is held, so it is taken from one engine state
            // rather than from pieces read at different times.
            return db.Peers.Engine.ToCatalog();
        }
        finally
        {
            db.Peers.Locks.ExitReadLock();
        }
    }

    public static GraphRaftClusterState RaftState(PelraNorLiveDatabase db)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        db.Peers.Locks.EnterReadLock();
        try
        {
            return db.Peers.Cluster.Raft;
        }
        finally
        {
            db.Peers.Locks.ExitReadLock();
        }
    }

    public static ulong LastCommittedTxnId(PelraNorLiveDatabase db)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        db.Peers.Locks.EnterReadLock();
        try
        {
            return db.Peers.CommittedTxnId;
        }
        finally
        {
            db.Peers.Locks.ExitReadLock();
        }
    }

    public static int RdfQuadCount(PelraNorLiveDatabase db)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        db.Peers.Locks.EnterReadLock();
        try
        {
            return db.Peers.RdfStore.Count;
        }
        finally
        {
            db.Peers.Locks.ExitReadLock();
        }
    }
}
