/*
 * Exposes cluster and partition operations on a live database as extension methods: attaching an
 * RPC transport or Raft peers, enabling Raft, failover, applying Raft state, rebalancing, and
 * resolving vertex or edge partitions. Mutating calls delegate to the database's cluster peer
 * under the write lock. The two resolve methods only check disposal and read the partition map
 * without locking. TryIsLocalLeader takes the read lock because it combines the partition map with
 * Raft state.
 */
using System.Collections.Immutable;
using Robotico.Result;
using PelraNor.Cluster;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor;
using PelraNor.Diagnostics;

namespace PelraNor;

public static class PelraNorLiveDatabaseClusterExtensions
{
    /// <summary>
    /// The transport is attached first, and coordinator commit decisions are then recovered in the
    /// same locked section. If recovery fails, the transport stays attached and the recovery error
    /// is returned.
    /// </summary>
    public static Result TryAttachClusterRpcTransport(this PelraNorLiveDatabase db, IGraphRaftRpcTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        return db.WithWriteLock(
            () =>
            {
                db.Peers.Cluster.AttachTransport(transport);
                return db.TryRecoverCoordinatorCommitDecisionsUnlocked();
            });
    }

    /// <summary>
    /// Passes the unlocked recovery method as a method group so it runs entirely inside the write
    /// lock.
    /// </summary>
    public static Result TryRecoverCoordinatorCommitDecisions(this PelraNorLiveDatabase db) =>
        db.WithWriteLock(db.TryRecoverCoordinatorCommitDecisionsUnlocked);
    /// <summary>
    /// The peer is attached together with the partition map's local node id.
    /// </summary>
    public static Result TryAttachRaftPeer(this PelraNorLiveDatabase db, GraphRaftPeerRuntime peer)
    {
        ArgumentNullException.ThrowIfNull(peer);
        return db.WithWriteLock(() => db.Peers.Cluster.TryAttachPeer(peer, db.PartitionMap.LocalNodeId));
    }
    public static Result<GraphPartitionId> TryResolvePartition(this PelraNorLiveDatabase db, ulong vertexId)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        return GraphPartitionPlacement.TryResolve(db.PartitionMap, vertexId);
    }
    public static Result<GraphEdgePartitionPlacement> TryResolveEdgePartitions(this PelraNorLiveDatabase db, ulong sourceVertexId, ulong targetVertexId)
    {
        ObjectDisposedException.ThrowIf(db.IsDisposed, db);
        return GraphPartitionPlacement.TryResolveEdge(db.PartitionMap, sourceVertexId, targetVertexId);
    }
    public static Result<bool> TryIsLocalLeader(this PelraNorLiveDatabase db, ulong vertexId)
    {
        return db.WithReadLock(() =>
        {
            var placed = GraphPartitionPlacement.TryResolve(db.PartitionMap, vertexId);
            if (!placed.IsSuccess(out var pid, out var err)) return Result.Error<bool>(err!);
            return Result.Success(GraphPartitionPlacement.IsEffectiveLocalLeader(db.PartitionMap, pid, db.Peers.Cluster.Raft));
        });
    }
    public static Result TryEnableRaft(this PelraNorLiveDatabase db, string? durableLogRoot = null)
    {
        return db.WithWriteLock(() =>
            db.Peers.Cluster.TryEnableRaft(db.Peers.Files, db.PartitionMap, durableLogRoot));
    }
    /// <summary>
    /// The failover meter is incremented only when the cluster reports success; the outcome is
    /// returned unchanged either way.
    /// </summary>
    public static Result TryFailoverPartition(this PelraNorLiveDatabase db, GraphPartitionId partitionId, GraphNodeId failedLeader)
    {
        return db.WithWriteLock(() =>
        {
            var outcome = db.Peers.Cluster.TryFailover(partitionId, failedLeader);
            if (outcome.IsSuccess()) GraphEngineMeters.RecordFailover();
            return outcome;
        });
    }
    public static Result TryApplyRaftState(this PelraNorLiveDatabase db, GraphRaftClusterState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return db.WithWriteLock(() => db.Peers.Cluster.TryApplyRaftState(state, db.PartitionMap));
    }
    /// <summary>
    /// Refused while a transaction is open. The remapped partition map replaces the database's map
    /// only when rebalancing succeeds, so a failure keeps the existing placement.
    /// </summary>
    public static Result TryRebalancePartition(this PelraNorLiveDatabase db, GraphPartitionId partitionId, IReadOnlyList<string> newReplicaNodeIds)
    {
        ArgumentNullException.ThrowIfNull(newReplicaNodeIds);
        return db.WithWriteLock(() =>
        {
            var idle = GraphLiveOpenTxnGate.TryRequireIdle(db.Peers.OpenTxn,"rebalance");
            if (idle.IsError(out var e0)) return Result.Error(e0!);
            var re = db.Peers.Cluster.TryRebalancePartition(db.PartitionMap, partitionId, newReplicaNodeIds);
            if (!re.IsSuccess(out var remapped, out var err)) return Result.Error(err!);
            db.SetPartitionMap(remapped);
            return Result.Success();
        });
    }
}
