/*
 * Tests PelraNorLiveDatabase through the LiveDb fixture, covering creation, transactions with
 * prepare and commit, reads, read isolation levels, WAL replay on reopen, checkpoints and
 * read-only opening of the store file. Seed commits transaction 1 with Ann (0) and Bob (1) as
 * Person vertices, a third vertex 2, an edge 0 KNOWS 1 carrying 2019, and an edge 0 LIVES_IN 2.
 * Reopen replaces Db with a database opened again from the same files.
 */
using System.Collections.Immutable;
using LorrovexWire;
using LorrovexWire.IO;
using PelraNor.Diagnostics;
using PelraNor.Model;
using static PelraNor.Tests.StorageCoreTests;

namespace PelraNor.Tests;

public class LiveDatabaseTests
{
    /// <summary>
    /// Skips vertices without properties, such as vertex 2, and prints id:first property.
    /// </summary>
    private static string Names(ImmutableArray<GraphVertexView> vertices) =>
        string.Join(",", vertices.Where(v => !v.Properties.IsDefaultOrEmpty).Select(v => $"{v.Id.Value}:{v.Properties[0]}"));

    [Fact]
    public void Create_builds_an_empty_store_and_refuses_an_existing_one()
    {
        using var live = new LiveDb();
        // Labels keep their creation order, so Person is label 0.
        Assert.Equal(["Person", "City"], live.Db.Catalog.Labels.ToArray());
        Assert.Equal(0, Ok(live.Db.TryCountVertices()));
        Assert.True(live.Db.Schema.TryGetEdgeSchema("KNOWS", out _));

        // A second create at an existing path is refused.
        var again = PelraNorLiveDatabaseFactory.TryCreateLive(new PelraNorCreateLiveOptions(live.Path, ["Person"], []));
        Assert.Equal("MGR_FILE_EXISTS", Err(again).Code);

        // Bad slow-query settings throw before anything is written, so the retry creates the store.
        var other = live.Dir.File("other.mishgraph");
        // A capacity of 0 throws an exception rather than returning an error result.
        var badLog = new GraphSlowQueryLogOptions { Capacity = 0 };
        Assert.Throws<ArgumentOutOfRangeException>(() => PelraNorLiveDatabaseFactory.TryCreateLive(new PelraNorCreateLiveOptions(other, ["Person"], [], slowQueryLog: badLog)));
        // Dispose releases the new store once its creation is confirmed.
        Ok(PelraNorLiveDatabaseFactory.TryCreateLive(new PelraNorCreateLiveOptions(other, ["Person"], []))).Dispose();
    }

    [Fact]
    public void Transaction_upserts_and_deletes_commit_and_an_abort_leaves_nothing()
    {
        using var live = new LiveDb();
        var db = live.Db;
        live.Seed();

        var txn = Ok(db.TryBeginTxn());
        // Only one transaction may be open at a time.
        Assert.Equal("MGR_TXN", Err(db.TryBeginTxn()).Code);
        var body = Ok(db.Schema.TryEncodeVertexProperties("Person", [.. LiveDb.Person("Cy", 7)]));
        Assert.True(db.TryUpsertVertex(txn, 3, [0u], body).IsSuccess());
        // Edge 3 -> 0 of type KNOWS points at the vertex created earlier in the same transaction.
        Assert.True(db.TryUpsertEdge(txn, 3, 0, 0).IsSuccess());
        // A single Int32 cell does not fit the Person schema, and the transaction stays usable for
        // the abort.
        Assert.Equal("MGR_SCHEMA", ErrOf(db.TryUpsertVertexCells(txn, 4, [0u], [LorrovexCellValue.Int32(1)])).Code);
        Assert.True(db.TryAbortTxn(txn).IsSuccess());
        Assert.Equal(3, Ok(db.TryCountVertices()));
        // The abort removed vertex 3 and its edge, leaving the seeded counts.
        Assert.Equal(2L, Ok(db.TryCountEdges()));

        txn = Ok(db.TryBeginTxn());
        // Deletes LIVES_IN (type 1) 0 -> 2 and then Bob.
        Assert.True(db.TryDeleteEdge(txn, 0, 2, 1).IsSuccess());
        Assert.True(db.TryDeleteVertex(txn, 1).IsSuccess());
        Assert.True(db.TryPrepareTxn(txn).IsSuccess());
        // Once the transaction is prepared, further writes are refused.
        Assert.Equal("MGR_TXN_COORD", ErrOf(db.TryUpsertVertex(txn, 3, [1u], [])).Code);
        Assert.True(db.TryCommitPreparedTxn(txn).IsSuccess());

        Assert.Equal(2, Ok(db.TryCountVertices()));
        // Two vertices are live but three slots remain, so the deleted vertex keeps its slot. The
        // edge count is 0 because deleting Bob also removed 0 KNOWS 1.
        Assert.Equal(3, Ok(db.TryCountVertexSlots()));
        Assert.Equal(0L, Ok(db.TryCountEdges()));
        // The transaction is already committed, so committing it again is refused.
        Assert.Equal("MGR_TXN", ErrOf(db.TryCommitPreparedTxn(txn)).Code);
        var unprepared = Ok(db.TryBeginTxn());
        // Commit-prepared needs a prepared transaction.
        Assert.Equal("MGR_TXN_COORD", ErrOf(db.TryCommitPreparedTxn(unprepared)).Code);
    }

    [Fact]
    public void An_upsert_without_labels_deletes_the_vertex_with_its_edges_and_one_with_labels_revives_it_in_the_same_batch()
    {
        using var live = new LiveDb();
        var db = live.Db;
        live.Seed();
        var txn = Ok(db.TryBeginTxn());
        // Empty labels delete vertex 1 together with its KNOWS edge, which leaves 2 vertices and
        // the LIVES_IN edge.
        Assert.True(db.TryUpsertVertex(txn, 1, [], []).IsSuccess());
        Assert.True(db.TryCommitTxn(txn).IsSuccess());
        Assert.Equal((2, 1L), (Ok(db.TryCountVertices()), Ok(db.TryCountEdges())));

        txn = Ok(db.TryBeginTxn());
        Assert.True(db.TryUpsertVertexCells(txn, 1, [0u], [.. LiveDb.Person("Bob", 42)]).IsSuccess());
        // Vertex 1 comes back as Bob with a new edge 1 -> 0; after the checkpoint and reopen, two
        // edges remain.
        Assert.True(db.TryUpsertEdge(txn, 1, 0, 0).IsSuccess());
        var committed = db.TryCommitTxn(txn);
        Assert.True(committed.IsSuccess(), committed.IsError(out var e) ? e.Message : null);
        Assert.True(db.TryCheckpoint().IsSuccess());
        Assert.Equal(2L, Ok(live.Reopen().TryCountEdges()));
    }

    [Fact]
    public void Reads_after_commit_show_vertices_edges_properties_and_catalog()
    {
        using var live = new LiveDb();
        var db = live.Db;
        live.Seed();

        // Seed's commit is transaction 1.
        Assert.Equal(1UL, db.LastCommittedTxnId);
        Assert.Equal((3, 3, 2L), (Ok(db.TryCountVertices()), Ok(db.TryCountVertexSlots()), Ok(db.TryCountEdges())));
        Assert.Equal("0:Ann,1:Bob", Names(Ok(db.TryEnumerateVertices(LiveDb.PersonType))));
        // Enumerating without a vertex type returns no properties.
        Assert.All(Ok(db.TryEnumerateVertices()), v => Assert.Empty(v.Properties));
        Assert.Equal(2, Ok(db.TryEnumerateEdges()).Length);
        var knows = Ok(db.TryEnumerateEdgesWithProperties()).Single(e => e.EdgeType.Value == 0);
        Assert.Equal(LorrovexCellValue.Int32(2019), knows.Properties.Single());
        Assert.Equal(LorrovexCellValue.Int32(2019), Ok(db.TryReadEdge(0, 1, 0)).Properties.Single());
        // Edges are directed, so 1 -> 0 is not found.
        Assert.Equal("MGR_QUERY", Err(db.TryReadEdge(1, 0, 0)).Code);
        Assert.Equal(["KNOWS", "LIVES_IN"], db.Catalog.EdgeTypes.ToArray());
        Assert.Equal("MGR_FORMAT", Err(db.TryDecodePropertyRegion(LiveDb.PersonType)).Code);
    }

    [Fact]
    public void Read_views_see_later_commits_as_their_isolation_level_says()
    {
        using var live = new LiveDb();
        var db = live.Db;
        live.Seed();
        using var readCommitted = Ok(db.TryBeginRead(GraphReadIsolationLevel.ReadCommitted));
        using var snapshot = Ok(db.TryBeginReadSnapshot());
        using var serializable = Ok(db.TryBeginRead(GraphReadIsolationLevel.Serializable));
        // The serializable view reads before the commit that follows.
        Assert.Equal(3, Ok(serializable.TryEnumerateVertices()).Length);

        var txn = Ok(db.TryBeginTxn());
        Assert.True(db.TryUpsertVertexCells(txn, 3, [0u], [.. LiveDb.Person("Cy", 7)]).IsSuccess());
        Assert.True(db.TryCommitTxn(txn).IsSuccess());

        // Read committed sees vertex 3 after its commit.
        Assert.Equal(4, Ok(readCommitted.TryEnumerateVertices()).Length);
        Assert.Equal(3, Ok(snapshot.TryEnumerateVertices()).Length);
        // The snapshot stays at transaction 1 and still sees three vertices.
        Assert.Equal(1UL, snapshot.SnapshotTxnId);
        // The serializable view has already read, and a commit came after that, so its next read
        // fails.
        Assert.Equal("MGR_SERIALIZATION", Err(serializable.TryEnumerateVertices()).Code);
    }

    [Fact]
    public void Reopen_replays_the_wal_and_a_checkpoint_brings_the_data_back_from_the_store_file()
    {
        using var live = new LiveDb();
        live.Seed();
        // Nothing was checkpointed, so the reopened database gets the seeded data by replaying the
        // WAL.
        var db = live.Reopen();
        Assert.Equal(1UL, db.LastCommittedTxnId);
        Assert.Equal("0:Ann,1:Bob", Names(Ok(db.TryEnumerateVertices(LiveDb.PersonType))));
        Assert.Equal(LorrovexCellValue.Int32(2019), Ok(db.TryReadEdge(0, 1, 0)).Properties.Single());

        Assert.True(db.TryCheckpoint().IsSuccess());
        // After the checkpoint the WAL is 16 bytes long, yet the next reopen still finds the data,
        // so it now comes from the store file.
        Assert.Equal(16L, new FileInfo(db.WalPath).Length);
        db = live.Reopen();
        Assert.Equal("0:Ann,1:Bob", Names(Ok(db.TryEnumerateVertices(LiveDb.PersonType))));
        Assert.Equal(LorrovexCellValue.Int32(2019), Ok(db.TryReadEdge(0, 1, 0)).Properties.Single());
        // The index seek for name Bob still finds one vertex after the reopen.
        Assert.Single(Ok(db.TrySeekVertices("Person", new([new(0, LorrovexCellValue.Utf8String("Bob"))]))).VertexIds);
    }

    [Fact]
    public void Read_only_open_shows_the_checkpointed_store_and_refuses_short_or_missing_files()
    {
        using var live = new LiveDb();
        live.Seed();
        // The checkpoint puts the seeded data into the store file that the read-only open reads.
        Assert.True(live.Db.TryCheckpoint().IsSuccess());

        var store = Ok(PelraNorDatabase.TryOpenGraphReadOnly(live.Path));
        Assert.Equal("0:Ann,1:Bob", Names(Ok(store.TryEnumerateVertices(LiveDb.PersonType))));
        // The read-only store's edges match the live ones by source, target and type.
        Assert.Equal(Ok(live.Db.TryEnumerateEdges()).Select(e => (e.Source, e.Target, e.EdgeType)), Ok(store.TryEnumerateEdges()).Select(e => (e.Source, e.Target, e.EdgeType)));
        Assert.Equal(live.Db.Catalog.Labels.ToArray(), store.Catalog.Labels.ToArray());

        Assert.Equal("MGR_NOT_FOUND", Err(PelraNorDatabase.TryOpenGraphReadOnly(live.Dir.File("missing.mishgraph"))).Code);
        var shortFile = live.Dir.File("short.mishgraph");
        // A file of 100 zero bytes is too short to be a store.
        File.WriteAllBytes(shortFile, new byte[100]);
        Assert.Equal("MGR_FORMAT", Err(PelraNorDatabase.TryOpenGraphReadOnly(shortFile, PhysicalReadOnlyFileStreamPort.Instance)).Code);
        // A path of only whitespace is refused before any file is touched.
        Assert.Equal("MGR_PATH", Err(PelraNorDatabase.TryOpenGraphReadOnly(" ")).Code);
    }
}
