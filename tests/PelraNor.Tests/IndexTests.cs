/*
 * Tests the secondary, full-text and geo indexes kept beside a LiveGraphEngine. A shared schema
 * gives label Doc an index on city then age and a unique index on code, and gives label Place an
 * envelope field and a geometry field. Docs loads four Doc vertices. Each test fills an index from
 * the engine, queries it, exports its region, hydrates a fresh index from that region and checks
 * the answers match, and checks that a truncated region fails to decode.
 */
using LorrovexWire;
using NetTopologySuite.Geometries;
using PelraNor.Format;
using PelraNor.Geo;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Text;
using static PelraNor.Tests.StorageCoreTests;

namespace PelraNor.Tests;

public class IndexTests
{
    /// <summary>
    /// The field ordinals 0 to 3 are the numbers that index fields, equality bindings and range
    /// bounds refer to.
    /// </summary>
    private static readonly LorrovexTypeDescriptor DocType = new([
        new LorrovexFieldDescriptor(0, "city", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(1, "age", LorrovexWireType.Int32),
        new LorrovexFieldDescriptor(2, "bio", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(3, "code", LorrovexWireType.Int32)]);

    private static readonly LorrovexTypeDescriptor PlaceType = new([
        new LorrovexFieldDescriptor(0, "box", LorrovexWireType.Envelope),
        new LorrovexFieldDescriptor(1, "shape", LorrovexWireType.Geometry)]);

    /// <summary>
    /// Doc's first index covers field 0 then field 1 (city, age); the second is unique on field 3
    /// (code).
    /// </summary>
    private static readonly GraphSchemaRegistry Schema = Ok(GraphSchemaRegistry.TryCreate(
        ["Doc", "Place"],
        [
            new GraphLabelPropertySchema("Doc", DocType, [
                new GraphIndexDescriptor([new GraphIndexField(0), new GraphIndexField(1)]),
                new GraphIndexDescriptor([new GraphIndexField(3)], IsUnique: true)]),
            new GraphLabelPropertySchema("Place", PlaceType)
        ],
        [], []));

    /// <summary>
    /// Used as the bio text that the full-text test searches.
    /// </summary>
    private static readonly string[] Bios = ["the quick brown fox", "a lazy dog", "quick dogs and a quick fox", "Foxes, quick!"];

    /// <summary>
    /// Vertex i gets city Oslo for i 0 to 2 and Rome for i 3, age 20 + 10i (20, 30, 40, 50), bio
    /// Bios[i] and code i.
    /// </summary>
    private static LiveGraphEngine Docs()
    {
        var engine = new LiveGraphEngine(["Doc", "Place"], []);
        string[] cities = ["Oslo", "Oslo", "Oslo", "Rome"];
        for (var i = 0; i < 4; i++)
        {
            var row = Ok(Schema.TryEncodeVertexProperties("Doc", [LorrovexCellValue.Utf8String(cities[i]),
                LorrovexCellValue.Int32(20 + (i * 10)), LorrovexCellValue.Utf8String(Bios[i]), LorrovexCellValue.Int32(i)]));
            // Label 0u is Doc, the first label given to the engine.
            Assert.True(engine.UpsertVertex((ulong)i, [0u], row).IsSuccess());
        }

        return engine;
    }

    private static GraphIndexEqualityBinding Eq(ushort field, LorrovexCellValue value) => new(field, value);

    [Fact]
    public void Secondary_index_seeks_by_equality_prefix_and_trailing_range_and_reports_unique_conflicts()
    {
        var engine = Docs();
        var index = new GraphLiveSecondaryIndexes();
        index.Rebuild(engine, Schema);

        // Equality on city is a prefix of the (city, age) index, so the seek uses the secondary
        // index and finds the three Oslo vertices.
        var oslo = Ok(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(0, LorrovexCellValue.Utf8String("Oslo"))])));
        Assert.Equal(GraphAccessPathKind.SecondaryIndex, oslo.AccessPath);
        Assert.Equal([0UL, 1UL, 2UL], oslo.VertexIds.Select(v => v.Value).Order());

        // A row whose age is null is outside every range and does not fail the seek.
        Assert.True(index.TryAddVertex("Doc", 8, [LorrovexCellValue.Utf8String("Oslo"), default, LorrovexCellValue.Utf8String(""), LorrovexCellValue.Int32(8)]).IsSuccess());
        // The bound is on age. Among the Oslo rows, vertex 0 (age 20) falls outside it, vertex 1
        // (age 30) shows that 30 is included, and vertex 2 (age 40) is inside.
        var range = new GraphIndexRangeBound(1, LorrovexCellValue.Int32(30), LorrovexCellValue.Int32(50));
        var ranged = Ok(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(0, LorrovexCellValue.Utf8String("Oslo"))], range)));
        Assert.Equal([1UL, 2UL], ranged.VertexIds.Select(v => v.Value).Order());
        // MaxRows caps the three matching rows at one.
        Assert.Single(Ok(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(0, LorrovexCellValue.Utf8String("Oslo"))], MaxRows: 1))).VertexIds);

        // Bio has no index, so the seek falls back to a filtered full scan and still finds vertex
        // 1.
        var scan = Ok(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(2, LorrovexCellValue.Utf8String("a lazy dog"))])));
        Assert.Equal((GraphAccessPathKind.FullScanFilter, 1UL), (scan.AccessPath, scan.VertexIds.Single().Value));
        // Adding a range to that unindexed equality is refused rather than scanned.
        Assert.Equal("MGR_INDEX", Err(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(2, LorrovexCellValue.Utf8String("x"))], range))).Code);

        // The codes so far are 0, 1, 2, 3 and 8, all distinct.
        Assert.True(index.TryValidateUniqueConstraints().IsSuccess());
        // Indexes[1] is the unique code index, and code 2 belongs to vertex 2.
        Assert.True(index.TryFindUniqueOwner("Doc", Schema.LabelSchemas[0].Indexes[1], [LorrovexCellValue.Int32(2)], out var owner));
        Assert.Equal(2UL, owner);
        // Adding vertex 9 with code 2 succeeds; the duplicate only shows when the constraints are
        // validated.
        Assert.True(index.TryAddVertex("Doc", 9, [LorrovexCellValue.Utf8String("Rome"), LorrovexCellValue.Int32(1), LorrovexCellValue.Utf8String(""), LorrovexCellValue.Int32(2)]).IsSuccess());
        Assert.Equal("MGR_UNIQUE", ErrOf(index.TryValidateUniqueConstraints()).Code);

        // The exported postings hydrate a fresh index that answers the same seek.
        var region = Ok(index.TryExport(Schema));
        var hydrated = new GraphLiveSecondaryIndexes();
        Assert.True(hydrated.TryHydrate(Schema, region).IsSuccess());
        Assert.Equal([1UL, 2UL], Ok(hydrated.TrySeek("Doc", new GraphIndexSeekSpec([Eq(0, LorrovexCellValue.Utf8String("Oslo"))], range))).VertexIds.Select(v => v.Value).Order());
        // Dropping the last byte of the exported region makes decoding fail.
        Assert.True(GraphIndexPostingsRegionCodec.TryDecode(region.AsSpan(0, region.Length - 1)).IsError(out _));
    }

    [Fact]
    public void Full_text_index_refuses_a_non_text_field_and_round_trips_its_region()
    {
        var engine = Docs();
        var index = new GraphLiveFullTextIndexes();
        // Bio is a UTF-8 string field and is accepted; age is Int32 and is refused.
        Assert.True(index.TryRegister(new GraphFullTextIndexDescriptor("Doc", "bio"), Schema).IsSuccess());
        Assert.Equal("MGR_FTS", ErrOf(index.TryRegister(new GraphFullTextIndexDescriptor("Doc", "age"), Schema)).Code);
        // Rebuilding after registering indexes the rows already in the engine.
        index.Rebuild(engine);

        var region = Ok(index.TryExport());
        var hydrated = new GraphLiveFullTextIndexes();
        Assert.True(hydrated.TryHydrate(Schema, region).IsSuccess());
        // The hydrated index must return the same hits, in the same order, for an any-token BM25
        // search limited to 10.
        Assert.Equal(Ok(index.TrySearch("Doc", "bio", "lazy quick", 10, GraphFullTextMatchMode.AnyToken, GraphFullTextRanking.Bm25)).Hits,
            Ok(hydrated.TrySearch("Doc", "bio", "lazy quick", 10, GraphFullTextMatchMode.AnyToken, GraphFullTextRanking.Bm25)).Hits);
        // A region two bytes short is refused with the format error code.
        Assert.Equal("MGR_FORMAT", Err(GraphFullTextRegionCodec.TryDecode(region.AsSpan(0, region.Length - 2))).Code);
    }

    [Fact]
    public void Geo_index_round_trips_its_region()
    {
        var factory = new GeometryFactory();
        var engine = new LiveGraphEngine(["Doc", "Place"], []);
        (double X0, double Y0, double X1, double Y1)[] squares = [(0, 0, 2, 2), (5, 5, 6, 6), (1, 1, 8, 8)];
        for (var i = 0; i < squares.Length; i++)
        {
            var (x0, y0, x1, y1) = squares[i];
            // The ring repeats its first point at the end, since NetTopologySuite polygons need
            // closed rings.
            var polygon = factory.CreatePolygon([new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1), new(x0, y0)]);
            var shape = Ok(LorrovexCellValue.TryGeometryFromWkb(LorrovexWireType.Geometry, polygon.AsBinary()));
            // The envelope takes its arguments as x0, x1, y0, y1, an order unlike the tuple's.
            var row = Ok(Schema.TryEncodeVertexProperties("Place", [LorrovexCellValue.Envelope(new LorrovexEnvelope(x0, x1, y0, y1)), shape]));
            // Label 1u is Place.
            Assert.True(engine.UpsertVertex((ulong)i, [1u], row).IsSuccess());
        }

        var index = new GraphLiveGeoIndexes();
        Assert.True(index.TryRegister(new GraphGeoIndexDescriptor("Place", "box"), Schema).IsSuccess());
        Assert.True(index.TryRegister(new GraphGeoIndexDescriptor("Place", "shape"), Schema).IsSuccess());
        index.Rebuild(engine);

        // This query square spans -1 to 3 on both axes. Square 0 (0 to 2) lies fully inside it,
        // square 1 (5 to 6) is outside, and square 2 (1 to 8) only overlaps it, so Within returns
        // only vertex 0.
        var big = factory.CreatePolygon([new(-1, -1), new(3, -1), new(3, 3), new(-1, 3), new(-1, -1)]).AsBinary();
        var region = Ok(index.TryExport());
        var hydrated = new GraphLiveGeoIndexes();
        Assert.True(hydrated.TryHydrate(Schema, region).IsSuccess());
        Assert.Equal([0UL], Ok(hydrated.TrySearch("Place", "shape", big, GraphGeoBboxPredicate.Within, 10)).Hits.Select(h => h.VertexId));
        // A region three bytes short is refused with the format error code.
        Assert.Equal("MGR_FORMAT", Err(GraphGeoRegionCodec.TryDecode(region.AsSpan(0, region.Length - 3))).Code);
    }
}
