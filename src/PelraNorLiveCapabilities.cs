/*
 * Wraps one live graph database behind four focused capability interfaces: transactions,
 * maintenance, cluster administration and index registration. Every public method forwards to the
 * same-named method on the wrapped database with its arguments unchanged and returns that method's
 * result as is. This class adds no locking, validation or state of its own, so all wrappers over
 * one database share that database's state.
 */
using System.Collections.Immutable;
using PelraNor.Diagnostics;
using PelraNor.Storage;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor;

/// <summary>
/// **Live** consumers wire focused capability ports once: transactions, maintenance, cluster RPC,
/// and index catalog.
/// </summary>
public sealed class PelraNorLiveCapabilities :
    IPelraNorTxnHost,
    IPelraNorMaintenance,
    IPelraNorClusterAdmin,
    IPelraNorIndexCatalog
{
    /// <summary>
    /// The only state held; every call reads it, and the constructor guarantees it is non-null.
    /// </summary>
    private readonly PelraNorLiveDatabase _db;

    public PelraNorLiveCapabilities(PelraNorLiveDatabase db)
    {
        // Rejecting null here means none of the forwarding members below can fail with a null
        // dereference on the database.
        ArgumentNullException.ThrowIfNull(db);
        _db = db;
    }

    /// <summary>
    /// Factory equal to the constructor; each call makes a new wrapper, and wrappers over the same
    /// database act on the same data.
    /// </summary>
    public static PelraNorLiveCapabilities For(PelraNorLiveDatabase db) => new(db);

    /// <summary>
    /// The returned id is the value the txnId parameters of the transaction methods below take.
    /// </summary>
    public Result<ulong> TryBeginTxn() => _db.TryBeginTxn();

    /// <summary>
    /// The label ids and property row bytes are spans, so they are passed straight through and
    /// never kept by this wrapper.
    /// </summary>
    public Result TryUpsertVertex(ulong txnId, ulong vertexId, ReadOnlySpan<uint> labelIds, ReadOnlySpan<byte> propertyRowBody) =>
        _db.TryUpsertVertex(txnId, vertexId, labelIds, propertyRowBody);

    /// <summary>
    /// Same target as TryUpsertVertex, but the properties arrive as typed cells rather than one
    /// encoded row body.
    /// </summary>
    public Result TryUpsertVertexCells(ulong txnId, ulong vertexId, ReadOnlySpan<uint> labelIds, ImmutableArray<LorrovexCellValue> cells) =>
        _db.TryUpsertVertexCells(txnId, vertexId, labelIds, cells);

    /// <summary>
    /// An edge is addressed by source, target and edge type id; the delete and cells variants take
    /// the same triple.
    /// </summary>
    public Result TryUpsertEdge(ulong txnId, ulong source, ulong target, uint edgeTypeId) =>
        _db.TryUpsertEdge(txnId, source, target, edgeTypeId);

    public Result TryUpsertEdgeCells(ulong txnId, ulong source, ulong target, uint edgeTypeId, ImmutableArray<LorrovexCellValue> cells) =>
        _db.TryUpsertEdgeCells(txnId, source, target, edgeTypeId, cells);

    public Result TryDeleteVertex(ulong txnId, ulong vertexId) => _db.TryDeleteVertex(txnId, vertexId);

    public Result TryDeleteEdge(ulong txnId, ulong source, ulong target, uint edgeTypeId) =>
        _db.TryDeleteEdge(txnId, source, target, edgeTypeId);

    /// <summary>
    /// TryPrepareTxn and TryCommitPreparedTxn are separate calls, while TryCommitTxn commits
    /// through one call.
    /// </summary>
    public Result TryPrepareTxn(ulong txnId) => _db.TryPrepareTxn(txnId);

    public Result TryCommitTxn(ulong txnId) => _db.TryCommitTxn(txnId);

    public Result TryCommitPreparedTxn(ulong txnId) => _db.TryCommitPreparedTxn(txnId);

    public Result TryAbortTxn(ulong txnId) => _db.TryAbortTxn(txnId);

    public Result TryCheckpoint() => _db.TryCheckpoint();

    public Result<PelraNor.Backup.GraphBackupManifest> TryBackup(string backupRootPath) => _db.TryBackup(backupRootPath);

    public Result<PelraNor.Backup.GraphClusterBackupManifest> TryBackupSharded(string clusterBackupRootPath) =>
        _db.TryBackupSharded(clusterBackupRootPath);

    public Result TryCompactPreparedTxnSidecar() => _db.TryCompactPreparedTxnSidecar();

    /// <summary>
    /// The checkpoint flag defaults to true and is passed through unchanged, as on the other schema
    /// and registration methods.
    /// </summary>
    public Result TryMigrateSchema(IReadOnlyList<PelraNor.Schema.GraphLabelPropertySchema> targetSchemas, bool checkpoint = true) =>
        _db.TryMigrateSchema(targetSchemas, checkpoint);

    public Result TryMigrateEdgeSchema(IReadOnlyList<PelraNor.Schema.GraphEdgePropertySchema> targetEdgeSchemas, bool checkpoint = true) =>
        _db.TryMigrateEdgeSchema(targetEdgeSchemas, checkpoint);

    public Result TryRegisterLabel(string labelName, bool checkpoint = true) => _db.TryRegisterLabel(labelName, checkpoint);

    public Result TryRegisterEdgeType(string edgeTypeName, bool checkpoint = true) =>
        _db.TryRegisterEdgeType(edgeTypeName, checkpoint);

    /// <summary>
    /// A null options value is forwarded as null; the database decides what it means.
    /// </summary>
    public Result<GraphVacuumResult> TryVacuum(GraphVacuumOptions? options = null) => _db.TryVacuum(options);

    public Result<GraphVacuumDoctorReport> TryDoctorVacuumPlan() => _db.TryDoctorVacuumPlan();

    public Result TryAttachClusterRpcTransport(PelraNor.Cluster.IGraphRaftRpcTransport transport) =>
        _db.TryAttachClusterRpcTransport(transport);

    public Result TryAttachRaftPeer(PelraNor.Cluster.GraphRaftPeerRuntime peer) => _db.TryAttachRaftPeer(peer);

    /// <summary>
    /// A null durable log root is forwarded as null as well.
    /// </summary>
    public Result TryEnableRaft(string? durableLogRoot = null) => _db.TryEnableRaft(durableLogRoot);

    public Result TryFailoverPartition(PelraNor.Topology.GraphPartitionId partitionId,
        PelraNor.Topology.GraphNodeId failedLeader) => _db.TryFailoverPartition(partitionId, failedLeader);

    public Result TryApplyRaftState(PelraNor.Cluster.GraphRaftClusterState state) => _db.TryApplyRaftState(state);

    public Result TryRebalancePartition(PelraNor.Topology.GraphPartitionId partitionId,
        IReadOnlyList<string> newReplicaNodeIds) => _db.TryRebalancePartition(partitionId, newReplicaNodeIds);

    public Result TryRegisterVectorIndex(PelraNor.Vector.GraphVectorIndexDescriptor descriptor) =>
        _db.TryRegisterVectorIndex(descriptor);

    public Result TryRegisterFullTextIndex(PelraNor.Text.GraphFullTextIndexDescriptor descriptor) =>
        _db.TryRegisterFullTextIndex(descriptor);

    public Result TryRegisterGeoIndex(PelraNor.Geo.GraphGeoIndexDescriptor descriptor) => _db.TryRegisterGeoIndex(descriptor);
}
