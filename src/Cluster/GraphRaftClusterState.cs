/*
 * Holds each partition's Raft leader, term and voters in an immutable dictionary keyed by
 * partition id. The public constructor checks its input, FromPartitionMap seeds a state from a
 * partition map, and WithPartition derives a new state with one partition replaced. The old
 * instance is left unchanged, so a reader holding it keeps a consistent view.
 */
using System.Collections.Immutable;
using PelraNor.Topology;

namespace PelraNor.Cluster;

/// <summary>The Raft state of every known partition; immutable.</summary>
public sealed class GraphRaftClusterState
{
    public GraphRaftClusterState(IEnumerable<GraphRaftPartitionState> partitions)
    {
        ArgumentNullException.ThrowIfNull(partitions);
        var builder = ImmutableDictionary.CreateBuilder<GraphPartitionId, GraphRaftPartitionState>();
        foreach (var partition in partitions)
        {
            ArgumentNullException.ThrowIfNull(partition);
            // TryAdd fails on a repeated PartitionId, so two entries for one partition throw
            // instead of one of them silently winning.
            if (!builder.TryAdd(partition.PartitionId, partition))
            {
                throw new ArgumentException($"Partition {partition.PartitionId.Value} appears twice.", nameof(partitions));
            }
        }

        Partitions = builder.ToImmutable();
    }

    /// <summary>
    /// Takes an already built dictionary without checks; only WithPartition calls it.
    /// </summary>
    private GraphRaftClusterState(ImmutableDictionary<GraphPartitionId, GraphRaftPartitionState> partitions)
    {
        Partitions = partitions;
    }

    public ImmutableDictionary<GraphPartitionId, GraphRaftPartitionState> Partitions { get; }

    public bool TryGetLeader(GraphPartitionId partitionId, out GraphNodeId leader)
    {
        if (Partitions.TryGetValue(partitionId, out var state))
        {
            leader = state.Leader;
            return true;
        }

        leader = default;
        return false;
    }

    /// <summary>Term 1 for every partition, led by the map's leader, with the replica nodes as voters.</summary>
    internal static GraphRaftClusterState FromPartitionMap(GraphPartitionMap partitionMap)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        var states = new List<GraphRaftPartitionState>();
        for (var p = 0; p < partitionMap.PartitionCount; p++)
        {
            var id = new GraphPartitionId((uint)p);
            // The voters are all replicas listed for the partition, including the one marked
            // leader.
            var replicas = partitionMap.Replicas.Where(r => r.PartitionId == id).ToList();
            var leader = replicas.FirstOrDefault(r => r.IsLeader).NodeId;
            states.Add(new GraphRaftPartitionState(id, leader, 1, [.. replicas.Select(r => r.NodeId)]));
        }

        return new GraphRaftClusterState(states);
    }

    /// <summary>
    /// SetItem adds the partition if it is absent and replaces it if it is present.
    /// </summary>
    internal GraphRaftClusterState WithPartition(GraphRaftPartitionState partition) =>
        new(Partitions.SetItem(partition.PartitionId, partition));
}
