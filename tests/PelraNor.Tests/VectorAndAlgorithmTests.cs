/*
 * Exercises the vector indexes, the vector region codec, breadth-first search and label
 * propagation against small fixed graphs. Graph builds a six-vertex engine from Points and Row,
 * and the vector test registers a descriptor, rebuilds from that engine, then feeds single-vertex
 * upserts and deletes through MaintainVertices before checking search, export and hydrate. Top2
 * sorts hit ids, so its assertions ignore ranking order within the two nearest.
 */
using System.Numerics;
using LorrovexWire;
using PelraNor.Algorithms;
using PelraNor.Format;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Vector;
using static PelraNor.Tests.StorageCoreTests;

namespace PelraNor.Tests;

public class VectorAndAlgorithmTests
{
    /// <summary>
    /// Field ids 0 to 2 fix the order Row must encode its cells in: embedding, title, envelope.
    /// </summary>
    private static readonly LorrovexTypeDescriptor ItemType = new([
        new LorrovexFieldDescriptor(0, "emb", LorrovexWireType.Embedding3F32),
        new LorrovexFieldDescriptor(1, "title", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(2, "area", LorrovexWireType.Envelope)]);

    private static readonly GraphSchemaRegistry Schema = Ok(GraphSchemaRegistry.TryCreate(
        ["Item"], [new GraphLabelPropertySchema("Item", ItemType, [new GraphIndexDescriptor([new GraphIndexField(1)])])],
        ["ROAD", "RAIL"], []));

    /// <summary>
    /// Three near-duplicate pairs along x, y and z (0 with 1, 2 with 3, 4 with 5), so each point's
    /// nearest neighbour is its partner.
    /// </summary>
    private static readonly Vector3[] Points = [new(1, 0, 0), new(0.9f, 0.1f, 0), new(0, 1, 0), new(0, 0.9f, 0.1f), new(0, 0, 1), new(0.1f, 0, 0.9f)];

    /// <summary>
    /// The envelope spans X to X + 1 and Y to Y + 1 of the point.
    /// </summary>
    private static byte[] Row(Vector3 v, string title = "item") => Ok(Schema.TryEncodeVertexProperties("Item", [
        LorrovexCellValue.Vector3(v), LorrovexCellValue.Utf8String(title), LorrovexCellValue.Envelope(new LorrovexEnvelope(v.X, v.X + 1, v.Y, v.Y + 1))]));

    private static LiveGraphEngine Graph()
    {
        // Names are given in id order, so label 0 is Item, edge type 0 is ROAD and type 1 is RAIL,
        // which the loops below rely on.
        var engine = new LiveGraphEngine(["Item"], ["ROAD", "RAIL"]);
        for (var i = 0; i < Points.Length; i++)
        {
            Assert.True(engine.UpsertVertex((ulong)i, [0u], Row(Points[i], "item " + i)).IsSuccess());
        }

        // Edges 0→1→2→3 are ROAD, 0→2 is a RAIL shortcut, and 4→5 forms a separate component
        // unreachable from vertex 0.
        foreach (var (s, t, type) in new (ulong, ulong, uint)[] { (0, 1, 0), (1, 2, 0), (2, 3, 0), (0, 2, 1), (4, 5, 0) })
        {
            Assert.True(engine.UpsertEdge(s, t, type).IsSuccess());
        }

        return engine;
    }

    /// <summary>
    /// Ids are sorted, so the result compares membership of the top two, not their ranking.
    /// </summary>
    private static ulong[] Top2(GraphLiveVectorIndexes index, float[] query) =>
        [.. Ok(index.TrySearch("Item", "emb", query, 2)).Hits.Select(h => h.VertexId).Order()];

    [Theory]
    [InlineData(GraphVectorIndexKind.Exact, false, GraphVectorMetric.Cosine)]
    [InlineData(GraphVectorIndexKind.Exact, false, GraphVectorMetric.Euclidean)]
    [InlineData(GraphVectorIndexKind.Hnsw, false, GraphVectorMetric.Cosine)]
    [InlineData(GraphVectorIndexKind.Ivf, false, GraphVectorMetric.Cosine)]
    [InlineData(GraphVectorIndexKind.Exact, true, GraphVectorMetric.Cosine)]
    [InlineData(GraphVectorIndexKind.Hnsw, true, GraphVectorMetric.Euclidean)]
    public void Vector_index_finds_nearest_keeps_up_with_changes_and_hydrates_the_same(GraphVectorIndexKind kind, bool pq, GraphVectorMetric metric)
    {
        var engine = Graph();
        var index = new GraphLiveVectorIndexes();
        var descriptor = new GraphVectorIndexDescriptor("Item", "emb", 3, metric, kind,
            Ivf: new GraphIvfParameters(2, 2), Pq: pq ? new GraphPqParameters(3) : null);
        Assert.True(index.TryRegister(descriptor, Schema).IsSuccess());
        index.Rebuild(engine);
        // Euclidean distance from this query to vertex 0 is 0.05 and to vertex 1 about 0.112,
        // while every other point is about 1 or more away; cosine ranks the same two first.
        float[] query = [1, 0.05f, 0];
        Assert.Equal([0UL, 1UL], Top2(index, query));

        // Moving vertex 4 to (1, 0.04, 0) puts it 0.01 from the query, so incremental maintenance
        // alone must make it appear.
        Assert.True(engine.UpsertVertex(4, [0u], Row(new Vector3(1, 0.04f, 0))).IsSuccess());
        index.MaintainVertices(engine, [4UL]);
        Assert.Equal([0UL, 4UL], Top2(index, query));
        Assert.True(engine.DeleteVertex(0).IsSuccess());
        index.MaintainVertices(engine, [0UL]);
        Assert.Equal([1UL, 4UL], Top2(index, query));

        var hydrated = new GraphLiveVectorIndexes();
        // Export followed by hydrate must reproduce the same top-3 hit sequence as the live index.
        Assert.True(hydrated.TryHydrate(Schema, Ok(index.TryExport())).IsSuccess());
        Assert.Equal(Ok(index.TrySearch("Item", "emb", query, 3)).Hits, Ok(hydrated.TrySearch("Item", "emb", query, 3)).Hits);
        // A two-component query against a three-dimensional index is refused with MGR_VECTOR.
        Assert.Equal("MGR_VECTOR", Err(index.TrySearch("Item", "emb", [1f, 0f], 2)).Code);
    }

    [Fact]
    public void Vector_region_codec_round_trips_and_refuses_truncation()
    {
        // Dimension 2 is what makes the one-float embedding at the end invalid.
        var descriptor = new GraphVectorIndexDescriptor("Item", "emb", 2, GraphVectorMetric.L2, GraphVectorIndexKind.Hnsw, GraphHnswParameters.Default, null, new GraphPqParameters(1, 4));
        var posting = new GraphVectorRegionCodec.IndexPostings(descriptor, [new(7, [1f, 2f])],
            new GraphHnswTopologySnapshot(0, 0, [new GraphHnswNodeTopology(0, [[0]])]), null, new GraphPqSnapshot(1, 4, [1f, 2f], [0], false));
        var bytes = Ok(GraphVectorRegionCodec.TryEncode([posting]));
        var decoded = Ok(GraphVectorRegionCodec.TryDecode(bytes)).Single();
        Assert.Equal(descriptor, decoded.Descriptor);
        // Re-encoding the decoded postings must give identical bytes, so encoding is deterministic
        // for this input.
        Assert.Equal(bytes, Ok(GraphVectorRegionCodec.TryEncode([decoded])));
        Assert.Null(decoded.IvfLists);
        // Losing even the last byte must fail rather than yield a partial posting.
        Assert.Equal("MGR_FORMAT", Err(GraphVectorRegionCodec.TryDecode(bytes.AsSpan(0, bytes.Length - 1))).Code);
        Assert.Equal("MGR_FORMAT", Err(GraphVectorRegionCodec.TryEncode([posting with { Embeddings = [new(7, [1f])] }])).Code);
    }

    [Fact]
    public void Breadth_first_search_honours_depth_edge_type_and_unknown_start()
    {
        var engine = Graph();
        var catalog = engine.ToCatalog();
        // With no depth limit and no edge type, the RAIL shortcut 0→2 makes vertex 3 two hops
        // away, and vertices 4 and 5 are never reached.
        var all = Ok(GraphTraversalAlgorithms.TryBreadthFirst(engine, catalog, 0, null, null));
        Assert.Equal([0UL, 1UL, 2UL, 3UL], all.VisitOrder.Select(v => v.Value));
        Assert.Equal(2, all.DistanceByVertex[3]);
        // Depth 1 stops after the direct neighbours 1 and 2.
        Assert.Equal([0UL, 1UL, 2UL], Ok(GraphTraversalAlgorithms.TryBreadthFirst(engine, catalog, 0, 1, null)).VisitOrder.Select(v => v.Value));
        // Restricting to ROAD forces the path 0→1→2→3, so vertex 3 is three hops away.
        Assert.Equal(3, Ok(GraphTraversalAlgorithms.TryBreadthFirst(engine, catalog, 0, null, "ROAD")).DistanceByVertex[3]);
        // An unknown start vertex, an unknown edge type name and a negative depth each fail with
        // MGR_ALGO.
        Assert.Equal("MGR_ALGO", Err(GraphTraversalAlgorithms.TryBreadthFirst(engine, catalog, 9, null, null)).Code);
        Assert.Equal("MGR_ALGO", Err(GraphTraversalAlgorithms.TryBreadthFirst(engine, catalog, 0, null, "AIR")).Code);
        Assert.Equal("MGR_ALGO", Err(GraphTraversalAlgorithms.TryBreadthFirst(engine, catalog, 0, -1, null)).Code);
    }

    [Fact]
    public void Label_propagation_orders_communities_by_their_smallest_member()
    {
        using var live = new LiveDb();
        var db = live.Db;
        var txn = Ok(db.TryBeginTxn());
        for (var v = 0UL; v < 6; v++)
        {
            Assert.True(db.TryUpsertVertex(txn, v, [1u], []).IsSuccess());
        }

        // Two directed triangles, {0,4,5} and {1,2,3}, with interleaved ids, so ordering by
        // smallest member puts the group containing 0 before the one containing 1.
        foreach (var (s, t) in new (ulong, ulong)[] { (0, 4), (4, 5), (5, 0), (1, 2), (2, 3), (3, 1) })
        {
            Assert.True(db.TryUpsertEdge(txn, s, t, 1).IsSuccess());
        }

        Assert.True(db.TryCommitTxn(txn).IsSuccess());
        // Every seed from 0 to 7 must yield the same communities in the same order, members sorted
        // ascending.
        for (var seed = 0; seed < 8; seed++)
        {
            var communities = Ok(db.TryLabelPropagationCommunities(seed: seed)).Communities;
            Assert.Equal([[0UL, 4UL, 5UL], [1UL, 2UL, 3UL]], communities.Select(c => c.Select(v => v.Value).ToArray()));
        }
    }
}
