/*
 * Maps vertex ids to partitions by remainder and finds each partition's effective leader for the
 * local-leader checks. TryGetEffectiveLeader is the one source of leadership for
 * IsEffectiveLocalLeader and RequireLocal. The Raft state wins when it names a leader; otherwise
 * the map's leading replica is used.
 */
using PelraNor.Cluster;
using Robotico.Result;

namespace PelraNor.Topology;

/// <summary>
/// Places vertices (<c>vertexId % PartitionCount</c>) and edges (by both endpoints) on partitions,
/// and tells which node leads a partition: the Raft state's leader when it knows the partition,
/// else the map's leading replica.
/// </summary>
public static class GraphPartitionPlacement
{
    public static Result<GraphPartitionId> TryResolve(GraphPartitionMap map, ulong vertexId)
    {
        ArgumentNullException.ThrowIfNull(map);
        return Result.Success(Place(map, vertexId));
    }

    public static Result<GraphEdgePartitionPlacement> TryResolveEdge(GraphPartitionMap map, ulong sourceVertexId, ulong targetVertexId)
    {
        ArgumentNullException.ThrowIfNull(map);
        return Result.Success(new GraphEdgePartitionPlacement(Place(map, sourceVertexId), Place(map, targetVertexId)));
    }

    /// <summary>
    /// Unlike the Result methods, this returns false instead of an error when no leader is known.
    /// </summary>
    public static bool IsEffectiveLocalLeader(GraphPartitionMap map, GraphPartitionId partitionId, GraphRaftClusterState? raft) =>
        TryGetEffectiveLeader(map, partitionId, raft, out var leader) && leader == map.LocalNodeId;

    public static Result TryRequireLocalLeader(GraphPartitionMap map, ulong vertexId, GraphRaftClusterState? raft)
    {
        ArgumentNullException.ThrowIfNull(map);
        return RequireLocal(map, Place(map, vertexId), raft);
    }

    public static Result TryRequireLocalLeadersForEdge(GraphPartitionMap map, ulong sourceVertexId, ulong targetVertexId, GraphRaftClusterState? raft)
    {
        if (!TryResolveEdge(map, sourceVertexId, targetVertexId).IsSuccess(out var placement, out var error))
        {
            return Result.Error(error);
        }

        var source = RequireLocal(map, placement.SourcePartition, raft);
        // The target is checked only after the source passed, so when both fail the error names
        // the source partition.
        return source.IsSuccess() ? RequireLocal(map, placement.TargetPartition, raft) : source;
    }

    internal static bool TryGetEffectiveLeader(GraphPartitionMap map, GraphPartitionId partitionId, GraphRaftClusterState? raft, out GraphNodeId leader)
    {
        ArgumentNullException.ThrowIfNull(map);
        // A null Raft state, or one that knows no leader for the partition, falls back to the
        // map's replicas.
        if (raft is not null && raft.TryGetLeader(partitionId, out leader))
        {
            return true;
        }

        foreach (var replica in map.Replicas)
        {
            // Takes the first leading replica in map order; a map from either factory has exactly
            // one per partition.
            if (replica.PartitionId == partitionId && replica.IsLeader)
            {
                leader = replica.NodeId;
                return true;
            }
        }

        leader = default;
        return false;
    }

    /// <summary>
    /// Example: with PartitionCount 4, vertex 10 gives partition 2. The remainder is below
    /// PartitionCount, so the uint cast fits.
    /// </summary>
    private static GraphPartitionId Place(GraphPartitionMap map, ulong vertexId) =>
        new((uint)(vertexId % (ulong)map.PartitionCount));

    private static Result RequireLocal(GraphPartitionMap map, GraphPartitionId partition, GraphRaftClusterState? raft)
    {
        if (TryGetEffectiveLeader(map, partition, raft, out var leader) && leader == map.LocalNodeId)
        {
            return Result.Success();
        }

        // When no leader is known, leader is default, so the node id in the message is empty.
        return Result.Error(GraphErrors.TxnCoord(
            $"Partition {partition.Value} is led by '{leader.Value}', not local node '{map.LocalNodeId.Value}'."));
    }
}
