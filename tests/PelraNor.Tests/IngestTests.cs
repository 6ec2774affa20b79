using LorrovexWire;
using Parquet;
using Parquet.Schema;
using PelraNor.Csv;
using PelraNor.Json;
using PelraNor.Parquet;
using PelraNor.Streaming;
using static PelraNor.Tests.StorageCoreTests;

namespace PelraNor.Tests;

public class IngestTests
{
    private static string People(PelraNorLiveDatabase db) =>
        string.Join(";", Ok(db.TryEnumerateVertices(LiveDb.PersonType)).Select(v => $"{v.Id.Value}:{v.Properties[0]}:{v.Properties[1]}"));

    private static string Edges(PelraNorLiveDatabase db) =>
        string.Join(";", Ok(db.TryEnumerateEdges()).Select(e => $"{e.Source.Value}-{e.EdgeType.Value}-{e.Target.Value}"));

    [Fact]
    public void Csv_loader_loads_vertices_and_edges_and_refuses_bad_rows_whole()
    {
        using var live = new LiveDb();
        var db = live.Db;
        var options = new GraphCsvVertexLoadOptions { LabelName = "Person" };
        Assert.Equal(2, Ok(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name,age\n0,Ann,31\n\n1,\"Bob, Jr.\",42\n", options)).RowsLoaded);
        Assert.Equal(1, Ok(GraphCsvBulkLoader.TryLoadEdges(db, "_source,_target,_type\n0,1,KNOWS\n")).RowsLoaded);
        Assert.Equal("0:Ann:31;1:Bob, Jr.:42", People(db));
        Assert.Equal("0-0-1", Edges(db));

        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name,age\n2,Cy,7\n3,,8\n", options)).Code);
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name\n2,Cy\n", options)).Code);
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name,age\n2,Cy,x7\n", options)).Code);
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadEdges(db, "_source,_target,_type\n1,0,KNOWS\n0,1,LIKES\n")).Code);
        Assert.Equal(2, Ok(db.TryCountVertices()));
        Assert.Equal(1L, Ok(db.TryCountEdges()));
    }

    [Fact]
    public void Json_loader_loads_arrays_and_wrapping_objects_and_refuses_bad_rows_whole()
    {
        using var live = new LiveDb();
        var db = live.Db;
        var options = new GraphJsonVertexLoadOptions { LabelName = "Person" };
        Assert.Equal(1, Ok(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 0, "name": "Ann", "age": 31}]""", options)).RowsLoaded);
        Assert.Equal(1, Ok(GraphJsonBulkLoader.TryLoadVertices(db, """{"vertices": [{"_id": "1", "name": "Bob", "age": "42", "x": 1}]}""", options)).RowsLoaded);
        Assert.Equal(1, Ok(GraphJsonBulkLoader.TryLoadEdges(db, """[{"_source": 0, "_target": 1, "_type": "KNOWS"}]""")).RowsLoaded);
        Assert.Equal(1, Ok(GraphJsonBulkLoader.TryLoadEdges(db, """{"edges": [{"_source": 1, "_target": 0, "_type": "KNOWS"}]}""")).RowsLoaded);
        Assert.Equal("0:Ann:31;1:Bob:42", People(db));
        Assert.Equal("0-0-1;1-0-0", Edges(db));

        Assert.Equal("MGR_JSON", Err(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 2, "name": "Cy", "age": 7}, {"_id": 3, "name": null, "age": 8}]""", options)).Code);
        Assert.Equal("MGR_JSON", Err(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 2, "name": "Cy"}]""", options)).Code);
        Assert.Equal("MGR_JSON", Err(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 2, "name": "Cy", "age": "7x"}]""", options)).Code);
        Assert.Equal("MGR_JSON", Err(GraphJsonBulkLoader.TryLoadEdges(db, """[{"_source": 0, "_target": 1, "_type": "LIKES"}]""")).Code);
        Assert.Equal("0:Ann:31;1:Bob:42", People(db));
    }

    [Fact]
    public async Task Parquet_loader_loads_columns_from_all_row_groups_and_refuses_bad_files()
    {
        using var live = new LiveDb();
        var db = live.Db;
        var id = new DataField<long>("_id");
        var name = new DataField<string>("name");
        var age = new DataField<int>("age");
        using var vertices = new MemoryStream();
        await using (var writer = await ParquetWriter.CreateAsync(new ParquetSchema(id, name, age), vertices))
        {
            foreach (var (ids, names, ages) in new[] { (new long[] { 0, 1 }, new[] { "Ann", "Bob" }, new[] { 31, 42 }), ([2], ["Cy"], [7]) })
            {
                using var group = writer.CreateRowGroup();
                await group.WriteAsync(id, new ReadOnlyMemory<long>(ids));
                await group.WriteAsync(name, names);
                await group.WriteAsync(age, new ReadOnlyMemory<int>(ages));
            }
        }

        vertices.Position = 0;
        Assert.Equal(3, Ok(GraphParquetBulkLoader.TryLoadVertices(db, vertices, new GraphParquetVertexLoadOptions { LabelName = "Person" })).RowsLoaded);

        var source = new DataField<long>("_source");
        var target = new DataField<long>("_target");
        var type = new DataField<string>("_type");
        async Task<MemoryStream> EdgeFile(string edgeType)
        {
            var stream = new MemoryStream();
            await using (var writer = await ParquetWriter.CreateAsync(new ParquetSchema(source, target, type), stream))
            {
                using var group = writer.CreateRowGroup();
                await group.WriteAsync(source, new ReadOnlyMemory<long>([0, 2]));
                await group.WriteAsync(target, new ReadOnlyMemory<long>([1, 0]));
                await group.WriteAsync(type, new[] { "KNOWS", edgeType });
            }

            stream.Position = 0;
            return stream;
        }

        Assert.Equal(2, Ok(GraphParquetBulkLoader.TryLoadEdges(db, await EdgeFile("KNOWS"))).RowsLoaded);
        Assert.Equal("0:Ann:31;1:Bob:42;2:Cy:7", People(db));
        Assert.Equal("0-0-1;2-0-0", Edges(db));

        Assert.Equal("MGR_PARQUET", Err(GraphParquetBulkLoader.TryLoadEdges(db, await EdgeFile("LIKES"))).Code);
        using var noAge = new MemoryStream();
        await using (var writer = await ParquetWriter.CreateAsync(new ParquetSchema(id, name), noAge))
        {
            using var group = writer.CreateRowGroup();
            await group.WriteAsync(id, new ReadOnlyMemory<long>([3]));
            await group.WriteAsync(name, new[] { "Di" });
        }

        noAge.Position = 0;
        Assert.Equal("MGR_PARQUET", Err(GraphParquetBulkLoader.TryLoadVertices(db, noAge, new GraphParquetVertexLoadOptions { LabelName = "Person" })).Code);
        Assert.Equal("MGR_PARQUET", Err(GraphParquetBulkLoader.TryLoadVertices(db, new MemoryStream([1, 2, 3]), new GraphParquetVertexLoadOptions { LabelName = "Person" })).Code);
        Assert.Equal(2L, Ok(db.TryCountEdges()));
    }

    [Fact]
    public void Ndjson_loader_commits_in_batches_and_a_bad_row_drops_only_its_batch()
    {
        using var live = new LiveDb();
        var db = live.Db;
        var lines = """
            {"_id": 0, "name": "Ann", "age": 31}
            {"_id": 1, "name": "Bob", "age": 42}

            {"_id": 2, "name": "Cy", "age": 7}
            """;
        var stats = Ok(GraphNdjsonStreamLoader.TryLoadVertices(db, lines, new GraphNdjsonVertexLoadOptions { LabelName = "Person", CommitBatchSize = 2 }));
        Assert.Equal((3, 2), (stats.RowsLoaded, stats.TransactionsCommitted));
        var edges = Ok(GraphNdjsonStreamLoader.TryLoadEdges(db, new StringReader("""{"_source": 0, "_target": 1, "_type": "KNOWS"}""")));
        Assert.Equal((1, 1), (edges.RowsLoaded, edges.TransactionsCommitted));
        Assert.Equal("0:Ann:31;1:Bob:42;2:Cy:7", People(db));
        Assert.Equal("0-0-1", Edges(db));

        var bad = """
            {"_id": 3, "name": "Di", "age": 1}
            {"_id": 4, "name": "Ed", "age": "many"}
            """;
        Assert.Equal("MGR_STREAM", Err(GraphNdjsonStreamLoader.TryLoadVertices(db, bad, new GraphNdjsonVertexLoadOptions { LabelName = "Person", CommitBatchSize = 1 })).Code);
        Assert.Equal(4, Ok(db.TryCountVertices()));
        Assert.Equal("MGR_STREAM", Err(GraphNdjsonStreamLoader.TryLoadEdges(db, """{"_source": 1, "_target": 0, "_type": "LIKES"}""")).Code);
        Assert.Equal(1L, Ok(db.TryCountEdges()));
    }
}
