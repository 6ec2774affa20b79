/*
 * Tests drive the Raft peer runtime, the live cluster coordinator and cross-partition transaction
 * classification for a small partitioned graph. In the replication test three peers are wired
 * through the in-memory transport, and adding nodes to its Down set takes away a majority. The
 * follower test feeds log entries straight to one peer to check the rules for gaps, overwrites and
 * applied indexes. The helpers R and Map build the replica layout for partition 0 that these tests
 * share.
 */
using LorrovexWire.IO;
using PelraNor.Cluster;
using PelraNor.Topology;
using static PelraNor.Tests.StorageCoreTests;

namespace PelraNor.Tests;

public class ClusterTests
{
    /// <summary>
    /// Builds one replica entry for partition p on node n, marked as leader when leader is true.
    /// </summary>
    private static GraphPartitionReplica R(uint p, string n, bool leader) => new(new GraphPartitionId(p), new GraphNodeId(n), leader);

    /// <summary>
    /// Partition 0 is the only partition that the Raft and coordinator tests use.
    /// </summary>
    private static readonly GraphPartitionId P0 = new(0);

    /// <summary>Three nodes, one partition led by n1; every node a voter.</summary>
    private static GraphPartitionMap Map(string local) =>
        Ok(GraphPartitionMap.TryCreateFromReplicas([R(0, "n1", true), R(0, "n2", false), R(0, "n3", false)], local, 3));

    [Fact]
    public void Raft_leader_appends_on_a_majority_and_refuses_without_one()
    {
        var transport = new InMemoryClusterTransport();
        // Each peer gets its own map built with its own node id as local, so every peer sees the
        // same layout from its own side.
        var peers = new[] { "n1", "n2", "n3" }.Select(n => new GraphRaftPeerRuntime(new GraphNodeId(n), Map(n))).ToArray();
        foreach (var peer in peers)
        {
            // Peers are registered without a database, so only the Raft append and proposal calls
            // can reach them.
            transport.Register(peer.LocalNodeId, null, peer);
        }

        // n1 leads partition 0, so its append returns the new entry's index, 1.
        Assert.Equal(1UL, Ok(peers[0].TryAppendAndReplicate(P0, [1], transport, excludeNodes: null)));
        // n2 is a follower: its call returns 0 rather than an index, yet the next assertion finds
        // the command committed at index 2 on all three peers, the leader included.
        Assert.Equal(0UL, Ok(peers[1].TryAppendAndReplicate(P0, [2], transport, excludeNodes: null)));
        // Passing 0 as the last applied index returns every committed entry after it.
        Assert.All(peers, p => Assert.Equal([1UL, 2UL], p.CaptureCommittedUnapplied(P0, 0).Select(e => e.Index)));
        Assert.Equal(2UL, peers[0].GetLastApplied(P0));

        // With n3 down, n1 and n2 are still 2 of 3 voters, a majority, so index 3 commits.
        transport.Down.Add(new GraphNodeId("n3"));
        Assert.Equal(3UL, Ok(peers[0].TryAppendAndReplicate(P0, [3], transport, excludeNodes: null)));
        // With n2 also down, only the leader is up (1 of 3), so the append is refused.
        transport.Down.Add(new GraphNodeId("n2"));
        Assert.Equal("MGR_TXN_COORD", Err(peers[0].TryAppendAndReplicate(P0, [4], transport, excludeNodes: null)).Code);
        // The refused command is not counted as committed: the leader still reports only three
        // entries.
        Assert.Equal(3, peers[0].CaptureCommittedUnapplied(P0, 0).Count);
    }

    [Fact]
    public void Raft_follower_refuses_a_gap_and_hands_out_unapplied_entries_in_order_until_applied()
    {
        // This follower has no transport and no leader behind it; each entry is handed to it
        // directly as (index, term, command).
        var follower = new GraphRaftPeerRuntime(new GraphNodeId("n2"), Map("n2"));
        Assert.True(follower.TryAcceptAppend(P0, new GraphRaftLogEntry(1, 1, [10])).IsSuccess());
        Assert.True(follower.TryAcceptAppend(P0, new GraphRaftLogEntry(2, 1, [20])).IsSuccess());
        // Index 4 would skip index 3, so it is refused.
        Assert.Equal("MGR_TXN_COORD", ErrOf(follower.TryAcceptAppend(P0, new GraphRaftLogEntry(4, 1, [40]))).Code);
        // Index 3 is still accepted after the refusal, so the refused entry left the log
        // unchanged.
        Assert.True(follower.TryAcceptAppend(P0, new GraphRaftLogEntry(3, 1, [30])).IsSuccess());
        // A repeated index replaces that entry and drops the later ones.
        Assert.True(follower.TryAcceptAppend(P0, new GraphRaftLogEntry(2, 2, [21])).IsSuccess());

        // After the overwrite only indexes 1 and 2 remain, and index 2 carries the new command 21.
        Assert.Equal([(1UL, (byte)10), (2UL, (byte)21)], follower.CaptureCommittedUnapplied(P0, 0).Select(e => (e.Index, e.Command[0])));
        follower.AdvanceLastApplied(P0, 1);
        // Advancing to 0 after 1 does not move last-applied backward.
        follower.AdvanceLastApplied(P0, 0);
        Assert.Equal(1UL, follower.GetLastApplied(P0));
        // An applied entry is never replaced, as by a leader that restarted its log.
        Assert.Equal("MGR_TXN_COORD", ErrOf(follower.TryAcceptAppend(P0, new GraphRaftLogEntry(1, 3, [11]))).Code);
        // With last applied at 1, only entry 2 is still handed out.
        Assert.Equal([2UL], follower.CaptureCommittedUnapplied(P0, follower.GetLastApplied(P0)).Select(e => e.Index));
    }

    [Fact]
    public void Cluster_coordinator_refuses_bad_failovers_an_older_state_and_a_repeated_replica()
    {
        // The temp directory holds the Raft state written by TryEnableRaft and is removed when the
        // test ends.
        using var dir = new TempDir();
        var map = Map("n1");
        var cluster = new GraphLiveClusterCoordinator();
        // Failover is refused before Raft is enabled.
        Assert.Equal("MGR_TXN_COORD", ErrOf(cluster.TryFailover(P0, new GraphNodeId("n1"))).Code);
        Assert.True(cluster.TryEnableRaft(new PhysicalFileAccess(), map, dir.Root).IsSuccess());
        // Partition 5 is not in the map, so failover to it is refused.
        Assert.Equal("MGR_TXN_COORD", ErrOf(cluster.TryFailover(new GraphPartitionId(5), new GraphNodeId("n1"))).Code);

        // Another node takes the newer state; an older term is refused.
        var older = cluster.Raft!.Partitions[P0];
        Assert.True(cluster.TryFailover(P0, new GraphNodeId("n1")).IsSuccess());
        var other = new GraphLiveClusterCoordinator();
        // A second coordinator, taking n3 as its local node, accepts the state produced after the
        // failover.
        Assert.True(other.TryApplyRaftState(cluster.Raft, Map("n3")).IsSuccess());
        Assert.Equal("MGR_TXN_COORD", ErrOf(other.TryApplyRaftState(new GraphRaftClusterState([older]), Map("n3"))).Code);
        // A replica list that names n3 twice is refused.
        Assert.Equal("MGR_TXN_COORD", Err(cluster.TryRebalancePartition(map, P0, ["n3", "n3"])).Code);
    }

    [Fact]
    public void Classification_is_local_on_one_node_or_without_transport_and_distributed_otherwise()
    {
        var single = Ok(GraphPartitionMap.TryCreate(2, "local"));
        // A map whose partitions all sit on the local node classifies as Local even with the final
        // flag true.
        Assert.Equal(GraphTxnCoordMode.Local, GraphCrossPartitionTxnCoordinator.Classify(single, null, [new(0), new(1)], true));
        var two = Ok(GraphPartitionMap.TryCreateFromReplicas([R(0, "n1", true), R(1, "n2", true)], "n1", 1));
        // With the final flag false, even a two-node map classifies as Local.
        Assert.Equal(GraphTxnCoordMode.Local, GraphCrossPartitionTxnCoordinator.Classify(two, null, [new(0), new(1)], false));
        // Touching only partition 0, which the local node n1 leads, needs a coordinator but no
        // saga.
        Assert.Equal(GraphTxnCoordMode.DistributedLocalCoordinator, GraphCrossPartitionTxnCoordinator.Classify(two, null, [new(0)], true));
        // Touching partition 1 as well, which n2 leads, selects the saga coordinator.
        Assert.Equal(GraphTxnCoordMode.DistributedSagaCoordinator, GraphCrossPartitionTxnCoordinator.Classify(two, null, [new(0), new(1)], true));
        // A transaction still in the Active phase fails the prepared check.
        Assert.True(GraphCrossPartitionTxnCoordinator.TryRequirePrepared(GraphTxnCoordPhase.Active).IsError(out _));
    }
}
