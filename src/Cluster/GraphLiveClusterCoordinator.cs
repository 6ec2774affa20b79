/*
 * Holds the Raft state, the partition map it was installed with, and an optional transport and
 * peer. Every change of state or map goes through Install or Remember. These bind the peer to the
 * new topology and, once TryEnableRaft has set a file port and a durable root, rewrite raft.state
 * atomically. Failover fails until TryEnableRaft has run. Applying or rebalancing without a
 * durable root changes only memory.
 */
using System.Collections.Immutable;
using LorrovexWire.IO;
using PelraNor.Format;
using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// The cluster side of a database: the attached transport and Raft peer, and the Raft state of its
/// partitions (enable, failover, apply a state from another node, rebalance). With a durable root the
/// state is kept in <c>raft.state</c> there.
/// </summary>
internal sealed class GraphLiveClusterCoordinator
{
    private const string StateFileName = "raft.state";
    private const ushort StateVersion = 1;
    private static ReadOnlySpan<byte> StateMagic => "MGRS"u8;

    /// <summary>
    /// Holds the last installed map and stays null until the first Install or Remember.
    /// </summary>
    private GraphPartitionMap? _partitionMap;
    /// <summary>
    /// Only TryEnableRaft sets these two fields; the state file is written only when both are set
    /// and Raft is not null.
    /// </summary>
    private IFileAccessPort? _files;
    private string? _stateRoot;

    internal GraphRaftClusterState? Raft { get; private set; }

    internal IGraphRaftRpcTransport? Transport { get; private set; }

    internal GraphRaftPeerRuntime? Peer { get; private set; }

    internal void AttachTransport(IGraphRaftRpcTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        Transport = transport;
    }

    internal Result TryAttachPeer(GraphRaftPeerRuntime peer, GraphNodeId localNodeId)
    {
        ArgumentNullException.ThrowIfNull(peer);
        if (peer.LocalNodeId != localNodeId)
        {
            return Result.Error(GraphErrors.TxnCoord($"Raft peer belongs to node '{peer.LocalNodeId.Value}', not '{localNodeId.Value}'."));
        }

        Peer = peer;
        // If no map is known yet, the next Remember binds the peer instead.
        if (_partitionMap is not null)
        {
            peer.BindTopology(_partitionMap, Raft);
        }

        return Result.Success();
    }

    internal Result TryEnableRaft(IFileAccessPort files, GraphPartitionMap partitionMap, string? durableLogRoot)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(partitionMap);
        // A later call succeeds without doing anything, even with a different map or root; the
        // state already installed stays.
        if (Raft is not null)
        {
            return Result.Success();
        }

        // The state is derived from the map unless a state file exists. If that file fails to
        // decode, the method returns before anything is enabled.
        var state = GraphRaftClusterState.FromPartitionMap(partitionMap);
        if (durableLogRoot is not null)
        {
            var path = Path.Combine(durableLogRoot, StateFileName);
            try
            {
                // Only IO and access errors from the existence check and the read become results;
                // other exceptions propagate.
                if (files.FileExists(path))
                {
                    if (!TryDecodeState(files.ReadAllBytes(path)).IsSuccess(out state, out var decodeError))
                    {
                        return Result.Error(decodeError);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Error(GraphErrors.Io(ex.Message));
            }
        }

        // The port and root are set before Install, so the state just read or derived is written
        // back at once.
        _files = files;
        _stateRoot = durableLogRoot;
        return Install(state, partitionMap);
    }

    internal Result TryFailover(GraphPartitionId partitionId, GraphNodeId failedLeader)
    {
        if (Raft is null || _partitionMap is null)
        {
            return Result.Error(GraphErrors.TxnCoord("Raft is not enabled."));
        }

        if (!Raft.Partitions.TryGetValue(partitionId, out var current))
        {
            return Result.Error(GraphErrors.TxnCoord($"Unknown partition {partitionId.Value}."));
        }

        // A stale report naming a node that no longer leads the partition is rejected rather than
        // bumping the term again.
        if (current.Leader != failedLeader)
        {
            return Result.Error(GraphErrors.TxnCoord(
                $"Node '{failedLeader.Value}' does not lead partition {partitionId.Value}; '{current.Leader.Value}' does."));
        }

        var voters = current.Voters.IsDefault ? [] : current.Voters;
        // The new leader is the first voter in stored order other than the failed one, with the
        // term raised by one. For example, with voters [a, b, c] and a failed at term 4, b leads
        // at term 5. An empty match shows up as a null Value.
        var next = voters.FirstOrDefault(v => v != failedLeader);
        if (next.Value is null)
        {
            return Result.Error(GraphErrors.TxnCoord($"Partition {partitionId.Value} has no other voter to lead."));
        }

        return Install(Raft.WithPartition(current with { Leader = next, Term = current.Term + 1 }), _partitionMap);
    }

    /// <summary>Installs another node's Raft state after checking it against the map and the current terms.</summary>
    internal Result TryApplyRaftState(GraphRaftClusterState state, GraphPartitionMap partitionMap)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(partitionMap);
        foreach (var (partitionId, partition) in state.Partitions)
        {
            // Partition ids must be below PartitionCount; a count of 4 accepts ids 0 to 3.
            if (partitionId.Value >= (uint)partitionMap.PartitionCount)
            {
                return Result.Error(GraphErrors.TxnCoord($"Unknown partition {partitionId.Value}."));
            }

            // The leader and every voter must hold a replica of that same partition in the given
            // map.
            var replicas = partitionMap.Replicas.Where(r => r.PartitionId == partitionId).Select(r => r.NodeId).ToHashSet();
            var voters = partition.Voters.IsDefault ? [] : partition.Voters;
            if (!replicas.Contains(partition.Leader) || voters.Any(v => !replicas.Contains(v)))
            {
                return Result.Error(GraphErrors.TxnCoord($"Raft state of partition {partitionId.Value} names a node that holds no replica."));
            }

            // Terms may stay equal or rise, but never fall. Every partition is checked before
            // Install, so a rejected state changes nothing.
            if (Raft is not null && Raft.Partitions.TryGetValue(partitionId, out var current) && partition.Term < current.Term)
            {
                return Result.Error(GraphErrors.TxnCoord(
                    $"Raft state of partition {partitionId.Value} has term {partition.Term}, below the current {current.Term}."));
            }
        }

        // The incoming state replaces the whole current one, so partitions absent from it are
        // dropped.
        return Install(state, partitionMap);
    }

    /// <summary>The map in which the partition's replicas are the given nodes; the caller installs it.</summary>
    internal Result<GraphPartitionMap> TryRebalancePartition(GraphPartitionMap partitionMap, GraphPartitionId partitionId, IReadOnlyList<string> newReplicaNodeIds)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        if (partitionId.Value >= (uint)partitionMap.PartitionCount)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord($"Unknown partition {partitionId.Value}."));
        }

        // Ids are trimmed, and a null list or null entries become empty, which the next check
        // rejects.
        var ids = newReplicaNodeIds?.Select(id => id?.Trim() ?? string.Empty).ToList() ?? [];
        if (ids.Count == 0 || ids.Any(string.IsNullOrEmpty) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
        {
            return Result.Error<GraphPartitionMap>(GraphErrors.TxnCoord("New replica node ids must be non-empty, non-blank and distinct."));
        }

        var nodes = ids.Select(id => new GraphNodeId(id)).ToList();
        // The current effective leader is kept if it is in the new set; otherwise the first new
        // node leads. For example, with leader b and new nodes [c, b], b stays; with new nodes [c,
        // d], c takes over.
        var leader = GraphPartitionPlacement.TryGetEffectiveLeader(partitionMap, partitionId, Raft, out var current) && nodes.Contains(current)
            ? current
            : nodes[0];
        // Replicas of other partitions are carried over unchanged, and the leader flag marks
        // exactly one of the new replicas.
        var replicas = partitionMap.Replicas.Where(r => r.PartitionId != partitionId)
            .Concat(nodes.Select(n => new GraphPartitionReplica(partitionId, n, n == leader)));
        // If map creation refuses the new replicas, its error is returned and nothing is
        // installed.
        if (!GraphPartitionMap.TryCreateFromReplicas(replicas, partitionMap.LocalNodeId.Value, partitionMap.ReplicationFactor).IsSuccess(out var map, out var mapError))
        {
            return Result.Error<GraphPartitionMap>(mapError);
        }

        var raft = Raft;
        if (raft is not null)
        {
            // The term rises by one from the current term, or from 0 to 1 when the partition has
            // no state; the voters become exactly the new nodes.
            var term = raft.Partitions.TryGetValue(partitionId, out var state) ? state.Term : 0;
            raft = raft.WithPartition(new GraphRaftPartitionState(partitionId, leader, term + 1, [.. nodes]));
        }

        // Without Raft, only the map is remembered and no file is written.
        var installed = raft is null ? Remember(map) : Install(raft, map);
        return installed.IsError(out var installError) ? Result.Error<GraphPartitionMap>(installError) : Result.Success(map);
    }

    private Result Install(GraphRaftClusterState state, GraphPartitionMap partitionMap)
    {
        Raft = state;
        return Remember(partitionMap);
    }

    private Result Remember(GraphPartitionMap partitionMap)
    {
        _partitionMap = partitionMap;
        Peer?.BindTopology(partitionMap, Raft);
        if (_files is null || _stateRoot is null || Raft is null)
        {
            return Result.Success();
        }

        // The atomic write replaces raft.state as a whole, and its IO errors come back as results.
        return EncodeState(Raft).TryWriteFileAtomic(_files, Path.Combine(_stateRoot, StateFileName), GraphErrors.Io);
    }

    /// <summary>"MGRS", u16 version 1, u16 0, u32 n; per partition u32 id, u64 term, str leader, u32 k, k × str voter.</summary>
    private static GraphBinaryWriter EncodeState(GraphRaftClusterState state)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteFileHeader(StateMagic, StateVersion, state.Partitions.Count);
        // Partitions are written in ascending id order, so equal states always encode to the same
        // bytes.
        foreach (var partition in state.Partitions.Values.OrderBy(p => p.PartitionId.Value))
        {
            var voters = partition.Voters.IsDefault ? [] : partition.Voters;
            writer.WriteUInt32(partition.PartitionId.Value);
            writer.WriteUInt64(partition.Term);
            // A null leader or voter name is written as an empty string.
            writer.WriteString(partition.Leader.Value ?? string.Empty);
            writer.WriteUInt32((uint)voters.Length);
            foreach (var voter in voters)
            {
                writer.WriteString(voter.Value ?? string.Empty);
            }
        }

        return writer;
    }

    private static Result<GraphRaftClusterState> TryDecodeState(byte[] bytes)
    {
        // One error value is built up front and returned for every malformed case.
        var error = Result.Error<GraphRaftClusterState>(GraphErrors.Format("Raft state file is malformed."));
        var reader = new GraphBinaryReader(bytes);
        if (!reader.TryReadFileHeader(StateMagic, StateVersion, 20, out var count))
        {
            return error;
        }

        var partitions = new List<GraphRaftPartitionState>(count);
        var ids = new HashSet<uint>();
        for (var i = 0; i < count; i++)
        {
            if (!reader.TryReadUInt32(out var id) || !reader.TryReadUInt64(out var term) || !reader.TryReadString(out var leader) ||
                !reader.TryReadCount(4, out var voterCount) || !ids.Add(id))
            {
                return error;
            }

            // The builder's capacity is exactly voterCount, which MoveToImmutable requires once
            // that many voters have been added.
            var voters = ImmutableArray.CreateBuilder<GraphNodeId>(voterCount);
            for (var v = 0; v < voterCount; v++)
            {
                if (!reader.TryReadString(out var voter))
                {
                    return error;
                }

                voters.Add(new GraphNodeId(voter));
            }

            partitions.Add(new GraphRaftPartitionState(new GraphPartitionId(id), new GraphNodeId(leader), term, voters.MoveToImmutable()));
        }

        // Trailing bytes after the last partition make the whole file invalid.
        return reader.IsAtEnd ? Result.Success(new GraphRaftClusterState(partitions)) : error;
    }
}
