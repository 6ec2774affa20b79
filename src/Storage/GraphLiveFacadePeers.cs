/*
 * Holds the shared services and the mutable transaction state of one live graph instance, all
 * supplied once through the primary constructor. Service members are get-only and fixed for the
 * object's lifetime. OpenTxn, CommittedRoot, NextTxnId and CommittedTxnId are settable and carry
 * state from one operation to the next.
 */
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Diagnostics;
using PelraNor.Rdf;
using PelraNor.Wal;

namespace PelraNor.Storage;

/// <summary>Internal wiring peers for the live graph facade.</summary>
internal sealed class GraphLiveFacadePeers(
    IFileAccessPort files,
    GraphWalAppender wal,
    LiveGraphEngine engine,
    GraphLiveIndexCoordinator indexes,
    GraphTxnParticipantHost participant,
    GraphCoordinatorTxnStore coordinatorStore,
    RdfQuadStore rdf,
    ISparqlServiceClient sparqlServiceClient,
    GraphSlowQueryLog slowQueries,
    GraphLiveLockGate locks,
    GraphLiveClusterCoordinator cluster)
{
    internal IFileAccessPort Files { get; } = files;

    internal GraphWalAppender Wal { get; } = wal;

    internal LiveGraphEngine Engine { get; } = engine;

    internal GraphLiveIndexCoordinator Indexes { get; } = indexes;

    /// <summary>
    /// Starts null because the constructor does not set it; it is settable, unlike the services
    /// around it.
    /// </summary>
    internal GraphLiveOpenTxn? OpenTxn { get; set; }

    internal GraphTxnParticipantHost Participant { get; } = participant;

    internal GraphCoordinatorTxnStore CoordinatorStore { get; } = coordinatorStore;

    internal RdfQuadStore RdfStore { get; } = rdf;

    internal ISparqlServiceClient SparqlServiceClient { get; } = sparqlServiceClient;

    internal GraphSlowQueryLog SlowQueries { get; } = slowQueries;

    internal GraphCommittedRoot? CommittedRoot { get; set; }

    /// <summary>
    /// Not set by the constructor, so it starts at zero until a caller assigns it.
    /// </summary>
    internal ulong NextTxnId { get; set; }

    /// <summary>
    /// Also starts at zero, and is kept separately from NextTxnId.
    /// </summary>
    internal ulong CommittedTxnId { get; set; }

    internal GraphLiveLockGate Locks { get; } = locks;

    /// <summary>
    /// Reads through Locks on every access, so it is the same lock object that the gate exposes,
    /// not a second lock.
    /// </summary>
    internal ReaderWriterLockSlim Gate => Locks.Slim;

    internal GraphLiveClusterCoordinator Cluster { get; } = cluster;
}
