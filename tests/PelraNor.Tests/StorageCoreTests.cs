/*
 * Tests the storage layer beneath the live database directly: LiveGraphEngine with store-file
 * materialization and loading, the header, catalog and adjacency codecs, WAL frames and payloads
 * with replay, backup and cluster manifests, the prepared-transaction sidecar, partition maps and
 * the schema registry. Most tests write bytes or files and read them back. They then damage them
 * by truncating, flipping or appending bytes and expect a particular error code. Ok, Err and ErrOf
 * unwrap Result values with assertions and are shared with LiveJobsTests and LiveDb.
 */
using System.Collections.Immutable;
using LorrovexWire;
using LorrovexWire.IO;
using PelraNor.Backup;
using PelraNor.Cluster;
using PelraNor.Format;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Topology;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Tests;

public class StorageCoreTests
{
    private static readonly LorrovexTypeDescriptor PersonType = new([
        new LorrovexFieldDescriptor(0, "name", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(1, "age", LorrovexWireType.Int32)]);

    private static readonly LorrovexTypeDescriptor KnowsType = new([
        new LorrovexFieldDescriptor(0, "since", LorrovexWireType.Int32)]);

    /// <summary>
    /// Only Person and KNOWS get property types; City and LIVES_IN have none, so encoding City
    /// cells fails.
    /// </summary>
    private static GraphSchemaRegistry Schema() => Ok(GraphSchemaRegistry.TryCreate(
        ["Person", "City"], [new GraphLabelPropertySchema("Person", PersonType)],
        ["KNOWS", "LIVES_IN"], [new GraphEdgePropertySchema("KNOWS", KnowsType)]));

    /// <summary>
    /// The engine takes row bodies that are already encoded, so rows are encoded here against
    /// PersonType.
    /// </summary>
    private static byte[] Row(string name, int age) =>
        Ok(LorrovexSlabV2Codec.TryEncodeRowBody(PersonType, [LorrovexCellValue.Utf8String(name), LorrovexCellValue.Int32(age)]));

    [Fact]
    public void Store_file_written_by_builder_reads_back_unchanged()
    {
        var schema = Schema();
        var engine = new LiveGraphEngine(["Person", "City"], ["KNOWS", "LIVES_IN"]);
        Assert.True(engine.UpsertVertex(0, [0u], Row("Ann", 31)).IsSuccess());
        Assert.True(engine.UpsertVertex(1, [0u], Row("Bob", 42)).IsSuccess());
        Assert.True(engine.UpsertVertex(2, [1u], []).IsSuccess());
        // Cy is upserted and then deleted, leaving id 3 as a tombstone that the loaded engine must
        // still report.
        Assert.True(engine.UpsertVertex(3, [0u], Row("Cy", 7)).IsSuccess());
        Assert.True(engine.DeleteVertex(3).IsSuccess());
        Assert.True(engine.UpsertEdge(0, 1, 0).IsSuccess());
        Assert.True(engine.UpsertEdge(0, 2, 1).IsSuccess());
        // Edge cells are encoded through the registry's KNOWS schema and then set on the existing
        // 0→1 edge.
        var since = Ok(schema.TryEncodeEdgeProperties("KNOWS", [LorrovexCellValue.Int32(2019)]));
        Assert.True(engine.UpsertEdgeCells(0, 1, 0, since).IsSuccess());

        // The single RDF quad gives the file an RDF region; no vector index exists, so no vector
        // region is written.
        var file = Ok(engine.TryMaterializePrimary(schema, [new RdfQuad("s", "p", "o")]));
        var header = Ok(GraphFileHeader.TryParse(file));
        Assert.True(header.HasCatalogRegion && header.HasAdjacencyRegion && header.HasRdfRegion && header.HasEdgePropertyRegion);
        Assert.False(header.HasVectorRegion);

        var loaded = Ok(LiveGraphEngine.TryLoadFromPrimary(file));
        // Both registries are empty, yet the 0→1 edge is expected to carry since = 2019 read from
        // the file.
        var resolved = Ok(GraphLiveEdgePropertyResolver.TryResolveAndHydrate(GraphSchemaRegistry.Empty, GraphSchemaRegistry.Empty, header, file, loaded));
        Assert.Equal(engine.VertexCount, loaded.VertexCount);
        Assert.True(loaded.IsTombstone(3));
        // ViewComparer compares views on a string of id, labels and properties, so views with
        // equal content count as equal.
        Assert.Equal(engine.EnumerateVertices(PersonType), loaded.EnumerateVertices(PersonType), new ViewComparer<Model.GraphVertexView>(v => $"{v.Id}{string.Join(",", v.Labels)}{string.Join(",", v.Properties)}"));
        var edges = loaded.EnumerateEdges(resolved);
        Assert.Equal(2, edges.Length);
        Assert.Equal(LorrovexCellValue.Int32(2019), Assert.Single(edges, e => e.Target.Value == 1).Properties.Single());
        Assert.Single(Ok(GraphPrimaryRegionLoader.TryLoadRdf(header, file)).Snapshot());
    }

    [Fact]
    public void Damaged_store_headers_and_regions_are_refused()
    {
        var file = Ok(GraphStoreBuilder.TryBuildEmpty(["Person"], ["KNOWS"], GraphSchemaRegistry.Empty));
        Assert.True(GraphFileHeader.TryParse(file).IsSuccess(out _, out _));

        // A 100-byte prefix, a changed first byte and two bytes overwritten with 0xFF are each
        // refused with MGR_FORMAT.
        Assert.Equal("MGR_FORMAT", Err(GraphFileHeader.TryParse(file.AsSpan(0, 100))).Code);
        var badMagic = (byte[])file.Clone();
        badMagic[0] = (byte)'X';
        Assert.Equal("MGR_FORMAT", Err(GraphFileHeader.TryParse(badMagic)).Code);
        var outside = (byte[])file.Clone();
        outside[40] = 0xFF;
        outside[46] = 0xFF;
        Assert.Equal("MGR_FORMAT", Err(GraphFileHeader.TryParse(outside)).Code);
        // A repeated label name is refused with MGR_SCHEMA.
        Assert.Equal("MGR_SCHEMA", Err(GraphStoreBuilder.TryBuildEmpty(["Person", "Person"], [], GraphSchemaRegistry.Empty)).Code);

        var catalog = GraphCatalogCodec.Encode(["Person"], ["KNOWS"]);
        Assert.Equal("MGR_FORMAT", Err(GraphCatalogCodec.TryDecode(catalog.AsSpan(0, catalog.Length - 1))).Code);
        // There are two vertices with label 0, and vertex 0 has one out-edge of type 0 to vertex
        // 1. Decoding needs a catalog that defines that edge type, so a catalog with no edge types
        // fails.
        var adjacency = GraphAdjacencyCodec.Encode([[0u], [0u]], [[(1UL, 0u)], []]);
        Assert.True(GraphAdjacencyCodec.TryDecode(adjacency, new Model.GraphCatalog(["Person"], ["KNOWS"])).IsSuccess(out _, out _));
        Assert.Equal("MGR_FORMAT", Err(GraphAdjacencyCodec.TryDecode(adjacency, new Model.GraphCatalog(["Person"], []))).Code);
    }

    [Fact]
    public void Wal_frames_replay_into_an_engine_and_torn_or_out_of_order_frames_are_errors()
    {
        using var dir = new TempDir();
        var files = new PhysicalFileAccess();
        var walPath = dir.File("g.wal");
        var wal = Ok(GraphWalAppender.TryOpen(files, walPath));
        // Txn 1 adds Ann, Bob and the edge 0→1 and commits. Txn 2 deletes Ann but aborts, so
        // replay should leave two live vertices and the edge.
        Assert.True(wal.AppendFrames([
            (GraphWalPayloadKind.BeginTxn, GraphWalPayloadCodec.BuildTxnIdPayload(1)),
            (GraphWalPayloadKind.UpsertVertex, GraphWalPayloadCodec.BuildUpsertVertexPayload(1, 0, [0u], Row("Ann", 31))),
            (GraphWalPayloadKind.UpsertVertex, GraphWalPayloadCodec.BuildUpsertVertexPayload(1, 1, [0u], Row("Bob", 42))),
            (GraphWalPayloadKind.UpsertEdge, GraphWalPayloadCodec.BuildUpsertEdgePayload(1, 0, 1, 0)),
            (GraphWalPayloadKind.CommitTxn, GraphWalPayloadCodec.BuildTxnIdPayload(1)),
            (GraphWalPayloadKind.BeginTxn, GraphWalPayloadCodec.BuildTxnIdPayload(2)),
            (GraphWalPayloadKind.DeleteVertex, GraphWalPayloadCodec.BuildDeleteVertexPayload(2, 0)),
            (GraphWalPayloadKind.AbortTxn, GraphWalPayloadCodec.BuildTxnIdPayload(2))]).IsSuccess());
        // The quad frame stands outside any transaction and still reaches the RDF store on replay.
        Assert.True(wal.AppendFrame(GraphWalPayloadKind.UpsertRdfQuad, GraphWalPayloadCodec.BuildUpsertQuadPayload(new RdfQuad("s", "p", "o", "g"))).IsSuccess());

        var engine = new LiveGraphEngine(["Person"], ["KNOWS"]);
        var rdf = new RdfQuadStore();
        // The replay result is expected to be 1, the id of the only committed transaction.
        Assert.Equal(1UL, Ok(GraphWalReplayEngine.TryReplay(files, walPath, engine, rdf)));
        Assert.Equal(2, engine.AliveVertexCount);
        Assert.True(engine.HasOutEdge(0, 1, 0));
        Assert.Equal(new RdfQuad("s", "p", "o", "g"), rdf.Snapshot().Single());

        var bytes = File.ReadAllBytes(walPath);
        // Dropping the last three bytes tears the final frame. Any code starting with MGR_WAL is
        // accepted, and no RDF store is passed.
        File.WriteAllBytes(walPath, bytes[..^3]);
        Assert.StartsWith("MGR_WAL", Err(GraphWalReplayEngine.TryReplay(files, walPath, new LiveGraphEngine(["Person"], ["KNOWS"]), null)).Code);

        // The second frame written again after the last one breaks the sequence.
        var frame = new byte[24 + 8];
        GraphWalFrameMarshaller.WriteFrame(frame, 2, GraphWalPayloadKind.BeginTxn, GraphWalPayloadCodec.BuildTxnIdPayload(3));
        // The frame is appended to the intact original bytes, so only its sequence number is out
        // of place.
        File.WriteAllBytes(walPath, [.. bytes, .. frame]);
        Assert.Equal("MGR_WAL_ORDER", Err(GraphWalReplayEngine.TryReplay(files, walPath, new LiveGraphEngine(["Person"], ["KNOWS"]), null)).Code);
    }

    [Fact]
    public void Wal_payload_readers_refuse_truncation_and_trailing_bytes()
    {
        // The fields round-trip as txn 1, source 2, target 3, type 4. A payload one byte short, a
        // payload with one trailing byte, and a vertex payload cut to 20 bytes are each refused
        // with MGR_WAL_PAYLOAD.
        var edge = GraphWalPayloadCodec.BuildUpsertEdgeCellsPayload(1, 2, 3, 4, [9, 9]);
        Assert.Equal((1UL, 2UL, 3UL, 4u), Ok(GraphWalPayloadCodec.TryReadUpsertEdgeCells(edge)) is var r ? (r.txnId, r.source, r.target, r.edgeTypeId) : default);
        Assert.Equal("MGR_WAL_PAYLOAD", Err(GraphWalPayloadCodec.TryReadUpsertEdgeCells(edge.AsSpan(0, edge.Length - 1))).Code);
        Assert.Equal("MGR_WAL_PAYLOAD", Err(GraphWalPayloadCodec.TryReadDeleteVertex([.. GraphWalPayloadCodec.BuildDeleteVertexPayload(1, 2), 0])).Code);
        Assert.Equal("MGR_WAL_PAYLOAD", Err(GraphWalPayloadCodec.TryReadUpsertVertex(GraphWalPayloadCodec.BuildUpsertVertexPayload(1, 2, [1u, 2u], [])[..20])).Code);
    }

    [Fact]
    public void Backup_manifest_and_cluster_catalog_round_trip_and_damaged_ones_are_refused()
    {
        var manifest = new GraphBackupManifest(2, 7, 3, 1_700_000_000_000, "graph.mishgraph", "graph.wal", "graph.mishgraph.mishprep");
        var bytes = GraphBackupManifestCodec.Write(manifest);
        // The manifest round-trips by value; dropping two bytes or flipping the first byte makes
        // reading fail.
        Assert.Equal(manifest, Ok(GraphBackupManifestCodec.TryRead(bytes)));
        Assert.True(GraphBackupManifestCodec.TryRead(bytes.AsSpan(0, bytes.Length - 2)).IsError(out _));
        var flipped = (byte[])bytes.Clone();
        flipped[0] ^= 0xFF;
        Assert.True(GraphBackupManifestCodec.TryRead(flipped).IsError(out _));

        // Partition 0 has leader n1 and follower n2, and partition 1 has leader n2; the local node
        // is n1 and there are two partitions.
        var map = Ok(GraphPartitionMap.TryCreateFromReplicas([
            new GraphPartitionReplica(new GraphPartitionId(0), new GraphNodeId("n1"), true),
            new GraphPartitionReplica(new GraphPartitionId(0), new GraphNodeId("n2"), false),
            new GraphPartitionReplica(new GraphPartitionId(1), new GraphNodeId("n2"), true)], "n1", 2));
        var catalog = new GraphClusterBackupManifest(1, 5, "n1", map, [new GraphClusterBackupShardEntry("n1", "shards/n1", 4, 2)]);
        var catalogBytes = Ok(GraphClusterBackupManifestCodec.TryWrite(catalog));
        var read = Ok(GraphClusterBackupManifestCodec.TryRead(catalogBytes));
        // Replicas and shards are compared as arrays, element by element, after the round trip.
        Assert.Equal(map.Replicas.ToArray(), read.Topology.Replicas.ToArray());
        Assert.Equal(catalog.Shards.ToArray(), read.Shards.ToArray());
        Assert.True(GraphClusterBackupManifestCodec.TryRead(catalogBytes.AsSpan(0, catalogBytes.Length - 1)).IsError(out _));
    }

    [Fact]
    public void Prepared_transaction_sidecar_keeps_its_branches_across_a_reopen()
    {
        using var dir = new TempDir();
        var files = new PhysicalFileAccess();
        // The sidecar path is derived from the store path, and opening it creates the file.
        var path = GraphPreparedTxnStore.ResolvePath(dir.File("g.mishgraph"));
        var store = Ok(GraphPreparedTxnStore.TryOpen(files, path));
        Assert.True(File.Exists(path));
        (GraphWalPayloadKind Kind, byte[] Payload) frame = (GraphWalPayloadKind.DeleteVertex, GraphWalPayloadCodec.BuildDeleteVertexPayload(5, 1));
        // Two branches are prepared, one with a frame and one with default frames. Forgetting the
        // n2 branch leaves only coordinator n1, txn 5, partition 1 after reopening.
        Assert.True(store.TryPersistPrepare(new GraphTxnPrepareRequest(new GraphPartitionId(1), new GraphNodeId("n1"), 5, [frame])).IsSuccess());
        Assert.True(store.TryPersistPrepare(new GraphTxnPrepareRequest(new GraphPartitionId(0), new GraphNodeId("n2"), 9, default)).IsSuccess());
        Assert.True(store.TryForget(new GraphNodeId("n2"), 9).IsSuccess());

        var branch = Assert.Single(Ok(GraphPreparedTxnStore.TryOpen(files, path)).CaptureActiveBranches());
        Assert.Equal((new GraphNodeId("n1"), 5UL, 1u), (branch.CoordinatorNodeId, branch.CoordinatorTxnId, branch.PartitionId.Value));
        Assert.Equal(frame.Payload, branch.Frames.Single().Payload);

        // A six-byte file written over the sidecar makes opening fail with MGR_TXN_PREP.
        File.WriteAllBytes(path, [(byte)'M', (byte)'G', (byte)'R', (byte)'P', 1, 0]);
        Assert.Equal("MGR_TXN_PREP", Err(GraphPreparedTxnStore.TryOpen(files, path)).Code);
    }

    [Fact]
    public void Partition_map_rejects_bad_replica_sets()
    {
        GraphPartitionReplica R(uint p, string n, bool leader) => new(new GraphPartitionId(p), new GraphNodeId(n), leader);
        // Zero partitions and a blank local node id are both refused.
        Assert.Equal("MGR_TXN_COORD", Err(GraphPartitionMap.TryCreate(0, "n1")).Code);
        Assert.Equal("MGR_TXN_COORD", Err(GraphPartitionMap.TryCreate(2, " ")).Code);
        // Refused replica sets: a partition with no leader, a partition with two leaders,
        // partition 2 when the count is 1, one node listed twice in a partition, and a count of
        // zero.
        Assert.True(GraphPartitionMap.TryCreateFromReplicas([R(0, "a", false), R(0, "b", false)], "a", 2).IsError(out _));
        Assert.True(GraphPartitionMap.TryCreateFromReplicas([R(0, "a", true), R(0, "b", true)], "a", 2).IsError(out _));
        Assert.True(GraphPartitionMap.TryCreateFromReplicas([R(0, "a", true), R(2, "a", true)], "a", 1).IsError(out _));
        Assert.True(GraphPartitionMap.TryCreateFromReplicas([R(0, "a", true), R(0, "a", false)], "a", 1).IsError(out _));
        Assert.True(GraphPartitionMap.TryCreateFromReplicas([R(0, "a", true)], "a", 0).IsError(out _));

        // Node b leads partition 0 and node a leads partition 1, with a as the local node; vertex
        // 7 is expected in partition 1.
        var map = Ok(GraphPartitionMap.TryCreateFromReplicas([R(0, "b", true), R(0, "a", false), R(1, "a", true)], "a", 2));
        Assert.Equal(1u, Ok(GraphPartitionPlacement.TryResolve(map, 7)).Value);
        Assert.True(GraphPartitionPlacement.TryRequireLocalLeader(map, 7, null).IsSuccess());
        // Edge 7→4 also needs partition 0, which b leads, so the local-leader check for both ends
        // fails.
        Assert.Equal("MGR_TXN_COORD", ErrOf(GraphPartitionPlacement.TryRequireLocalLeadersForEdge(map, 7, 4, null)).Code);
        // A Raft state that names a as the leader of partition 0 makes a the effective local
        // leader there, even though the map lists b.
        var raft = GraphRaftClusterState.FromPartitionMap(map).WithPartition(new GraphRaftPartitionState(new GraphPartitionId(0), new GraphNodeId("a"), 2, []));
        Assert.True(GraphPartitionPlacement.IsEffectiveLocalLeader(map, new GraphPartitionId(0), raft));
    }

    [Fact]
    public void Schema_registry_rejects_unknown_repeated_and_out_of_range_schemas()
    {
        GraphIndexDescriptor Index(ushort field) => new([new GraphIndexField(field)]);
        // Refused: a schema for the undeclared label B, the same label twice, an index on field 2
        // that PersonType lacks, an index with no fields, and an edge schema for the undeclared
        // type F.
        Assert.Equal("MGR_SCHEMA", Err(GraphSchemaRegistry.TryCreate(["A"], [new GraphLabelPropertySchema("B", PersonType)], [], [])).Code);
        Assert.True(GraphSchemaRegistry.TryCreate(["A"], [new("A", PersonType), new("A", PersonType)], [], []).IsError(out _));
        Assert.True(GraphSchemaRegistry.TryCreate(["A"], [new("A", PersonType, [Index(2)])], [], []).IsError(out _));
        Assert.True(GraphSchemaRegistry.TryCreate(["A"], [new("A", PersonType, [new GraphIndexDescriptor([])])], [], []).IsError(out _));
        Assert.True(GraphSchemaRegistry.TryCreate([], [], ["E"], [new GraphEdgePropertySchema("F", KnowsType)]).IsError(out _));

        var schema = Schema();
        // City has no schema, and two Int32 cells do not fit Person's string and int fields, so
        // both fail with MGR_SCHEMA; a two-byte edge body fails decoding with MGR_FORMAT.
        Assert.Equal("MGR_SCHEMA", Err(schema.TryEncodeVertexProperties("City", [])).Code);
        Assert.Equal("MGR_SCHEMA", Err(schema.TryEncodeVertexProperties("Person", [LorrovexCellValue.Int32(1), LorrovexCellValue.Int32(2)])).Code);
        Assert.Equal("MGR_FORMAT", Err(schema.TryDecodeEdgeProperties("KNOWS", [5, 0])).Code);

        // Migration may only append fields.
        var widened = new LorrovexTypeDescriptor([.. PersonType.Fields, new LorrovexFieldDescriptor(2, "email", LorrovexWireType.Utf8String)]);
        Assert.True(GraphSchemaMigration.TryBuildMigratedRegistry(schema, ["Person", "City"], [new("Person", widened)]).IsSuccess(out _, out _));
        Assert.True(GraphSchemaMigration.TryBuildMigratedRegistry(schema, ["Person", "City"], [new("Person", KnowsType)]).IsError(out _));
    }

    /// <summary>
    /// Asserts success, reporting the error's code and message on failure, and returns the value.
    /// </summary>
    internal static T Ok<T>(Result<T> result)
    {
        Assert.True(result.IsSuccess(out var value, out var error), error?.Code + ": " + error?.Message);
        return value;
    }

    /// <summary>
    /// Err serves Result&lt;T&gt; and ErrOf serves the non-generic Result; both assert an error and
    /// return it.
    /// </summary>
    internal static Robotico.Result.Errors.IError Err<T>(Result<T> result)
    {
        Assert.True(result.IsError(out var error));
        return error;
    }

    internal static Robotico.Result.Errors.IError ErrOf(Result result)
    {
        Assert.True(result.IsError(out var error));
        return error;
    }

    /// <summary>
    /// Equals and GetHashCode both come from the same key, so values with equal keys also hash
    /// alike.
    /// </summary>
    private sealed class ViewComparer<T>(Func<T, string> key) : IEqualityComparer<T>
    {
        public bool Equals(T? x, T? y) => key(x!) == key(y!);

        public int GetHashCode(T obj) => key(obj).GetHashCode();
    }
}
