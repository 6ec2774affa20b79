/*
 * End-to-end tests of a cluster of two or three in-process databases that talk over one in-memory
 * transport. `Cluster` creates a database file for each node under the temporary folder, then
 * opens each node through `Open`. `Open` attaches a Raft peer when asked, registers the node with
 * the transport and attaches the transport. `Cluster` also fills `_names` and `_replicas`, which
 * `Map` reads, so every `Open` or `Map` call must come after `Cluster`. `Upsert` commits one
 * Person vertex and, by default, pumps the transport. The tests cover replication,
 * prepare/commit/abort across partitions, recovery of a recorded commit decision after a crash, a
 * failed Raft write, failover and rebalance, and Raft state kept on disk.
 */
using LorrovexWire;
using PelraNor.Cluster;
using PelraNor.Schema;
using PelraNor.Topology;
using static PelraNor.Tests.StorageCoreTests;

namespace PelraNor.Tests;

/// <summary>Two or three in-process nodes; by default partition p is led by node n(p+1) and every node replicates every partition.</summary>
public sealed class ClusterEndToEndTests : IDisposable
{
    /// <summary>
    /// Each node keeps its files in a subfolder named after it (see `PathOf`); `Dispose` deletes
    /// the folder only after it has closed the databases.
    /// </summary>
    private readonly TempDir _dir = new();
    private readonly InMemoryClusterTransport _transport = new();
    /// <summary>
    /// Every database opened here, reopened ones included, so that `Dispose` can close it;
    /// databases a test disposes early stay in this list.
    /// </summary>
    private readonly List<PelraNorLiveDatabase> _open = [];
    /// <summary>
    /// Both fields are set by `Cluster`, and `Map` builds every node's partition map from them.
    /// </summary>
    private string[] _names = [];
    private GraphPartitionReplica[] _replicas = [];

    /// <summary>
    /// One registry shared by every open and reopen, so all nodes read the same labels, edge types
    /// and Person schema.
    /// </summary>
    private static readonly GraphSchemaRegistry Schema =
        Ok(GraphSchemaRegistry.TryCreate(["Person", "City"], [LiveDb.PersonSchema], ["KNOWS", "LIVES_IN"], []));

    private static GraphNodeId N(string name) => new(name);

    /// <summary>
    /// Every node gets a map built from the same replica list; only the local node name differs,
    /// and the last argument is the node count.
    /// </summary>
    private GraphPartitionMap Map(string local) => Ok(GraphPartitionMap.TryCreateFromReplicas(_replicas, local, _names.Length));

    private string PathOf(string node) => _dir.File(node + "/graph.mishgraph");

    /// <summary>
    /// With `peer` false, the node is registered with a null runtime and does not enable Raft, so
    /// it takes part only through cluster RPC. `raftRoot` is passed to `TryEnableRaft`, which the
    /// last test uses to keep Raft state across reopens.
    /// </summary>
    private PelraNorLiveDatabase Open(string node, string? raftRoot = null, bool peer = true)
    {
        var db = Ok(PelraNorLiveDatabaseFactory.TryOpenLive(new PelraNorLiveOpenOptions(PathOf(node), schemaRegistry: Schema, partitionMap: Map(node))));
        _open.Add(db);
        GraphRaftPeerRuntime? runtime = null;
        if (peer)
        {
            Assert.True(db.TryEnableRaft(raftRoot).IsSuccess());
            runtime = new GraphRaftPeerRuntime(N(node), Map(node));
            Assert.True(db.TryAttachRaftPeer(runtime).IsSuccess());
        }

        _transport.Register(N(node), db, runtime);
        Assert.True(db.TryAttachClusterRpcTransport(_transport).IsSuccess());
        return db;
    }

    /// <summary>
    /// Each file is created and disposed at once, so `Open` finds an existing database.
    /// </summary>
    private PelraNorLiveDatabase[] Cluster(int nodes, bool peers = true, int partitions = 2)
    {
        _names = [.. Enumerable.Range(1, nodes).Select(i => "n" + i)];
        // Each partition gets one replica per node, and the node at index p % nodes leads it. With
        // 3 nodes and 2 partitions, n1 leads partition 0, n2 leads partition 1, n3 leads none, and
        // every node holds both partitions.
        _replicas = [.. Enumerable.Range(0, partitions).SelectMany(p => _names.Select((n, i) => new GraphPartitionReplica(new((uint)p), N(n), i == p % nodes)))];
        foreach (var node in _names)
        {
            Ok(PelraNorLiveDatabaseFactory.TryCreateLive(new PelraNorCreateLiveOptions(PathOf(node), ["Person", "City"], ["KNOWS", "LIVES_IN"],
                labelSchemas: [LiveDb.PersonSchema]))).Dispose();
        }

        return [.. _names.Select(n => Open(n, peer: peers))];
    }

    /// <summary>
    /// Writes property cell 0 of vertex `id` with `LiveDb.Person(name, 1)`. Setting `pump` to false
    /// leaves delivery to a later `Pump`, which lets two nodes commit before either sees the
    /// other's entry.
    /// </summary>
    private void Upsert(PelraNorLiveDatabase db, ulong id, string name, bool pump = true)
    {
        var txn = Ok(db.TryBeginTxn());
        Assert.True(db.TryUpsertVertexCells(txn, id, [0u], [.. LiveDb.Person(name, 1)]).IsSuccess());
        var committed = db.TryCommitTxn(txn);
        // On failure, the assertion message is the commit error's message.
        Assert.True(committed.IsSuccess(), committed.IsError(out var e) ? e.Message : null);
        if (pump)
        {
            _transport.Pump(2);
        }
    }

    /// <summary>
    /// Gives "id:first property" for each Person vertex, joined by commas, for example
    /// "0:Ann,1:Bob". With no vertices it gives "".
    /// </summary>
    private static string Names(PelraNorLiveDatabase db) =>
        string.Join(",", Ok(db.TryEnumerateVertices(LiveDb.PersonType)).Select(v => $"{v.Id.Value}:{v.Properties[0]}"));

    [Fact]
    public void A_commit_on_one_node_is_replicated_and_applied_on_the_other()
    {
        // `is var dbs` binds the array so both nodes can be taken from it in one expression.
        var (n1, n2) = Cluster(2) is var dbs ? (dbs[0], dbs[1]) : default;
        Upsert(n1, 0, "Ann");
        Upsert(n2, 1, "Bob");
        Assert.Equal("0:Ann,1:Bob", Names(n1));
        Assert.Equal("0:Ann,1:Bob", Names(n2));

        // Both nodes commit txn 3; each applies the other's entry, whose id is not above its own.
        Upsert(n1, 2, "Cy", pump: false);
        Upsert(n2, 1, "Bo");
        // A single pump after n2's write brings both nodes to the same three names, with Bo
        // replacing Bob for vertex 1.
        foreach (var db in new[] { n1, n2 })
        {
            using var snapshot = Ok(db.TryBeginRead(GraphReadIsolationLevel.Snapshot));
            Assert.Equal(["Ann", "Bo", "Cy"], Ok(snapshot.TryEnumerateVertices(LiveDb.PersonType)).Select(v => v.Properties[0].GetUtf8String()));
        }

        // The edge joins vertex 0 and vertex 1, and the transaction reports saga coordination;
        // after a pump, n2 counts the edge.
        var txn = Ok(n1.TryBeginTxn());
        Assert.True(n1.TryUpsertEdge(txn, 0, 1, 0).IsSuccess());
        Assert.Equal(GraphTxnCoordMode.DistributedSagaCoordinator, Ok(n1.TryGetTxnCoordMode(txn)));
        Assert.True(n1.TryCommitTxn(txn).IsSuccess());
        _transport.Pump(2);
        Assert.Equal(1L, Ok(n2.TryCountEdges()));
    }

    [Fact]
    public void A_write_to_a_partition_led_elsewhere_goes_through_prepare_and_commit_and_abort_or_no_vote_changes_nothing()
    {
        // Without peers there is no replication, so a node sees only what it commits itself or
        // what reaches it through prepare and commit.
        var (n1, n2) = Cluster(2, peers: false) is var dbs ? (dbs[0], dbs[1]) : default;
        Upsert(n1, 0, "Ann");

        // Vertex 1 lies in partition 1, led by n2; without Raft peers it reaches n2 only.
        var txn = Ok(n1.TryBeginTxn());
        Assert.True(n1.TryUpsertVertexCells(txn, 1, [0u], [.. LiveDb.Person("Bob", 2)]).IsSuccess());
        // Prepare leaves one active prepared branch on n2; the abort removes it, and no vertex is
        // written.
        Assert.True(n1.TryPrepareTxn(txn).IsSuccess());
        Assert.Equal(1, Ok(n2.TryDoctorVacuumPlan()).ActivePreparedBranches);
        Assert.True(n1.TryAbortTxn(txn).IsSuccess());
        Assert.Equal(0, Ok(n2.TryDoctorVacuumPlan()).ActivePreparedBranches);
        Assert.Equal(0, Ok(n2.TryCountVertices()));

        txn = Ok(n1.TryBeginTxn());
        // This commit fails at the prepare stage with code MGR_TXN_PREP; after the abort, n2 still
        // has no vertices and no edges.
        Assert.True(n1.TryUpsertEdge(txn, 1, 7, 0).IsSuccess());
        Assert.Equal("MGR_TXN_PREP", ErrOf(n1.TryCommitTxn(txn)).Code);
        Assert.True(n1.TryAbortTxn(txn).IsSuccess());
        Assert.Equal((0, 0L), (Ok(n2.TryCountVertices()), Ok(n2.TryCountEdges())));

        txn = Ok(n1.TryBeginTxn());
        Assert.True(n1.TryUpsertVertexCells(txn, 1, [0u], [.. LiveDb.Person("Bob", 2)]).IsSuccess());
        // The committed vertex lands only on n2, which leads partition 1, while n1 keeps only its
        // own vertex.
        Assert.True(n1.TryCommitTxn(txn).IsSuccess());
        Assert.Equal("1:Bob", Names(n2));
        Assert.Equal("0:Ann", Names(n1));
        // A serializable read on n2 sees the latest commit, and exactly one vertex in it has
        // properties.
        using (var serializable = Ok(n2.TryBeginRead(GraphReadIsolationLevel.Serializable)))
        {
            Assert.Equal(n2.LastCommittedTxnId, serializable.SnapshotTxnId);
            Assert.Single(Ok(serializable.TryEnumerateVertices(LiveDb.PersonType)), v => !v.Properties.IsDefaultOrEmpty);
        }

        // Reopening n2 from its file still shows Bob, so the commit reached disk.
        n2.Dispose();
        Assert.Equal("1:Bob", Names(Open("n2", peer: false)));
    }

    [Fact]
    public void A_commit_decision_recorded_before_a_crash_is_completed_after_reopen()
    {
        var (n1, n2) = Cluster(2, peers: false) is var dbs ? (dbs[0], dbs[1]) : default;
        var txn = Ok(n1.TryBeginTxn());
        Assert.True(n1.TryUpsertVertexCells(txn, 1, [0u], [.. LiveDb.Person("Bob", 2)]).IsSuccess());
        Assert.True(n1.TryPrepareTxn(txn).IsSuccess());
        // With n2 down, the coordinator's commit of the prepared transaction succeeds, yet n2 does
        // not see the write.
        _transport.Down.Add(N("n2"));
        Assert.True(n1.TryCommitPreparedTxn(txn).IsSuccess());
        Assert.Equal("", Names(n2));

        n1.Dispose();
        // The reopen goes straight through the factory rather than `Open`, so this n1 has no Raft;
        // only the transport is attached again.
        var reopened = Ok(PelraNorLiveDatabaseFactory.TryOpenLive(new PelraNorLiveOpenOptions(PathOf("n1"), schemaRegistry: Schema, partitionMap: Map("n1"))));
        _open.Add(reopened);
        Assert.True(reopened.TryAttachClusterRpcTransport(_transport).IsSuccess());
        Assert.Equal("", Names(n2));
        _transport.Down.Clear();
        // The write reaches n2 only after the network is back and recovery is called, and n2 then
        // holds no prepared branch.
        Assert.True(reopened.TryRecoverCoordinatorCommitDecisions().IsSuccess());
        Assert.Equal("1:Bob", Names(n2));
        Assert.Equal(0, Ok(n2.TryDoctorVacuumPlan()).ActivePreparedBranches);
        // Transaction ids continue after the reopen instead of restarting: the next one is 2.
        Assert.Equal(2UL, Ok(reopened.TryBeginTxn()));
    }

    [Fact]
    public void A_commit_whose_raft_write_fails_keeps_no_decision_to_recover_after_the_abort()
    {
        // The transaction writes vertex 0 (partition 0, led by n1) and vertex 1 (partition 1, led
        // by n2).
        var dbs = Cluster(3);
        var n1 = dbs[0];
        var txn = Ok(n1.TryBeginTxn());
        Assert.True(n1.TryUpsertVertexCells(txn, 0, [0u], [.. LiveDb.Person("Ann", 1)]).IsSuccess());
        Assert.True(n1.TryUpsertVertexCells(txn, 1, [0u], [.. LiveDb.Person("Bob", 2)]).IsSuccess());
        Assert.True(n1.TryPrepareTxn(txn).IsSuccess());
        // With both other nodes down, committing the prepared transaction fails with
        // MGR_TXN_COORD, and the transaction is then aborted.
        _transport.Down.UnionWith([N("n2"), N("n3")]);
        Assert.Equal("MGR_TXN_COORD", ErrOf(n1.TryCommitPreparedTxn(txn)).Code);
        Assert.True(n1.TryAbortTxn(txn).IsSuccess());

        _transport.Down.Clear();
        // After the network is back, attaching the transport again and pumping still leaves every
        // node without the vertices.
        Assert.True(n1.TryAttachClusterRpcTransport(_transport).IsSuccess());
        _transport.Pump(2);
        Assert.All(dbs, db => Assert.Equal("", Names(db)));
    }

    [Fact]
    public void Failover_moves_leadership_state_spreads_to_the_other_nodes_and_rebalance_changes_replicas()
    {
        var dbs = Cluster(3);
        Upsert(dbs[0], 0, "Ann");
        Assert.True(Ok(dbs[0].TryIsLocalLeader(0)));

        // n2 takes partition 0 and the term rises to 2; repeating the same failover is refused
        // with MGR_TXN_COORD.
        Assert.True(dbs[1].TryFailoverPartition(new GraphPartitionId(0), N("n1")).IsSuccess());
        Assert.Equal((N("n2"), 2UL), (dbs[1].RaftState.Partitions[new(0)].Leader, dbs[1].RaftState.Partitions[new(0)].Term));
        Assert.True(Ok(dbs[1].TryIsLocalLeader(0)));
        Assert.Equal("MGR_TXN_COORD", ErrOf(dbs[1].TryFailoverPartition(new GraphPartitionId(0), N("n1"))).Code);
        // Until they apply n2's Raft state, n1 and n3 keep the old leadership; afterwards, n1 no
        // longer leads partition 0.
        foreach (var other in new[] { dbs[0], dbs[2] })
        {
            Assert.True(other.TryApplyRaftState(dbs[1].RaftState).IsSuccess());
        }

        Assert.False(Ok(dbs[0].TryIsLocalLeader(0)));
        _transport.Pump(2);
        // Writes from the new leader and from the old one both reach all three nodes.
        Upsert(dbs[1], 1, "Bob");
        Upsert(dbs[0], 2, "Cy");
        Assert.All(dbs, db => Assert.Equal("0:Ann,1:Bob,2:Cy", Names(db)));

        foreach (var db in dbs)
        {
            // The rebalance runs on every node so that all their maps agree. Afterwards, partition
            // 1 is held by n1 and n3, n3 (listed first) leads it, and its term is 2.
            Assert.True(db.TryRebalancePartition(new GraphPartitionId(1), ["n3", "n1"]).IsSuccess());
        }

        Assert.Equal(["n1", "n3"], dbs[0].PartitionMap.Replicas.Where(r => r.PartitionId.Value == 1).Select(r => r.NodeId.Value).Order());
        Assert.True(Ok(dbs[2].TryIsLocalLeader(1)));
        Assert.Equal(2UL, dbs[0].RaftState.Partitions[new(1)].Term);
    }

    [Fact]
    public void Raft_state_with_a_durable_root_survives_reopen()
    {
        // The first open used no Raft root; the two reopens below share `root`, and partition 1's
        // leader and term after the second failover are read back after a further reopen.
        var dbs = Cluster(2);
        Assert.True(dbs[0].TryFailoverPartition(new GraphPartitionId(0), N("n1")).IsSuccess());
        dbs[0].Dispose();
        var root = _dir.File("n1/raft");
        var reopened = Open("n1", root);
        Assert.True(reopened.TryFailoverPartition(new GraphPartitionId(1), N("n2")).IsSuccess());
        reopened.Dispose();
        var again = Open("n1", root);
        Assert.Equal((N("n1"), 2UL), (again.RaftState.Partitions[new(1)].Leader, again.RaftState.Partitions[new(1)].Term));
        Assert.Equal(N("n1"), again.RaftState.Partitions[new(0)].Leader);
    }

    /// <summary>
    /// Closes the databases before deleting the temporary folder that holds their files.
    /// </summary>
    public void Dispose()
    {
        foreach (var db in _open)
        {
            db.Dispose();
        }

        _dir.Dispose();
    }
}
