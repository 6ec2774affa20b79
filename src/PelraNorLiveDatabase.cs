/*
 * Facade over one opened live graph database, holding its header, schema, partition map and file
 * paths. The constructor builds per-instance collaborators (lock gate, index coordinator,
 * transaction participant host, slow-query log, cluster coordinator), bundles them with the file
 * port, WAL, engine and stores into one peers object, then binds indexes and publishes the first
 * committed root. Read members run engine calls inside the shared read lock. The Unlocked members
 * hand off to the transaction kernel without taking any lock themselves, whereas
 * TryApplyRaftCommittedCommands wraps its kernel call in the write lock. Dispose sets a flag and
 * disposes the lock gate.
 */
using System.Collections.Immutable;
using PelraNor;
using PelraNor.Backup;
using PelraNor.Cluster;
using PelraNor.Diagnostics;
using PelraNor.Format;
using PelraNor.Model;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using LorrovexWire;
using LorrovexWire.IO;
using Robotico.Result;

namespace PelraNor;

/// <summary>
/// Opened graph database facade.
/// Slices: reads, txn, maintenance, cluster control.
/// </summary>
public sealed class PelraNorLiveDatabase : IPelraNorDatabase, IDisposable,
    IGraphTxnRpcParticipant, IGraphRaftCommandApplier
{
    /// <summary>
    /// One bundle of every collaborator, exposed to the static helper classes through Peers so they
    /// all share the same engine, WAL, locks and counters.
    /// </summary>
    private readonly GraphLiveFacadePeers _peers;
    private readonly string _walPath;

    private bool _disposed;

    internal PelraNorLiveDatabase(
        string path,
        string walPath,
        IFileAccessPort files,
        GraphWalAppender wal,
        LiveGraphEngine engine,
        GraphFileHeader header,
        GraphSchemaRegistry schemaRegistry,
        RdfQuadStore rdfStore,
        ISparqlServiceClient sparqlServiceClient,
        ReadOnlyMemory<byte>? indexPostingsRegion,
        bool preferHydrateIndexes,
        GraphSlowQueryLogOptions slowQueryLog,
        GraphPartitionMap partitionMap,
        ulong lastCommittedTxnId,
        ReadOnlyMemory<byte>? vectorRegion,
        ReadOnlyMemory<byte>? fullTextRegion,
        ReadOnlyMemory<byte>? geoRegion,
        GraphPreparedTxnStore preparedStore,
        bool rebuildIndexesOnCorruptHydration,
        GraphCoordinatorTxnStore coordinatorStore)
    {
        Path = path;
        _walPath = walPath;
        Header = header;
        Schema = schemaRegistry;
        PartitionMap = partitionMap;

        // Each database gets its own lock gate, index coordinator, participant host, slow-query
        // log and cluster coordinator; none are shared with other instances.
        var locks = new GraphLiveLockGate();
        var indices = new GraphLiveIndexCoordinator();
        var txnParticipant = new GraphTxnParticipantHost(preparedStore);
        var slowQueries = new GraphSlowQueryLog(slowQueryLog);
        var cluster = new GraphLiveClusterCoordinator();

        // NextTxnId starts one past the recovered committed id; for example a last committed id of
        // 41 gives CommittedTxnId 41 and NextTxnId 42.
        _peers = new GraphLiveFacadePeers(
            files,
            wal,
            engine,
            indices,
            txnParticipant,
            coordinatorStore,
            rdfStore,
            sparqlServiceClient,
            slowQueries,
            locks,
            cluster)
        {
            CommittedTxnId = lastCommittedTxnId,
            NextTxnId = lastCommittedTxnId + 1,
        };

        // Runs last, after every field and property above is assigned, so the instance it receives
        // is fully populated when indexes are bound and the root is published.
        GraphLiveDatabaseOpenInit.BindIndexesAndPublishRoot(
            this,
            indexPostingsRegion,
            vectorRegion,
            fullTextRegion,
            geoRegion,
            preferHydrateIndexes,
            rebuildIndexesOnCorruptHydration);
    }

    public string Path { get; }

    /// <summary>
    /// Replaced through SetHeader; readers see whichever header was set most recently.
    /// </summary>
    public GraphFileHeader Header { get; private set; }

    /// <summary>
    /// Computed on each access through the locked-read helper rather than cached.
    /// </summary>
    public GraphCatalog Catalog => GraphLiveDatabaseLockedReads.Catalog(this);

    public string WalPath => _walPath;

    public GraphSchemaRegistry Schema { get; private set; }

    public GraphPartitionMap PartitionMap { get; private set; }

    /// <summary>
    /// Derived from the current PartitionMap, so it follows any SetPartitionMap call.
    /// </summary>
    public GraphNodeId LocalNodeId => PartitionMap.LocalNodeId;

    public GraphRaftClusterState RaftState => GraphLiveDatabaseLockedReads.RaftState(this);

    public ulong LastCommittedTxnId => GraphLiveDatabaseLockedReads.LastCommittedTxnId(this);

    internal GraphLiveFacadePeers Peers => _peers;

    internal void SetHeader(GraphFileHeader header)
    {
        Header = header;
    }

    internal void SetPartitionMap(GraphPartitionMap map)
    {
        PartitionMap = map;
    }

    internal void SetSchema(GraphSchemaRegistry schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        Schema = schema;
    }

    /// <summary>
    /// Set only by Dispose; once true it stays true.
    /// </summary>
    internal bool IsDisposed => _disposed;

    /// <summary>
    /// Takes no lock itself; the committed txn id and next WAL sequence are read at call time and
    /// recorded alongside the main file, WAL and participant sidecar paths.
    /// </summary>
    internal Result<GraphBackupManifest> TryBackupUnlocked(string backupRootPath) =>
        GraphLiveDurabilityOps.TryBackupBundle(
            _peers.Files,
            backupRootPath,
            Path,
            _walPath,
            _peers.Participant.SidecarPath,
            _peers.CommittedTxnId,
            _peers.Wal.NextSequence);

    /// <summary>
    /// Shortcut for TryBeginRead at Snapshot isolation.
    /// </summary>
    public Result<GraphReadSnapshot> TryBeginReadSnapshot() =>
        TryBeginRead(GraphReadIsolationLevel.Snapshot);

    public Result<GraphReadSnapshot> TryBeginRead(GraphReadIsolationLevel isolationLevel) =>
        GraphLiveDatabaseReadViews.TryBeginRead(this, isolationLevel);

    internal Result<GraphCommittedRoot> TryCaptureCommittedRoot() =>
        GraphLiveDatabaseReadViews.TryCaptureCommittedRoot(this);

    /// <summary>
    /// The action receives the committed root and the cancellation token, and its Result is
    /// returned unchanged.
    /// </summary>
    internal Result<T> WithCommittedRoot<T>(
        Func<GraphCommittedRoot, CancellationToken, Result<T>> action,
        CancellationToken cancellationToken = default) =>
        GraphLiveDatabaseReadViews.WithCommittedRoot(this, action, cancellationToken);

    /// <summary>
    /// Forwards to the slow-query log, which is configured from the options given at construction.
    /// </summary>
    internal void TryRecordSlowQuery(GraphQueryLanguage language, string queryText, TimeSpan duration)
    {
        _peers.SlowQueries.TryRecord(language, queryText, duration);
    }

    /// <summary>
    /// These four overloads let callers run either a plain Result or a Result&lt;T&gt; action under
    /// the shared lock gate.
    /// </summary>
    internal Result WithWriteLock(Func<Result> action) => _peers.Locks.WithWriteLock(action);

    internal Result<T> WithWriteLock<T>(Func<Result<T>> action) => _peers.Locks.WithWriteLock(action);

    internal Result WithReadLock(Func<Result> action) => _peers.Locks.WithReadLock(action);

    internal Result<T> WithReadLock<T>(Func<Result<T>> action) => _peers.Locks.WithReadLock(action);

    public int RdfQuadCount => GraphLiveDatabaseLockedReads.RdfQuadCount(this);

    /// <summary>
    /// Always returns a format error without touching the engine or taking a lock, because live
    /// properties are stored per vertex.
    /// </summary>
    public Result<ImmutableArray<LorrovexCellValue>> TryDecodePropertyRegion(LorrovexTypeDescriptor type) =>
        Result.Error<ImmutableArray<LorrovexCellValue>>(
            GraphErrors.Format("Live graph uses per-vertex properties; call TryEnumerateVertices."));

    /// <summary>
    /// A null property type is passed to the engine as is.
    /// </summary>
    public Result<ImmutableArray<GraphVertexView>> TryEnumerateVertices(LorrovexTypeDescriptor? propertyType = null) =>
        WithReadLock(() => Result.Success(_peers.Engine.EnumerateVertices(propertyType)));

    /// <summary>
    /// Uses the engine's AliveVertexCount, whereas TryCountVertexSlots returns VertexCount.
    /// </summary>
    public Result<int> TryCountVertices() => WithReadLock(() => Result.Success(_peers.Engine.AliveVertexCount));

    public Result<int> TryCountVertexSlots() => WithReadLock(() => Result.Success(_peers.Engine.VertexCount));

    public Result<ImmutableArray<GraphEdgeView>> TryEnumerateEdges() =>
        WithReadLock(() => Result.Success(_peers.Engine.EnumerateEdges()));

    /// <summary>
    /// Passing Schema lets the engine return edges with properties; TryEnumerateEdges calls the
    /// overload without it.
    /// </summary>
    public Result<ImmutableArray<GraphEdgeView>> TryEnumerateEdgesWithProperties() =>
        WithReadLock(() => Result.Success(_peers.Engine.EnumerateEdges(Schema)));

    public Result<GraphEdgeView> TryReadEdge(ulong source, ulong target, uint edgeTypeId) =>
        WithReadLock(() => _peers.Engine.TryGetEdgeView(source, target, edgeTypeId, Schema));

    public Result<long> TryCountEdges() => WithReadLock(() => Result.Success(_peers.Engine.AliveEdgeCount));

    public Result TryValidateUniqueIndexes() =>
        WithReadLock(() => _peers.Indexes.Secondary.TryValidateUniqueConstraints());

    /// <summary>
    /// Repeated calls return early, so the lock gate is disposed at most once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _peers.Locks.Dispose();
    }

    internal Result TryPrepareUnlocked() => GraphLiveDatabaseTxnKernel.TryPrepare(this);

    internal Result TryCommitUnlocked(ulong txnId) => GraphLiveDatabaseTxnKernel.TryCommit(this, txnId);

    internal Result TryRecoverCoordinatorCommitDecisionsUnlocked() =>
        GraphLiveDatabaseTxnKernel.TryRecoverCoordinatorCommitDecisions(this);

    internal Result TryApplyLocalCommitUnlocked(
        ulong txnId,
        List<(GraphWalPayloadKind Kind, byte[] Payload)> localFrames,
        ImmutableArray<(GraphPartitionId Partition, ulong Sequence)> dualWrites) =>
        GraphLiveDatabaseTxnKernel.TryApplyLocalCommit(this, txnId, localFrames, dualWrites);

    internal Result TryPublishCommittedRootUnlocked(bool reuseIndexes = false, bool reuseRdf = false) =>
        GraphLiveDatabaseTxnKernel.TryPublishCommittedRoot(this, reuseIndexes, reuseRdf);

    internal Result TryDualWriteRaftUnlocked(ulong txnId, out ImmutableArray<(GraphPartitionId Partition, ulong Sequence)> dualWrites) =>
        GraphLiveDatabaseTxnKernel.TryDualWriteRaft(this, txnId, out dualWrites);

    /// <summary>
    /// The only kernel entry here that takes the write lock itself; it wraps the kernel's unlocked
    /// apply for the given partition.
    /// </summary>
    public Result TryApplyRaftCommittedCommands(GraphPartitionId partitionId) =>
        WithWriteLock(() => GraphLiveDatabaseTxnKernel.TryApplyRaftCommittedCommandsUnlocked(this, partitionId));

    /// <summary>
    /// Prepare, commit and abort requests go straight to the kernel's entry methods; this facade
    /// adds no lock around them.
    /// </summary>
    public Result<GraphTxnPrepareResponse> TryHandleTxnPrepare(GraphTxnPrepareRequest request) =>
        GraphLiveDatabaseTxnKernel.TryHandlePrepareEntry(this, request);

    public Result<GraphTxnCommitResponse> TryHandleTxnCommit(GraphTxnCommitRequest request) =>
        GraphLiveDatabaseTxnKernel.TryHandleCommitEntry(this, request);

    public Result<GraphTxnAbortResponse> TryHandleTxnAbort(GraphTxnAbortRequest request) =>
        GraphLiveDatabaseTxnKernel.TryHandleAbortEntry(this, request);
}
