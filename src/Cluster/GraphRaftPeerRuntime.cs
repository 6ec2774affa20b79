using PelraNor.Topology;
using Robotico.Result;

namespace PelraNor.Cluster;

/// <summary>
/// The per-partition replicated logs of one node. A leader appends an entry once a majority of the
/// partition's voters accepted it through the transport; a follower accepts appends; another node
/// forwards its proposals to the leader. The logs live in memory. Built by the library's caller.
/// </summary>
public sealed class GraphRaftPeerRuntime
{
    private readonly object _sync = new();
    private readonly Dictionary<GraphPartitionId, List<GraphRaftLogEntry>> _logs = [];
    private readonly Dictionary<GraphPartitionId, ulong> _lastApplied = [];
    private GraphPartitionMap _partitionMap;
    private GraphRaftClusterState? _raft;

    public GraphRaftPeerRuntime(GraphNodeId localNodeId, GraphPartitionMap partitionMap)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        LocalNodeId = localNodeId;
        _partitionMap = partitionMap;
    }

    public GraphNodeId LocalNodeId { get; }

    /// <summary>
    /// Leads: replicates to the other voters and appends on a majority, returning the index.
    /// Follows: forwards the command to the leader and returns 0 (the entry is applied later).
    /// </summary>
    public Result<ulong> TryAppendAndReplicate(
        GraphPartitionId partition,
        byte[] command,
        IGraphRaftRpcTransport transport,
        IReadOnlyCollection<GraphNodeId>? excludeNodes)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(transport);
        if (!TryGetTopology(partition, out var leader, out var term, out var voters))
        {
            return Result.Error<ulong>(GraphErrors.TxnCoord($"Partition {partition.Value} has no known leader."));
        }

        if (leader != LocalNodeId)
        {
            var forwarded = transport.TryForwardProposal(leader, partition, command);
            return forwarded.IsSuccess(out _, out var forwardError) ? Result.Success(0UL) : Result.Error<ulong>(forwardError);
        }

        return TryReplicateAsLeader(partition, command, transport, excludeNodes, term, voters);
    }

    /// <summary>
    /// The leader side of a forward: replicates and appends, then marks the entry applied, since
    /// its frames reach this node's engine through the participant's commit.
    /// </summary>
    public Result<ulong> TryAcceptProposal(GraphPartitionId partition, byte[] command, IGraphRaftRpcTransport transport)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(transport);
        if (!TryGetTopology(partition, out var leader, out var term, out var voters) || leader != LocalNodeId)
        {
            return Result.Error<ulong>(GraphErrors.TxnCoord($"Node '{LocalNodeId.Value}' does not lead partition {partition.Value}."));
        }

        var appended = TryReplicateAsLeader(partition, command, transport, null, term, voters);
        if (appended.IsSuccess(out var index, out _))
        {
            AdvanceLastApplied(partition, index);
        }

        return appended;
    }

    /// <summary>
    /// The follower side: an accepted entry counts as committed. The next index appends, an earlier
    /// one that is not applied yet replaces that entry and drops the later ones; a gap is refused,
    /// and so is an index at or below the last applied one, since an applied entry is never replaced.
    /// </summary>
    public Result TryAcceptAppend(GraphPartitionId partition, GraphRaftLogEntry entry)
    {
        lock (_sync)
        {
            var log = Log(partition);
            var last = (ulong)log.Count;
            if (entry.Index == 0 || entry.Index > last + 1)
            {
                return Result.Error(GraphErrors.TxnCoord(
                    $"Raft log gap on partition {partition.Value}: entry {entry.Index} after {last}."));
            }

            if (entry.Index <= _lastApplied.GetValueOrDefault(partition))
            {
                return Result.Error(GraphErrors.TxnCoord(
                    $"Raft entry {entry.Index} on partition {partition.Value} is already applied."));
            }

            if (entry.Index <= last)
            {
                log.RemoveRange((int)entry.Index - 1, (int)(last - entry.Index + 1));
            }

            log.Add(entry with { Command = [.. entry.Command ?? []] });
            return Result.Success();
        }
    }

    public ulong GetLastApplied(GraphPartitionId partition)
    {
        lock (_sync)
        {
            return _lastApplied.GetValueOrDefault(partition);
        }
    }

    /// <summary>Copies of the entries after <paramref name="lastApplied"/>, in ascending index.</summary>
    public IReadOnlyList<GraphRaftLogEntry> CaptureCommittedUnapplied(GraphPartitionId partition, ulong lastApplied)
    {
        lock (_sync)
        {
            return [.. Log(partition).Where(e => e.Index > lastApplied).Select(e => e with { Command = [.. e.Command] })];
        }
    }

    public void AdvanceLastApplied(GraphPartitionId partition, ulong index)
    {
        lock (_sync)
        {
            _lastApplied[partition] = Math.Max(_lastApplied.GetValueOrDefault(partition), index);
        }
    }

    /// <summary>Replaces the partition map and Raft state that decide leaders, voters and terms.</summary>
    internal void BindTopology(GraphPartitionMap partitionMap, GraphRaftClusterState? raft)
    {
        ArgumentNullException.ThrowIfNull(partitionMap);
        lock (_sync)
        {
            _partitionMap = partitionMap;
            _raft = raft;
        }
    }

    private Result<ulong> TryReplicateAsLeader(
        GraphPartitionId partition,
        byte[] command,
        IGraphRaftRpcTransport transport,
        IReadOnlyCollection<GraphNodeId>? excludeNodes,
        ulong term,
        IReadOnlyList<GraphNodeId> voters)
    {
        GraphRaftLogEntry entry;
        lock (_sync)
        {
            entry = new GraphRaftLogEntry((ulong)Log(partition).Count + 1, term, [.. command]);
        }

        // The lock is not held while calling out: peers of other nodes may call back on this thread.
        var acknowledgements = 1;
        foreach (var voter in voters)
        {
            if (voter == LocalNodeId || (excludeNodes?.Contains(voter) ?? false))
            {
                continue;
            }

            if (transport.TrySendAppend(voter, partition, entry).IsSuccess())
            {
                acknowledgements++;
            }
        }

        if (acknowledgements * 2 <= voters.Count)
        {
            return Result.Error<ulong>(GraphErrors.TxnCoord($"Raft quorum not reached for partition {partition.Value}."));
        }

        lock (_sync)
        {
            var log = Log(partition);
            if ((ulong)log.Count >= entry.Index)
            {
                log.RemoveRange((int)entry.Index - 1, log.Count - (int)entry.Index + 1);
            }

            log.Add(entry);
        }

        return Result.Success(entry.Index);
    }

    private bool TryGetTopology(GraphPartitionId partition, out GraphNodeId leader, out ulong term, out IReadOnlyList<GraphNodeId> voters)
    {
        lock (_sync)
        {
            term = 1;
            voters = [];
            if (!GraphPartitionPlacement.TryGetEffectiveLeader(_partitionMap, partition, _raft, out leader))
            {
                return false;
            }

            if (_raft is not null && _raft.Partitions.TryGetValue(partition, out var state))
            {
                term = state.Term;
                voters = state.Voters.IsDefault ? [] : state.Voters;
            }
            else
            {
                voters = [.. _partitionMap.Replicas.Where(r => r.PartitionId == partition).Select(r => r.NodeId)];
            }

            return true;
        }
    }

    private List<GraphRaftLogEntry> Log(GraphPartitionId partition)
    {
        if (!_logs.TryGetValue(partition, out var log))
        {
            _logs[partition] = log = [];
        }

        return log;
    }
}
