/*
 * Runs the library end to end in a temporary folder. It defines a Person property layout with a
 * name, a bio and a three-float embedding, creates a live store and bulk-loads three vertices from
 * CSV. It then writes two edges in one transaction, builds and queries a full-text and a vector
 * index, and asks for a shortest path. Finally it checkpoints, disposes, reopens with a schema
 * registry and reads the data back. Each fallible call goes through Must or Check, which turn an
 * error result into an InvalidOperationException, so the first failure ends the run.
 */
using LorrovexWire;
using PelraNor;
using PelraNor.Csv;
using PelraNor.Schema;
using PelraNor.Text;
using PelraNor.Vector;
using Robotico.Result;

// A short tour: create a store, load people from CSV, add an edge in a transaction, index and
// search, run an algorithm, checkpoint, reopen, and show an error.
var folder = Path.Combine(Path.GetTempPath(), "pelranor-example-" + Guid.NewGuid().ToString("N"));
// A GUID in the folder name keeps repeated runs apart; the whole folder is deleted recursively at
// the end.
Directory.CreateDirectory(folder);
var path = Path.Combine(folder, "people.mishgraph");

// Field ids 0, 1 and 2 fix the property order, which is why Properties[0] after the reopen holds
// the name.
var person = new LorrovexTypeDescriptor([
    new LorrovexFieldDescriptor(0, "name", LorrovexWireType.Utf8String),
    new LorrovexFieldDescriptor(1, "bio", LorrovexWireType.Utf8String),
    new LorrovexFieldDescriptor(2, "taste", LorrovexWireType.Embedding3F32)]);
var schemas = new[] { new GraphLabelPropertySchema("Person", person) };

var db = Must(PelraNorLiveDatabaseFactory.TryCreateLive(
    new PelraNorCreateLiveOptions(path, ["Person"], ["KNOWS"], labelSchemas: schemas)));

// Standard CSV quoting keeps the comma inside Ann's bio and each "x,y,z" taste as a single field,
// matching the three-component embedding type.
var csv = """
    _id,name,bio,taste
    0,Ann,"Hikes mountains, reads maps","1,0,0"
    1,Bob,Bakes bread and reads poetry,"0.9,0.1,0"
    2,Cy,Climbs mountains every weekend,"0,1,0"
    """;
var loaded = Must(GraphCsvBulkLoader.TryLoadVertices(db, csv, new GraphCsvVertexLoadOptions { LabelName = "Person" }));
Console.WriteLine($"Loaded {loaded.RowsLoaded} people from CSV.");

var txn = Must(db.TryBeginTxn());
Check(db.TryUpsertEdge(txn, 0, 1, 0));
Check(db.TryUpsertEdge(txn, 1, 2, 0));
Check(db.TryCommitTxn(txn));

Check(db.TryRegisterFullTextIndex(new GraphFullTextIndexDescriptor("Person", "bio")));
Check(db.TryRegisterVectorIndex(new GraphVectorIndexDescriptor("Person", "taste", 3)));
foreach (var hit in Must(db.TrySearchFullText("Person", "bio", "mountains", 10)).Hits)
{
    Console.WriteLine($"Full-text 'mountains': vertex {hit.VertexId} (score {hit.Score})");
}

// Asking for 2 neighbors caps the hits at two, even though three people have a taste vector.
foreach (var hit in Must(db.TrySearchVectorNeighbors("Person", "taste", [1f, 0f, 0f], 2)).Hits)
{
    Console.WriteLine($"Nearest to (1,0,0): vertex {hit.VertexId} (score {hit.Score:F3})");
}

var path0to2 = Must(db.TryShortestPath(0, 2));
Console.WriteLine("Shortest path 0 -> 2: " + string.Join(" -> ", path0to2.Path.Select(v => v.Value)));

Check(db.TryCheckpoint());
db.Dispose();
// The reopen is given a registry built from the same labels, schemas and edge type that were used
// at creation.
var registry = Must(GraphSchemaRegistry.TryCreate(["Person"], schemas, ["KNOWS"], []));
db = Must(PelraNorLiveDatabaseFactory.TryOpenLive(new PelraNorLiveOpenOptions(path, schemaRegistry: registry)));
foreach (var vertex in Must(db.TryEnumerateVertices(person)))
{
    Console.WriteLine($"After reopen: vertex {vertex.Id.Value} is {vertex.Properties[0]}");
}

// No index is registered again after the reopen, so this search relies on the full-text index
// registered before the checkpoint.
Console.WriteLine("Searching again after reopen finds " + Must(db.TrySearchFullText("Person", "bio", "reads", 10)).Hits.Count + " people who read.");

// A label of a single space is expected to be refused; IsError exposes the code and message
// instead of throwing.
if (db.TryRegisterLabel(" ").IsError(out var error))
{
    Console.WriteLine($"A bad call reports its error: {error.Code}: {error.Message}");
}

db.Dispose();
Directory.Delete(folder, recursive: true);

static T Must<T>(Result<T> result) =>
    result.IsSuccess(out var value, out var error) ? value : throw new InvalidOperationException($"{error.Code}: {error.Message}");

static void Check(Result result)
{
    if (result.IsError(out var error))
    {
        throw new InvalidOperationException($"{error.Code}: {error.Message}");
    }
}
