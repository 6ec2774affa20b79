using System.Collections.Immutable;
using LorrovexWire;
using NetTopologySuite.Geometries;
using PelraNor.Diagnostics;
using PelraNor.Format;
using PelraNor.Geo;
using PelraNor.Schema;
using PelraNor.Storage;
using PelraNor.Text;
using static PelraNor.Tests.StorageCoreTests;

namespace PelraNor.Tests;

public class IndexTests
{
    private static readonly LorrovexTypeDescriptor DocType = new([
        new LorrovexFieldDescriptor(0, "city", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(1, "age", LorrovexWireType.Int32),
        new LorrovexFieldDescriptor(2, "bio", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(3, "code", LorrovexWireType.Int32)]);

    private static readonly LorrovexTypeDescriptor PlaceType = new([
        new LorrovexFieldDescriptor(0, "box", LorrovexWireType.Envelope),
        new LorrovexFieldDescriptor(1, "shape", LorrovexWireType.Geometry)]);

    private static readonly GraphSchemaRegistry Schema = Ok(GraphSchemaRegistry.TryCreate(
        ["Doc", "Place"],
        [
            new GraphLabelPropertySchema("Doc", DocType, [
                new GraphIndexDescriptor([new GraphIndexField(0), new GraphIndexField(1)]),
                new GraphIndexDescriptor([new GraphIndexField(3)], IsUnique: true)]),
            new GraphLabelPropertySchema("Place", PlaceType)
        ],
        [], []));

    private static readonly string[] Bios = ["the quick brown fox", "a lazy dog", "quick dogs and a quick fox", "Foxes, quick!"];

    private static LiveGraphEngine Docs()
    {
        var engine = new LiveGraphEngine(["Doc", "Place"], []);
        string[] cities = ["Oslo", "Oslo", "Oslo", "Rome"];
        for (var i = 0; i < 4; i++)
        {
            var row = Ok(Schema.TryEncodeVertexProperties("Doc", [LorrovexCellValue.Utf8String(cities[i]),
                LorrovexCellValue.Int32(20 + (i * 10)), LorrovexCellValue.Utf8String(Bios[i]), LorrovexCellValue.Int32(i)]));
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

        var oslo = Ok(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(0, LorrovexCellValue.Utf8String("Oslo"))])));
        Assert.Equal(GraphAccessPathKind.SecondaryIndex, oslo.AccessPath);
        Assert.Equal([0UL, 1UL, 2UL], oslo.VertexIds.Select(v => v.Value).Order());

        // A row whose age is null is outside every range and does not fail the seek.
        Assert.True(index.TryAddVertex("Doc", 8, [LorrovexCellValue.Utf8String("Oslo"), default, LorrovexCellValue.Utf8String(""), LorrovexCellValue.Int32(8)]).IsSuccess());
        var range = new GraphIndexRangeBound(1, LorrovexCellValue.Int32(30), LorrovexCellValue.Int32(50));
        var ranged = Ok(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(0, LorrovexCellValue.Utf8String("Oslo"))], range)));
        Assert.Equal([1UL, 2UL], ranged.VertexIds.Select(v => v.Value).Order());
        Assert.Single(Ok(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(0, LorrovexCellValue.Utf8String("Oslo"))], MaxRows: 1))).VertexIds);

        var scan = Ok(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(2, LorrovexCellValue.Utf8String("a lazy dog"))])));
        Assert.Equal((GraphAccessPathKind.FullScanFilter, 1UL), (scan.AccessPath, scan.VertexIds.Single().Value));
        Assert.Equal("MGR_INDEX", Err(index.TrySeek("Doc", new GraphIndexSeekSpec([Eq(2, LorrovexCellValue.Utf8String("x"))], range))).Code);

        Assert.True(index.TryValidateUniqueConstraints().IsSuccess());
        Assert.True(index.TryFindUniqueOwner("Doc", Schema.LabelSchemas[0].Indexes[1], [LorrovexCellValue.Int32(2)], out var owner));
        Assert.Equal(2UL, owner);
        Assert.True(index.TryAddVertex("Doc", 9, [LorrovexCellValue.Utf8String("Rome"), LorrovexCellValue.Int32(1), LorrovexCellValue.Utf8String(""), LorrovexCellValue.Int32(2)]).IsSuccess());
        Assert.Equal("MGR_UNIQUE", ErrOf(index.TryValidateUniqueConstraints()).Code);

        // The exported postings hydrate a fresh index that answers the same seek.
        var region = Ok(index.TryExport(Schema));
        var hydrated = new GraphLiveSecondaryIndexes();
        Assert.True(hydrated.TryHydrate(Schema, region).IsSuccess());
        Assert.Equal([1UL, 2UL], Ok(hydrated.TrySeek("Doc", new GraphIndexSeekSpec([Eq(0, LorrovexCellValue.Utf8String("Oslo"))], range))).VertexIds.Select(v => v.Value).Order());
        Assert.True(GraphIndexPostingsRegionCodec.TryDecode(region.AsSpan(0, region.Length - 1)).IsError(out _));
    }

    [Fact]
    public void Tokenizer_splits_on_non_letters_and_lower_cases()
    {
        Assert.Equal(["to", "be", "or", "not", "to", "be"], GraphFullTextTokenizer.Tokenize("To be, or NOT to-be"));
        Assert.Equal(["naïve", "𝒜b", "42"], GraphFullTextTokenizer.Tokenize("Naïve 𝒜b!42"));
        Assert.Empty(GraphFullTextTokenizer.Tokenize(""));
    }

    [Fact]
    public void Full_text_index_finds_ranks_explains_and_round_trips()
    {
        var engine = Docs();
        var index = new GraphLiveFullTextIndexes();
        Assert.True(index.TryRegister(new GraphFullTextIndexDescriptor("Doc", "bio"), Schema).IsSuccess());
        Assert.Equal("MGR_FTS", ErrOf(index.TryRegister(new GraphFullTextIndexDescriptor("Doc", "age"), Schema)).Code);
        index.Rebuild(engine);

        var all = Ok(index.TrySearch("Doc", "bio", "QUICK fox", 10)).Hits;
        Assert.Equal([0UL, 2UL], all.Select(h => h.VertexId).Order());
        var any = Ok(index.TrySearch("Doc", "bio", "quick lazy dog", 10, GraphFullTextMatchMode.AnyToken)).Hits;
        Assert.Equal([0UL, 1UL, 2UL, 3UL], any.Select(h => h.VertexId).Order());
        Assert.Equal((1UL, 2f), (any[0].VertexId, any[0].Score));
        var bm25 = Ok(index.TrySearch("Doc", "bio", "lazy quick", 10, GraphFullTextMatchMode.AnyToken, GraphFullTextRanking.Bm25)).Hits;
        Assert.Equal(1UL, bm25[0].VertexId);
        Assert.Empty(Ok(index.TrySearch("Doc", "bio", "cat", 10)).Hits);
        Assert.Equal("MGR_FTS", Err(index.TrySearch("Doc", "bio", "  ", 10)).Code);
        Assert.NotEmpty(Ok(index.TryExplain("Doc", "bio", "quick", 10, ranking: GraphFullTextRanking.Bm25)).Nodes);

        var region = Ok(index.TryExport());
        var hydrated = new GraphLiveFullTextIndexes();
        Assert.True(hydrated.TryHydrate(Schema, region).IsSuccess());
        Assert.Equal(bm25, Ok(hydrated.TrySearch("Doc", "bio", "lazy quick", 10, GraphFullTextMatchMode.AnyToken, GraphFullTextRanking.Bm25)).Hits);
        Assert.Equal("MGR_FORMAT", Err(GraphFullTextRegionCodec.TryDecode(region.AsSpan(0, region.Length - 2))).Code);
    }

    [Fact]
    public void Geo_index_finds_by_box_and_geometry_refuses_a_bad_box_explains_and_round_trips()
    {
        var factory = new GeometryFactory();
        var engine = new LiveGraphEngine(["Doc", "Place"], []);
        (double X0, double Y0, double X1, double Y1)[] squares = [(0, 0, 2, 2), (5, 5, 6, 6), (1, 1, 8, 8)];
        for (var i = 0; i < squares.Length; i++)
        {
            var (x0, y0, x1, y1) = squares[i];
            var polygon = factory.CreatePolygon([new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1), new(x0, y0)]);
            var shape = Ok(LorrovexCellValue.TryGeometryFromWkb(LorrovexWireType.Geometry, polygon.AsBinary()));
            var row = Ok(Schema.TryEncodeVertexProperties("Place", [LorrovexCellValue.Envelope(new LorrovexEnvelope(x0, x1, y0, y1)), shape]));
            Assert.True(engine.UpsertVertex((ulong)i, [1u], row).IsSuccess());
        }

        var index = new GraphLiveGeoIndexes();
        Assert.True(index.TryRegister(new GraphGeoIndexDescriptor("Place", "box"), Schema).IsSuccess());
        Assert.True(index.TryRegister(new GraphGeoIndexDescriptor("Place", "shape"), Schema).IsSuccess());
        index.Rebuild(engine);

        ulong[] Ids(Robotico.Result.Result<GraphGeoSearchResult> r) => [.. Ok(r).Hits.Select(h => h.VertexId).Order()];
        var query = new LorrovexEnvelope(1.5, 5.5, 1.5, 5.5);
        Assert.Equal([0UL, 1UL, 2UL], Ids(index.TrySearch("Place", "box", query, GraphGeoBboxPredicate.IntersectsBbox, 10)));
        Assert.Equal([1UL], Ids(index.TrySearch("Place", "box", new LorrovexEnvelope(4, 7, 4, 7), GraphGeoBboxPredicate.WithinBbox, 10)));
        Assert.Equal("MGR_GEO", Err(index.TrySearch("Place", "box", new LorrovexEnvelope(5, 1, 0, 1), GraphGeoBboxPredicate.IntersectsBbox, 10)).Code);
        Assert.Equal("MGR_GEO", Err(index.TrySearch("Place", "box", new LorrovexEnvelope(double.NaN, 1, 0, 1), GraphGeoBboxPredicate.Intersects, 10)).Code);

        var probe = factory.CreatePoint(new Coordinate(5.5, 5.5)).AsBinary();
        Assert.Equal([1UL, 2UL], Ids(index.TrySearch("Place", "shape", probe, GraphGeoBboxPredicate.Intersects, 10)));
        Assert.Equal([1UL, 2UL], Ids(index.TrySearch("Place", "shape", probe, GraphGeoBboxPredicate.Contains, 10)));
        var big = factory.CreatePolygon([new(-1, -1), new(3, -1), new(3, 3), new(-1, 3), new(-1, -1)]).AsBinary();
        Assert.Equal([0UL], Ids(index.TrySearch("Place", "shape", big, GraphGeoBboxPredicate.Within, 10)));
        Assert.NotEmpty(Ok(index.TryExplain("Place", "shape", big, GraphGeoBboxPredicate.Within, 10)).Nodes);
        Assert.NotEmpty(Ok(index.TryExplain("Place", "box", query, GraphGeoBboxPredicate.IntersectsBbox, 10)).Nodes);

        var region = Ok(index.TryExport());
        var hydrated = new GraphLiveGeoIndexes();
        Assert.True(hydrated.TryHydrate(Schema, region).IsSuccess());
        Assert.Equal([0UL], Ids(hydrated.TrySearch("Place", "shape", big, GraphGeoBboxPredicate.Within, 10)));
        Assert.Equal("MGR_FORMAT", Err(GraphGeoRegionCodec.TryDecode(region.AsSpan(0, region.Length - 3))).Code);
    }

    [Fact]
    public void Advisor_suggests_full_text_and_geo_indexes_from_a_schema()
    {
        var type = new LorrovexTypeDescriptor([
            new LorrovexFieldDescriptor(0, "title", LorrovexWireType.Utf8String),
            new LorrovexFieldDescriptor(1, "lat", LorrovexWireType.GeoLatitude),
            new LorrovexFieldDescriptor(2, "n", LorrovexWireType.Int32)]);
        var schema = Ok(GraphSchemaRegistry.TryCreate(["Poi"], [new GraphLabelPropertySchema("Poi", type)], [], []));
        var suggestions = Ok(GraphFtsGeoIndexAdvisor.TrySuggestFromSchema(schema, new GraphLiveFullTextIndexes(), new GraphLiveGeoIndexes())).Suggestions;
        Assert.Equal([(GraphSpecializedIndexKind.Geo, "lat"), (GraphSpecializedIndexKind.FullText, "title")],
            suggestions.Select(s => (s.Kind, s.PropertyFieldName)));
    }
}
