/*
 * Runs the live database's higher-level features end to end on small committed graphs: secondary
 * and unique indexes, vector, full-text and geo search, graph algorithms, catalog and schema
 * migration, backup and restore, vacuum, RDF quads, slow-query logging and partition placement.
 * Rich() builds the main fixture, four Person vertices with every RichType field plus City 4 and
 * five edges, while other tests use LiveDb.Seed's three-vertex graph. Each test owns its LiveDb
 * through using, and Commit wraps begin, staging and a checked commit.
 */
using System.Numerics;
using LorrovexWire;
using NetTopologySuite.Geometries;
using PelraNor.Backup;
using PelraNor.Diagnostics;
using PelraNor.Geo;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Text;
using PelraNor.Topology;
using PelraNor.Vector;
using static PelraNor.Tests.StorageCoreTests;

namespace PelraNor.Tests;

public class LiveJobsTests
{
    /// <summary>Person: name (unique), age (indexed), emb, bio, area.</summary>
    private static readonly LorrovexTypeDescriptor RichType = new([
        new LorrovexFieldDescriptor(0, "name", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(1, "age", LorrovexWireType.Int32),
        new LorrovexFieldDescriptor(2, "emb", LorrovexWireType.Embedding3F32),
        new LorrovexFieldDescriptor(3, "bio", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(4, "area", LorrovexWireType.Envelope)]);

    /// <summary>
    /// With IsUnique set, the name index refuses a commit in which two Person vertices share a name
    /// (MGR_UNIQUE); the age index allows repeats.
    /// </summary>
    private static readonly GraphLabelPropertySchema RichSchema = new("Person", RichType, [
        new GraphIndexDescriptor([new GraphIndexField(0)], IsUnique: true),
        new GraphIndexDescriptor([new GraphIndexField(1)])]);

    /// <summary>
    /// Bob's embedding (0.9, 0.1, 0) sits near Ann's (1, 0, 0), while Cy and Di point along the
    /// other axes. The word foxes occurs in the bios of Ann and Di, and quick in those of Ann and
    /// Cy.
    /// </summary>
    private static readonly (string Name, int Age, Vector3 Emb, string Bio)[] People =
    [
        ("Ann", 31, new(1, 0, 0), "likes quick brown foxes"),
        ("Bob", 42, new(0.9f, 0.1f, 0), "a lazy dog owner"),
        ("Cy", 25, new(0, 1, 0), "quick thinker"),
        ("Di", 38, new(0, 0, 1), "reads about foxes")
    ];

    /// <summary>
    /// Person i gets Envelope(10i, 10i + 5, 0, 5), so the first ranges are Ann 0..5, Bob 10..15, Cy
    /// 20..25 and Di 30..35. The name argument replaces only the name, so a test can reuse another
    /// person's cells under a clashing name.
    /// </summary>
    private static LorrovexCellValue[] Cells(int i, string? name = null) =>
    [
        LorrovexCellValue.Utf8String(name ?? People[i].Name), LorrovexCellValue.Int32(People[i].Age), LorrovexCellValue.Vector3(People[i].Emb),
        LorrovexCellValue.Utf8String(People[i].Bio), LorrovexCellValue.Envelope(new LorrovexEnvelope(i * 10, (i * 10) + 5, 0, 5))
    ];

    /// <summary>Four people; 0 -KNOWS-> 1 -KNOWS-> 2, 0 -KNOWS-> 2, 3 -KNOWS-> 0; 0 -LIVES_IN-> 4 (a City).</summary>
    private static LiveDb Rich()
    {
        var live = new LiveDb(labelSchemas: [RichSchema]);
        var db = live.Db;
        var txn = Ok(db.TryBeginTxn());
        for (var i = 0; i < People.Length; i++)
        {
            Assert.True(db.TryUpsertVertexCells(txn, (ulong)i, [0u], [.. Cells(i)]).IsSuccess());
        }

        Assert.True(db.TryUpsertVertex(txn, 4, [1u], []).IsSuccess());
        // All four are KNOWS edges (type 0). The edge from 3 into 0 makes 2 reachable from 3, but
        // 3 is not reachable from 2.
        foreach (var (s, t) in new (ulong, ulong)[] { (0, 1), (1, 2), (0, 2), (3, 0) })
        {
            Assert.True(db.TryUpsertEdge(txn, s, t, 0).IsSuccess());
        }

        Assert.True(db.TryUpsertEdge(txn, 0, 4, 1).IsSuccess());
        Assert.True(db.TryCommitTxn(txn).IsSuccess());
        return live;
    }

    /// <summary>
    /// Stage runs against a fresh transaction; if the commit fails, the test fails with the error
    /// message.
    /// </summary>
    private static void Commit(PelraNorLiveDatabase db, Action<ulong> stage)
    {
        var txn = Ok(db.TryBeginTxn());
        stage(txn);
        var committed = db.TryCommitTxn(txn);
        Assert.True(committed.IsSuccess(), committed.IsError(out var e) ? e.Message : null);
    }

    [Fact]
    public void Seek_finds_by_equality_and_range_and_a_unique_index_refuses_a_duplicate()
    {
        using var live = Rich();
        var db = live.Db;
        // Equality on field 0 goes through the unique name index, so the access path is
        // SecondaryIndex and the single hit is Bob, id 1.
        var bob = Ok(db.TrySeekVertices("Person", new([new(0, LorrovexCellValue.Utf8String("Bob"))])));
        Assert.Equal((GraphAccessPathKind.SecondaryIndex, 1UL), (bob.AccessPath, bob.VertexIds.Single().Value));
        // A range bound on the age field is expected to fail with MGR_INDEX, while an equality
        // seek on that same field finds Ann.
        var range = new GraphIndexSeekSpec([], new GraphIndexRangeBound(1, LorrovexCellValue.Int32(30), LorrovexCellValue.Int32(40)));
        Assert.Equal("MGR_INDEX", Err(db.TrySeekVertices("Person", range)).Code);
        var thirties = Ok(db.TrySeekVertices("Person", new([new(1, LorrovexCellValue.Int32(31))])));
        Assert.Equal(0UL, thirties.VertexIds.Single().Value);
        Assert.True(db.TryValidateUniqueIndexes().IsSuccess());

        var txn = Ok(db.TryBeginTxn());
        // Vertex 5 takes Cy's cells under the name Ann, so at commit the unique name index
        // collides with vertex 0.
        Assert.True(db.TryUpsertVertexCells(txn, 5, [0u], [.. Cells(2, "Ann")]).IsSuccess());
        Assert.Equal("MGR_UNIQUE", ErrOf(db.TryCommitTxn(txn)).Code);
        // The refused transaction is still aborted explicitly. The count stays at 5, the four
        // people and the City, so none of its writes were applied.
        Assert.True(db.TryAbortTxn(txn).IsSuccess());
        Assert.Equal(5, Ok(db.TryCountVertices()));

        // Ann's vertex becomes a City (no schema) in the same transaction, so her name is free.
        Commit(db, txn =>
        {
            Assert.True(db.TryUpsertVertex(txn, 0, [1u], []).IsSuccess());
            Assert.True(db.TryUpsertVertexCells(txn, 5, [0u], [.. Cells(2, "Ann")]).IsSuccess());
        });
    }

    [Fact]
    public void Vector_index_searches_recommends_keeps_up_and_survives_checkpoint_and_reopen()
    {
        using var live = Rich();
        var db = live.Db;
        // Dimension 3 matches Embedding3F32; the same descriptor on bio, a string field, is
        // refused with MGR_VECTOR.
        Assert.True(db.TryRegisterVectorIndex(new GraphVectorIndexDescriptor("Person", "emb", 3, Kind: GraphVectorIndexKind.Hnsw)).IsSuccess());
        Assert.Equal("MGR_VECTOR", ErrOf(db.TryRegisterVectorIndex(new GraphVectorIndexDescriptor("Person", "bio", 3))).Code);

        // The query (1, 0.05, 0) is nearest to Ann (1, 0, 0) and next to Bob (0.9, 0.1, 0), which
        // gives [0, 1].
        ulong[] Top2(PelraNorLiveDatabase d) => [.. Ok(d.TrySearchVectorNeighbors("Person", "emb", [1f, 0.05f, 0f], 2)).Hits.Select(h => h.VertexId)];
        Assert.Equal([0UL, 1UL], Top2(db));
        Assert.Equal(2UL, Ok(db.TrySearchVectorNeighbors("Person", "emb", LorrovexCellValue.Vector3(new(0, 0.9f, 0.1f)), 1)).Hits.Single().VertexId);
        // With one result asked for around Ann's own embedding, the hit is Bob, so the source
        // vertex is left out.
        Assert.Equal(1UL, Ok(db.TryRecommendSimilarVertices("Person", "emb", 0, 1)).Hits.Single().VertexId);
        Assert.Equal(2UL, Ok(db.TryRecommendCoInteracted(1, "KNOWS", 5)).Hits.Single().VertexId);

        // Di's embedding moves to (1, 0.04, 0), which is 0.01 from the query against Ann's 0.05.
        // The committed update therefore reorders the top two to [3, 0] without the index being
        // registered again.
        Commit(db, txn => Assert.True(db.TryUpsertVertexCells(txn, 3, [0u], [LorrovexCellValue.Utf8String("Di"), LorrovexCellValue.Int32(38),
            LorrovexCellValue.Vector3(new(1, 0.04f, 0)), LorrovexCellValue.Utf8String("x"), LorrovexCellValue.Envelope(new(0, 1, 0, 1))]).IsSuccess()));
        Assert.Equal([3UL, 0UL], Top2(db));

        Assert.True(db.TryCheckpoint().IsSuccess());
        // The same order after a checkpoint and Reopen shows that the index registration and its
        // data come back with the store.
        Assert.Equal([3UL, 0UL], Top2(live.Reopen()));
    }

    [Fact]
    public void Full_text_and_geo_indexes_search_and_explain_and_the_advisor_suggests_them()
    {
        using var live = Rich();
        var db = live.Db;
        Assert.Contains(Ok(db.TrySuggestFullTextAndGeoIndexes()).Suggestions, s => s.PropertyFieldName == "bio");
        Assert.True(db.TryRegisterFullTextIndex(new GraphFullTextIndexDescriptor("Person", "bio")).IsSuccess());
        Assert.DoesNotContain(Ok(db.TrySuggestFullTextAndGeoIndexes()).Suggestions, s => s.PropertyFieldName == "bio");
        // Upper-case FOXES still finds Ann and Di; Order() takes ranking out of the comparison.
        Assert.Equal([0UL, 3UL], Ok(db.TrySearchFullText("Person", "bio", "FOXES", 10)).Hits.Select(h => h.VertexId).Order());
        // AnyToken matches a bio that holds either word: Ann (both), Cy (quick) and Di (foxes),
        // three hits in all.
        Assert.Equal(3, Ok(db.TrySearchFullText("Person", "bio", "quick foxes", 10, GraphFullTextMatchMode.AnyToken, GraphFullTextRanking.Bm25)).Hits.Count);
        Assert.Equal("MGR_FTS", Err(db.TrySearchFullText("Person", "bio", "  ", 10)).Code);
        Assert.Equal("FullTextIndexSeek", Ok(db.TryExplainFullTextSearch("Person", "bio", "quick", 10)).Nodes.Single().Operator);

        Assert.True(db.TryRegisterGeoIndex(new GraphGeoIndexDescriptor("Person", "area")).IsSuccess());
        // The box (12, 22, 1, 2) meets Bob's 10..15 and Cy's 20..25 but neither Ann's 0..5 nor
        // Di's 30..35, which gives [1, 2].
        Assert.Equal([1UL, 2UL], Ok(db.TrySearchGeo("Person", "area", new LorrovexEnvelope(12, 22, 1, 2), GraphGeoBboxPredicate.IntersectsBbox, 10)).Hits.Select(h => h.VertexId).Order());
        Assert.Equal("GeoIndexSeek", Ok(db.TryExplainGeoSearch("Person", "area", new LorrovexEnvelope(0, 1, 0, 1), GraphGeoBboxPredicate.WithinBbox, 10)).Nodes.Single().Operator);
        // A box whose first bound exceeds its second, or one that holds NaN, is refused with
        // MGR_GEO.
        Assert.Equal("MGR_GEO", Err(db.TrySearchGeo("Person", "area", new LorrovexEnvelope(5, 1, 0, 1), GraphGeoBboxPredicate.IntersectsBbox, 10)).Code);
        Assert.Equal("MGR_GEO", Err(db.TrySearchGeo("Person", "area", new LorrovexEnvelope(double.NaN, 1, 0, 1), GraphGeoBboxPredicate.Intersects, 10)).Code);
        // A WKB square from -1 to 6 on both axes contains only Ann's area, 0..5 by 0..5; the
        // geometry overloads take the bytes from AsBinary.
        var box = new GeometryFactory().CreatePolygon([new(-1, -1), new(6, -1), new(6, 6), new(-1, 6), new(-1, -1)]).AsBinary();
        Assert.Equal(0UL, Ok(db.TrySearchGeo("Person", "area", box, GraphGeoBboxPredicate.Within, 10)).Hits.Single().VertexId);
        Assert.Equal("GeoIndexSeek", Ok(db.TryExplainGeoSearch("Person", "area", box, GraphGeoBboxPredicate.Intersects, 10)).Nodes.Single().Operator);
    }

    [Fact]
    public void Algorithms_answer_through_committed_queries_and_through_a_snapshot()
    {
        using var live = Rich();
        var db = live.Db;
        // Each algorithm below runs both on db and on this snapshot of the same committed graph,
        // with matching expectations.
        using var snapshot = Ok(db.TryBeginReadSnapshot());

        // Traversal follows out-edges: from 0 it reaches 1, 2 and City 4 but never 3, whose only
        // edge points into 0. Limiting the walk to KNOWS drops 4.
        Assert.Equal([0UL, 1UL, 2UL, 4UL], Ok(db.TryBreadthFirst(0)).VisitOrder.Select(v => v.Value));
        Assert.Equal([0UL, 1UL, 2UL], Ok(snapshot.TryBreadthFirst(0, edgeTypeName: "KNOWS")).VisitOrder.Select(v => v.Value));
        // Ignoring direction, the edges 3→0 and 0→4 join all five vertices into one component.
        Assert.Single(Ok(db.TryWeaklyConnectedComponents()).Components);
        Assert.Single(Ok(snapshot.TryWeaklyConnectedComponents()).Components);
        var rank = Ok(db.TryPageRank()).Scores;
        // Cy gets links from Ann and Bob, while Di gets none.
        Assert.True(rank[2] > rank[3]);
        Assert.Equal(rank.Count, Ok(snapshot.TryPageRank()).Scores.Count);
        // The direct edge 0→2 makes 3→0→2 shorter than the route through Bob, with a total weight
        // of 2; nothing leads from 2 back to 3.
        Assert.Equal([3UL, 0UL, 2UL], Ok(db.TryShortestPath(3, 2)).Path.Select(v => v.Value));
        Assert.Equal(2d, Ok(snapshot.TryShortestPath(3, 2, weighted: true)).TotalWeight);
        Assert.False(Ok(db.TryShortestPath(2, 3)).Found);
        // Ann's degree of 4 counts her three out-edges (to 1, 2 and 4) and the in-edge from 3.
        Assert.Equal(4d, Ok(db.TryDegreeCentrality()).Scores[0]);
        Assert.Equal(4d, Ok(snapshot.TryDegreeCentrality()).Scores[0]);
        // There is one score per vertex, five in all; a fixed seed is passed to the sampled and
        // randomised algorithms.
        Assert.Equal(5, Ok(db.TryBetweennessCentralitySampled(5, seed: 1)).Scores.Count);
        Assert.Equal(5, Ok(snapshot.TryBetweennessCentralitySampled(5, seed: 1)).Scores.Count);
        Assert.Equal(5, Ok(db.TryLabelPropagationCommunities(seed: 1)).Communities.Sum(c => c.Length));
        Assert.Equal(5, Ok(snapshot.TryLabelPropagationCommunities(seed: 1)).Communities.Sum(c => c.Length));
        // The paths 0→2 and 0→1→2 share no edge, so the maximum flow from 0 to 2 is 2.
        Assert.Equal(2d, Ok(db.TryMinCut(0, 2)).MaxFlow);
        Assert.Equal(2d, Ok(snapshot.TryMinCut(0, 2)).MaxFlow);
        // Depth 1 around Ann keeps her out-neighbours 1, 2 and 4 but not 3; with KNOWS only, three
        // vertices remain.
        Assert.Equal([0UL, 1UL, 2UL, 4UL], Ok(db.TryExtractContextSubgraph(0, 1, 10)).VertexIds.Order());
        Assert.Equal(3, Ok(snapshot.TryExtractContextSubgraph(0, 1, 10, "KNOWS")).VertexIds.Count);
        Assert.True(db.TryRequireSinglePartitionAlgoTopology().IsSuccess());
    }

    [Fact]
    public void Labels_edge_types_and_schema_migrations_apply_and_old_rows_read_new_fields_as_null()
    {
        using var live = new LiveDb();
        live.Seed();
        var db = live.Db;
        // Registering Company a second time is refused. New names are appended, so Company becomes
        // label 2 and WORKS_AT becomes edge type 2.
        Assert.True(db.TryRegisterLabel("Company").IsSuccess());
        Assert.Equal("MGR_SCHEMA", ErrOf(db.TryRegisterLabel("Company")).Code);
        Assert.True(db.TryRegisterEdgeType("WORKS_AT", checkpoint: false).IsSuccess());
        Assert.Equal(["Person", "City", "Company"], db.Catalog.Labels.ToArray());
        Assert.Equal("WORKS_AT", db.Catalog.EdgeTypes[2]);

        var widened = new LorrovexTypeDescriptor([.. LiveDb.PersonType.Fields, new LorrovexFieldDescriptor(2, "email", LorrovexWireType.Utf8String)]);
        // Appending email as field 2 is accepted, while replacing Person's fields with those of
        // KnowsType is refused.
        Assert.True(db.TryMigrateSchema([LiveDb.PersonSchema with { PropertyType = widened }]).IsSuccess());
        Assert.Equal("MGR_SCHEMA", ErrOf(db.TryMigrateSchema([new GraphLabelPropertySchema("Person", LiveDb.KnowsType)])).Code);
        // Ann was written before the migration. Read through the widened type, her name keeps its
        // value and email is null.
        var ann = Ok(db.TryEnumerateVertices(widened)).First();
        Assert.Equal(("Ann", true), (ann.Properties[0].GetUtf8String(), ann.Properties[2].IsNull));
        Commit(db, txn => Assert.True(db.TryUpsertVertexCells(txn, 3, [0u], [.. LiveDb.Person("Eve", 5), LorrovexCellValue.Utf8String("e@x")]).IsSuccess()));

        var knows = new LorrovexTypeDescriptor([.. LiveDb.KnowsType.Fields, new LorrovexFieldDescriptor(1, "weight", LorrovexWireType.Double)]);
        // KNOWS gains a weight field; the seeded edge 0→1 keeps since = 2019 and reads weight as
        // null.
        Assert.True(db.TryMigrateEdgeSchema([new GraphEdgePropertySchema("KNOWS", knows)]).IsSuccess());
        var bag = Ok(db.TryReadEdge(0, 1, 0)).Properties;
        Assert.Equal((LorrovexCellValue.Int32(2019), true), (bag[0], bag[1].IsNull));
    }

    [Fact]
    public void A_schema_migration_that_the_indexes_refuse_changes_nothing()
    {
        var cityType = new LorrovexTypeDescriptor([new LorrovexFieldDescriptor(0, "title", LorrovexWireType.Utf8String)]);
        using var live = new LiveDb(labelSchemas: [LiveDb.PersonSchema, new GraphLabelPropertySchema("City", cityType)]);
        var db = live.Db;
        // With a full-text index on City.title, the Person migration fails with MGR_FORMAT. The
        // rows committed afterwards still use the two-cell Person shape and City's title.
        Assert.True(db.TryRegisterFullTextIndex(new GraphFullTextIndexDescriptor("City", "title")).IsSuccess());
        var widened = new LorrovexTypeDescriptor([.. LiveDb.PersonType.Fields, new LorrovexFieldDescriptor(2, "email", LorrovexWireType.Utf8String)]);
        Assert.Equal("MGR_FORMAT", ErrOf(db.TryMigrateSchema([LiveDb.PersonSchema with { PropertyType = widened }])).Code);
        Commit(db, txn =>
        {
            Assert.True(db.TryUpsertVertexCells(txn, 0, [0u], [.. LiveDb.Person("Ann", 31)]).IsSuccess());
            Assert.True(db.TryUpsertVertexCells(txn, 1, [1u], [LorrovexCellValue.Utf8String("Oslo")]).IsSuccess());
        });
    }

    [Fact]
    public void Backup_and_restore_bring_the_data_back_in_a_new_path()
    {
        using var live = new LiveDb();
        live.Seed();
        var backupRoot = live.Dir.File("backup");
        var manifest = Ok(live.Db.TryBackup(backupRoot));
        // Seed commits one transaction, so the manifest records transaction id 1.
        Assert.Equal(1UL, manifest.LastCommittedTxnId);
        // The manifest read back from disk equals the one TryBackup returned; a path that holds no
        // backup yields MGR_RESTORE.
        Assert.Equal(manifest, Ok(PelraNorLiveDatabaseFactory.TryReadBackupManifest(backupRoot)));
        Assert.Equal("MGR_RESTORE", Err(PelraNorLiveDatabaseFactory.TryReadBackupManifest(live.Dir.File("nothing"))).Code);

        // A bundle without its prepared-transaction sidecar is refused before anything is written.
        var sidecar = Path.Combine(backupRoot, manifest.PreparedTxnRelativePath!);
        var sidecarBytes = File.ReadAllBytes(sidecar);
        File.Delete(sidecar);
        var target = live.Dir.File("restored/graph.mishgraph");
        Assert.Equal("MGR_RESTORE", Err(PelraNorLiveDatabaseFactory.TryRestoreLive(new GraphBackupRestoreOptions(backupRoot, target))).Code);
        Assert.False(File.Exists(target));
        // The sidecar is put back so the following restore sees a complete bundle.
        File.WriteAllBytes(sidecar, sidecarBytes);

        // The registry lists only the Person schema, yet the KNOWS since cell is still expected to
        // read back as 2019.
        var schema = Ok(GraphSchemaRegistry.TryCreate(["Person", "City"], [LiveDb.PersonSchema], ["KNOWS", "LIVES_IN"], []));
        using var restored = Ok(PelraNorLiveDatabaseFactory.TryRestoreLive(new GraphBackupRestoreOptions(backupRoot, target, schemaRegistry: schema)));
        Assert.Equal(3, Ok(restored.TryCountVertices()));
        Assert.Equal(LorrovexCellValue.Int32(2019), Ok(restored.TryReadEdge(0, 1, 0)).Properties.Single());

        var clusterRoot = live.Dir.File("cluster");
        // A second sharded backup into the same root is refused with MGR_FILE_EXISTS. On a single
        // node the catalog holds one shard, with node id local, which is also the coordinator.
        var catalog = Ok(live.Db.TryBackupSharded(clusterRoot));
        Assert.Equal("MGR_FILE_EXISTS", Err(live.Db.TryBackupSharded(clusterRoot)).Code);
        Assert.Equal("local", Ok(PelraNorLiveDatabaseFactory.TryReadClusterBackupManifest(clusterRoot)).Shards.Single().NodeId);
        Assert.Equal("local", catalog.CoordinatorNodeId);
        using var shard = Ok(PelraNorLiveDatabaseFactory.TryRestoreShardedLive(new GraphClusterBackupRestoreOptions(clusterRoot, live.Dir.File("shard/graph.mishgraph"), schemaRegistry: schema)));
        Assert.Equal(2L, Ok(shard.TryCountEdges()));
    }

    [Fact]
    public void Vacuum_doctor_and_sidecar_compaction_run_on_an_idle_database()
    {
        using var live = new LiveDb();
        live.Seed();
        var db = live.Db;
        // Deleting Oslo leaves one tombstone beside the two live vertices, Ann and Bob, and the
        // vacuum plan reports exactly that.
        Commit(db, txn => Assert.True(db.TryDeleteVertex(txn, 2).IsSuccess()));
        var plan = Ok(db.TryDoctorVacuumPlan());
        Assert.Equal((1, 2, true), (plan.TombstoneVertices, plan.AliveVertices, plan.RecommendVacuum));
        Assert.True(db.TryCompactPreparedTxnSidecar().IsSuccess());
        var vacuum = Ok(db.TryVacuum());
        Assert.True(vacuum.Checkpointed);
        Assert.Equal(16L, new FileInfo(db.WalPath).Length);

        // While a transaction is open, both vacuum and sidecar compaction are refused with
        // MGR_TXN; aborting the transaction returns the database to idle.
        var txn = Ok(db.TryBeginTxn());
        Assert.Equal("MGR_TXN", Err(db.TryVacuum()).Code);
        Assert.Equal("MGR_TXN", ErrOf(db.TryCompactPreparedTxnSidecar()).Code);
        Assert.True(db.TryAbortTxn(txn).IsSuccess());
    }

    [Fact]
    public void Rdf_quads_materialize_upsert_and_survive_reopen()
    {
        using var live = new LiveDb();
        live.Seed();
        var db = live.Db;
        // Three type quads, four property quads and two edge quads.
        Assert.Equal(9, Ok(db.TryMaterializeLpgAsRdf()));
        // A second materialization adds nothing, and the same quad upserted twice counts once: 9 +
        // 1 = 10.
        Assert.Equal(0, Ok(db.TryMaterializeLpgAsRdf()));
        Assert.True(db.TryUpsertQuad(new RdfQuad("urn:a", "urn:p", "x", "urn:g")).IsSuccess());
        Assert.True(db.TryUpsertQuad(new RdfQuad("urn:a", "urn:p", "x", "urn:g")).IsSuccess());
        Assert.Equal(10, db.RdfQuadCount);
        // The count holds after a reopen, and again after a checkpoint and a second reopen.
        Assert.Equal(10, live.Reopen().RdfQuadCount);
        Assert.True(live.Db.TryCheckpoint().IsSuccess());
        Assert.Equal(10, live.Reopen().RdfQuadCount);
    }

    [Fact]
    public void Slow_queries_are_recorded_read_and_cleared()
    {
        using var live = new LiveDb();
        var db = live.Db;
        // Of the two recordings, only the one-second SPARQL query is kept; the one-millisecond GQL
        // query is not.
        Assert.True(GraphQueryDiagnostics.TryRecordSlowQuery(db, GraphQueryLanguage.Sparql, "SELECT * WHERE { ?s ?p ?o }", TimeSpan.FromSeconds(1)).IsSuccess());
        Assert.True(GraphQueryDiagnostics.TryRecordSlowQuery(db, GraphQueryLanguage.Gql, "MATCH (n) RETURN n", TimeSpan.FromMilliseconds(1)).IsSuccess());
        var entry = Ok(db.TryGetSlowQueries()).Single();
        Assert.Equal(GraphQueryLanguage.Sparql, entry.Language);
        Assert.True(db.TryClearSlowQueryLog().IsSuccess());
        Assert.Empty(Ok(db.TryGetSlowQueries()));
        Assert.Throws<ArgumentNullException>(() => GraphQueryDiagnostics.TryRecordSlowQuery(null!, GraphQueryLanguage.Gql, "x", TimeSpan.Zero));
    }

    [Fact]
    public void Partitions_resolve_vertices_and_edges_on_a_store_with_several_partitions()
    {
        using var live = new LiveDb(partitionCount: 3);
        var db = live.Db;
        Assert.Equal(3, db.PartitionMap.PartitionCount);
        // The expectations fit id modulo the partition count: vertex 5 → 2, 4 → 1, 6 → 0. Edge (4,
        // 6) places its source and target in that order.
        Assert.Equal(2u, Ok(db.TryResolvePartition(5)).Value);
        Assert.Equal(new GraphEdgePartitionPlacement(new(1), new(0)), Ok(db.TryResolveEdgePartitions(4, 6)));
        Assert.True(Ok(db.TryIsLocalLeader(7)));
        Assert.Equal("MGR_ALGO", ErrOf(db.TryRequireSinglePartitionAlgoTopology()).Code);
    }
}
