/*
 * Holds the partition layout as one node sees it: how many partitions there are, which nodes hold
 * each partition's replicas, and which replica leads. TryCreate builds the single-node case, and
 * TryCreateFromReplicas validates a replica list before building from it. Both go through the
 * private constructor, which also derives the sorted, distinct node list.
 */
using System.Collections.Immutable;
using Robotico.Result;

namespace PelraNor.Topology;

/// <summary>The partitions of a store, their replicas and leaders, as seen from the local node.</summary>
public sealed class GraphPartitionMap
{
    private GraphPartitionMap(GraphNodeId localNodeId, int partitionCount, int replicationFactor, ImmutableArray<GraphPartitionReplica> replicas)
    {
        LocalNodeId = localNodeId;
        PartitionCount = partitionCount;
        ReplicationFactor = replicationFactor;
        Replicas = replicas;
        // Every node that holds any replica, distinct and sorted ordinally; for example, replicas
        // on "b", "a", "b" give ["a", "b"].
        NodeIds = [.. replicas.Select(r => r.NodeId.Value).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Select(v => new GraphNodeId(v))];
    }

    public GraphNodeId LocalNodeId { get; }

    public int PartitionCount { get; }

    public int ReplicationFactor { get; }

    public ImmutableArray<GraphNodeId> NodeIds { get; }

    public ImmutableArray<GraphPartitionReplica> Replicas { get; }

    /// <summary>A single-node map: every partition has one leading replica on the local node.</summary>
    public static Result<GraphPartitionMap> TryCreate(int partitionCount, string localNodeId)
    {
        if (partitionCount < 1)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord("Partition count must be at least 1."));
        }

        if (string.IsNullOrWhiteSpace(localNodeId))
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord("Local node id is required."));
        }

        var local = new GraphNodeId(localNodeId);
        // Partition ids run from 0 to partitionCount-1, and the local node leads each one with a
        // replication factor of 1.
        var replicas = Enumerable.Range(0, partitionCount)
            .Select(p => new GraphPartitionReplica(new GraphPartitionId((uint)p), local, IsLeader: true))
            .ToImmutableArray();
        return Result.Success(new GraphPartitionMap(local, partitionCount, 1, replicas));
    }

    public static Result<GraphPartitionMap> TryCreateFromReplicas(IEnumerable<GraphPartitionReplica> replicas, string localNodeId, int replicationFactor)
    {
        // A null sequence is treated as empty and rejected below.
        var list = replicas?.ToImmutableArray() ?? [];
        if (list.IsEmpty)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord("A partition map needs at least one replica."));
        }

        if (string.IsNullOrWhiteSpace(localNodeId))
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord("Local node id is required."));
        }

        if (replicationFactor < 1)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord("Replication factor must be at least 1."));
        }

        // Each (partition, node) pair may appear only once; leaders counts the leading replicas of
        // each partition.
        var pairs = new HashSet<(uint, string)>();
        var leaders = new Dictionary<uint, int>();
        foreach (var replica in list)
        {
            if (string.IsNullOrWhiteSpace(replica.NodeId.Value))
            {
                return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord("A replica has no node id."));
            }

            if (!pairs.Add((replica.PartitionId.Value, replica.NodeId.Value)))
            {
                return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord(
                    $"Partition {replica.PartitionId.Value} lists node '{replica.NodeId.Value}' twice."));
            }

            // TryAdd registers the partition even when this replica does not lead, so a partition
            // with no leader is caught below with a count of 0.
            leaders.TryAdd(replica.PartitionId.Value, 0);
            if (replica.IsLeader)
            {
                leaders[replica.PartitionId.Value]++;
            }
        }

        // Computed as a long so that a partition id of uint.MaxValue cannot overflow. The keys are
        // distinct, so max+1 equals the key count only when the ids are exactly 0..n-1; for
        // example, ids {0, 1, 3} give 4 against 3 keys and fail.
        var partitionCount = (long)leaders.Keys.Max() + 1;
        if (partitionCount != leaders.Count)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord("Partition ids must be exactly 0 to n-1."));
        }

        foreach (var (partition, leaderCount) in leaders)
        {
            if (leaderCount != 1)
            {
                return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord(
                    $"Partition {partition} has {leaderCount} leaders; exactly one is required."));
            }
        }

        // The cast fits because partitionCount equals leaders.Count; replicationFactor is stored
        // as given.
        return Result.Success(new GraphPartitionMap(new GraphNodeId(localNodeId), (int)partitionCount, replicationFactor, list));
    }
}
