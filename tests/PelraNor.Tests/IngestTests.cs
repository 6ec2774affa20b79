/*
 * Tests the CSV, JSON, NDJSON and Parquet bulk loaders against the LiveDb fixture, whose Person
 * label holds a name and an age. People and Edges render the database contents as strings so a
 * whole load can be checked in one comparison, and VertexFile and EdgeFile write Parquet files in
 * memory. The loaders must refuse a whole load over a bad value, a missing column, an unknown edge
 * type or empty input, leaving the counts unchanged. NDJSON must commit per batch, and no loader
 * may leave a transaction open after a commit fails.
 */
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
    /// <summary>
    /// Renders each Person vertex as id:name:age, joined with semicolons.
    /// </summary>
    private static string People(PelraNorLiveDatabase db) =>
        string.Join(";", Ok(db.TryEnumerateVertices(LiveDb.PersonType)).Select(v => $"{v.Id.Value}:{v.Properties[0]}:{v.Properties[1]}"));

    /// <summary>
    /// Renders each edge as source-type-target, with the edge type as its number; KNOWS is type 0,
    /// so 0 KNOWS 1 shows as "0-0-1".
    /// </summary>
    private static string Edges(PelraNorLiveDatabase db) =>
        string.Join(";", Ok(db.TryEnumerateEdges()).Select(e => $"{e.Source.Value}-{e.EdgeType.Value}-{e.Target.Value}"));

    [Fact]
    public void Csv_loader_loads_vertices_and_edges_and_refuses_bad_rows_whole()
    {
        using var live = new LiveDb();
        var db = live.Db;
        var options = new GraphCsvVertexLoadOptions { LabelName = "Person" };
        // The blank line is skipped and the quoted "Bob, Jr." stays one field despite its comma,
        // so two rows load.
        Assert.Equal(2, Ok(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name,age\n0,Ann,31\n\n1,\"Bob, Jr.\",42\n", options)).RowsLoaded);
        Assert.Equal(1, Ok(GraphCsvBulkLoader.TryLoadEdges(db, "_source,_target,_type\n0,1,KNOWS\n")).RowsLoaded);
        Assert.Equal("0:Ann:31;1:Bob, Jr.:42", People(db));
        Assert.Equal("0-0-1", Edges(db));

        // Row 3 has an empty name, so the whole load is refused and row 2 (Cy) is not loaded
        // either.
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name,age\n2,Cy,7\n3,,8\n", options)).Code);
        // The age column is missing.
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name\n2,Cy\n", options)).Code);
        // "x7" is not an integer.
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name,age\n2,Cy,x7\n", options)).Code);
        // LIKES is not a known edge type, and the valid 1 -> 0 row in the same load is not added
        // either.
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadEdges(db, "_source,_target,_type\n1,0,KNOWS\n0,1,LIKES\n")).Code);
        // A header with no rows is refused for vertices and for edges alike.
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name,age\n", options)).Code);
        Assert.Equal("MGR_CSV", Err(GraphCsvBulkLoader.TryLoadEdges(db, "_source,_target,_type\n")).Code);
        // The failed loads left Ann and Bob and the single edge unchanged.
        Assert.Equal(2, Ok(db.TryCountVertices()));
        Assert.Equal(1L, Ok(db.TryCountEdges()));
    }

    [Fact]
    public void Json_loader_loads_arrays_and_wrapping_objects_and_refuses_bad_rows_whole()
    {
        using var live = new LiveDb();
        var db = live.Db;
        var options = new GraphJsonVertexLoadOptions { LabelName = "Person" };
        // The input may be a top-level array of row objects.
        Assert.Equal(1, Ok(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 0, "name": "Ann", "age": 31}]""", options)).RowsLoaded);
        // The input may also be an object that wraps the rows in "vertices". The string values "1"
        // and "42" become the id and age, and the extra key "x" does not block the load.
        Assert.Equal(1, Ok(GraphJsonBulkLoader.TryLoadVertices(db, """{"vertices": [{"_id": "1", "name": "Bob", "age": "42", "x": 1}]}""", options)).RowsLoaded);
        Assert.Equal(1, Ok(GraphJsonBulkLoader.TryLoadEdges(db, """[{"_source": 0, "_target": 1, "_type": "KNOWS"}]""")).RowsLoaded);
        // Edges can be wrapped the same way, under "edges".
        Assert.Equal(1, Ok(GraphJsonBulkLoader.TryLoadEdges(db, """{"edges": [{"_source": 1, "_target": 0, "_type": "KNOWS"}]}""")).RowsLoaded);
        Assert.Equal("0:Ann:31;1:Bob:42", People(db));
        Assert.Equal("0-0-1;1-0-0", Edges(db));

        // A null name in the second row refuses the whole load, so Cy is not added.
        Assert.Equal("MGR_JSON", Err(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 2, "name": "Cy", "age": 7}, {"_id": 3, "name": null, "age": 8}]""", options)).Code);
        Assert.Equal("MGR_JSON", Err(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 2, "name": "Cy"}]""", options)).Code);
        Assert.Equal("MGR_JSON", Err(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 2, "name": "Cy", "age": "7x"}]""", options)).Code);
        Assert.Equal("MGR_JSON", Err(GraphJsonBulkLoader.TryLoadEdges(db, """[{"_source": 0, "_target": 1, "_type": "LIKES"}]""")).Code);
        Assert.Equal("0:Ann:31;1:Bob:42", People(db));
    }

    /// <summary>
    /// Shared by VertexFile and by the file that has no age column.
    /// </summary>
    private static readonly DataField<long> Id = new("_id");
    private static readonly DataField<string> Name = new("name");

    /// <summary>A Parquet file of _id, name and age columns, one row group per entry.</summary>
    private static async Task<MemoryStream> VertexFile(params (long[] Ids, string[] Names, int[] Ages)[] groups)
    {
        var age = new DataField<int>("age");
        var stream = new MemoryStream();
        // The writer finishes the file when it is disposed, which must happen before the stream is
        // rewound and read.
        await using (var writer = await ParquetWriter.CreateAsync(new ParquetSchema(Id, Name, age), stream))
        {
            foreach (var (ids, names, ages) in groups)
            {
                using var group = writer.CreateRowGroup();
                await group.WriteAsync(Id, new ReadOnlyMemory<long>(ids));
                await group.WriteAsync(Name, names);
                await group.WriteAsync(age, new ReadOnlyMemory<int>(ages));
            }
        }

        // Rewinds the stream so the loader reads from the start.
        stream.Position = 0;
        return stream;
    }

    /// <summary>A Parquet file of _source, _target and _type columns in one row group.</summary>
    private static async Task<MemoryStream> EdgeFile(long[] sources, long[] targets, string[] types)
    {
        var source = new DataField<long>("_source");
        var target = new DataField<long>("_target");
        var type = new DataField<string>("_type");
        var stream = new MemoryStream();
        await using (var writer = await ParquetWriter.CreateAsync(new ParquetSchema(source, target, type), stream))
        {
            using var group = writer.CreateRowGroup();
            await group.WriteAsync(source, new ReadOnlyMemory<long>(sources));
            await group.WriteAsync(target, new ReadOnlyMemory<long>(targets));
            await group.WriteAsync(type, types);
        }

        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task Parquet_loader_loads_columns_from_all_row_groups_and_refuses_bad_files()
    {
        using var live = new LiveDb();
        var db = live.Db;
        // The file has two row groups, ids 0 and 1 then id 2; all three rows load, so the loader
        // reads every group.
        var vertices = await VertexFile(([0, 1], ["Ann", "Bob"], [31, 42]), ([2], ["Cy"], [7]));
        Assert.Equal(3, Ok(GraphParquetBulkLoader.TryLoadVertices(db, vertices, new GraphParquetVertexLoadOptions { LabelName = "Person" })).RowsLoaded);

        Assert.Equal(2, Ok(GraphParquetBulkLoader.TryLoadEdges(db, await EdgeFile([0, 2], [1, 0], ["KNOWS", "KNOWS"]))).RowsLoaded);
        Assert.Equal("0:Ann:31;1:Bob:42;2:Cy:7", People(db));
        Assert.Equal("0-0-1;2-0-0", Edges(db));

        // The second row's LIKES refuses the whole file, so the edge count stays at 2.
        Assert.Equal("MGR_PARQUET", Err(GraphParquetBulkLoader.TryLoadEdges(db, await EdgeFile([0, 2], [1, 0], ["KNOWS", "LIKES"]))).Code);
        using var noAge = new MemoryStream();
        // A Parquet file with _id and name columns but no age.
        await using (var writer = await ParquetWriter.CreateAsync(new ParquetSchema(Id, Name), noAge))
        {
            using var group = writer.CreateRowGroup();
            await group.WriteAsync(Id, new ReadOnlyMemory<long>([3]));
            await group.WriteAsync(Name, new[] { "Di" });
        }

        noAge.Position = 0;
        Assert.Equal("MGR_PARQUET", Err(GraphParquetBulkLoader.TryLoadVertices(db, noAge, new GraphParquetVertexLoadOptions { LabelName = "Person" })).Code);
        // Three arbitrary bytes are not a Parquet file.
        Assert.Equal("MGR_PARQUET", Err(GraphParquetBulkLoader.TryLoadVertices(db, new MemoryStream([1, 2, 3]), new GraphParquetVertexLoadOptions { LabelName = "Person" })).Code);
        Assert.Equal(2L, Ok(db.TryCountEdges()));
    }

    [Fact]
    public async Task Every_loader_aborts_its_transaction_when_the_commit_fails()
    {
        using var live = new LiveDb();
        var db = live.Db;

        // Vertex 5 leaves a gap and edge 0 -> 1 has no endpoints, so each commit fails; the next
        // transaction must still begin.
        void Refused<T>(Robotico.Result.Result<T> load)
        {
            // Each load must fail at commit with the transaction error. Beginning a new
            // transaction then succeeds and is aborted, which shows the loader closed its own
            // transaction, because a second open transaction is refused.
            Assert.Equal("MGR_TXN", Err(load).Code);
            Assert.True(db.TryAbortTxn(Ok(db.TryBeginTxn())).IsSuccess());
        }

        Refused(GraphCsvBulkLoader.TryLoadVertices(db, "_id,name,age\n5,Ann,1\n", new GraphCsvVertexLoadOptions { LabelName = "Person" }));
        Refused(GraphCsvBulkLoader.TryLoadEdges(db, "_source,_target,_type\n0,1,KNOWS\n"));
        Refused(GraphJsonBulkLoader.TryLoadVertices(db, """[{"_id": 5, "name": "Ann", "age": 1}]""", new GraphJsonVertexLoadOptions { LabelName = "Person" }));
        Refused(GraphJsonBulkLoader.TryLoadEdges(db, """[{"_source": 0, "_target": 1, "_type": "KNOWS"}]"""));
        Refused(GraphNdjsonStreamLoader.TryLoadVertices(db, """{"_id": 5, "name": "Ann", "age": 1}""", new GraphNdjsonVertexLoadOptions { LabelName = "Person", CommitBatchSize = 1 }));
        Refused(GraphNdjsonStreamLoader.TryLoadEdges(db, """{"_source": 0, "_target": 1, "_type": "KNOWS"}"""));
        Refused(GraphParquetBulkLoader.TryLoadVertices(db, await VertexFile(([5], ["Ann"], [1])), new GraphParquetVertexLoadOptions { LabelName = "Person" }));
        Refused(GraphParquetBulkLoader.TryLoadEdges(db, await EdgeFile([0], [1], ["KNOWS"])));
    }

    [Fact]
    public void Ndjson_loader_commits_in_batches_and_a_bad_row_drops_only_its_batch()
    {
        using var live = new LiveDb();
        var db = live.Db;
        // The blank line between Bob and Cy is skipped.
        var lines = """
            {"_id": 0, "name": "Ann", "age": 31}
            {"_id": 1, "name": "Bob", "age": 42}

            {"_id": 2, "name": "Cy", "age": 7}
            """;
        // With batches of 2, the three rows commit as {0, 1} and {2}, which makes two
        // transactions.
        var stats = Ok(GraphNdjsonStreamLoader.TryLoadVertices(db, lines, new GraphNdjsonVertexLoadOptions { LabelName = "Person", CommitBatchSize = 2 }));
        Assert.Equal((3, 2), (stats.RowsLoaded, stats.TransactionsCommitted));
        // The edge loader also reads from a TextReader.
        var edges = Ok(GraphNdjsonStreamLoader.TryLoadEdges(db, new StringReader("""{"_source": 0, "_target": 1, "_type": "KNOWS"}""")));
        Assert.Equal((1, 1), (edges.RowsLoaded, edges.TransactionsCommitted));
        Assert.Equal("0:Ann:31;1:Bob:42;2:Cy:7", People(db));
        Assert.Equal("0-0-1", Edges(db));

        var bad = """
            {"_id": 3, "name": "Di", "age": 1}
            {"_id": 4, "name": "Ed", "age": "many"}
            """;
        // With batches of 1, Di commits in her own transaction before Ed's non-numeric age fails
        // his batch, so the vertex count rises from 3 to 4.
        Assert.Equal("MGR_STREAM", Err(GraphNdjsonStreamLoader.TryLoadVertices(db, bad, new GraphNdjsonVertexLoadOptions { LabelName = "Person", CommitBatchSize = 1 })).Code);
        Assert.Equal(4, Ok(db.TryCountVertices()));
        // LIKES is unknown, so the edge count stays at 1.
        Assert.Equal("MGR_STREAM", Err(GraphNdjsonStreamLoader.TryLoadEdges(db, """{"_source": 1, "_target": 0, "_type": "LIKES"}""")).Code);
        Assert.Equal(1L, Ok(db.TryCountEdges()));
    }
}
