/*
 * Creates a live graph store file inside a TempDir for a single test, with labels Person and City,
 * edge types KNOWS and LIVES_IN, and a KNOWS edge schema. Reopen disposes Db and opens the same
 * Path again, then replaces Db, so callers must read Db afresh after each Reopen instead of
 * keeping the old instance. Dispose closes the database before it deletes the folder.
 */
using LorrovexWire;
using PelraNor.Schema;

namespace PelraNor.Tests;

/// <summary>A live store in a temp folder: Person (name, age; index on name) and City labels, KNOWS (since) and LIVES_IN edges.</summary>
public sealed class LiveDb : IDisposable
{
    /// <summary>
    /// Field ids 0 and 1 are the positions that Person() fills, and field 0 is the one PersonSchema
    /// indexes.
    /// </summary>
    public static readonly LorrovexTypeDescriptor PersonType = new([
        new LorrovexFieldDescriptor(0, "name", LorrovexWireType.Utf8String),
        new LorrovexFieldDescriptor(1, "age", LorrovexWireType.Int32)]);

    public static readonly LorrovexTypeDescriptor KnowsType = new([new LorrovexFieldDescriptor(0, "since", LorrovexWireType.Int32)]);

    public static readonly GraphLabelPropertySchema PersonSchema =
        new("Person", PersonType, [new GraphIndexDescriptor([new GraphIndexField(0)])]);

    private readonly TempDir _dir = new();

    /// <summary>
    /// List order fixes the ids that callers use: label 0 is Person and 1 is City, edge type 0 is
    /// KNOWS and 1 is LIVES_IN. LabelSchemas keeps the list actually used, so Reopen passes the
    /// same one back.
    /// </summary>
    public LiveDb(int partitionCount = 1, IReadOnlyList<GraphLabelPropertySchema>? labelSchemas = null)
    {
        Path = _dir.File("graph.mishgraph");
        LabelSchemas = labelSchemas ?? [PersonSchema];
        Db = StorageCoreTests.Ok(PelraNorLiveDatabaseFactory.TryCreateLive(new PelraNorCreateLiveOptions(
            Path, ["Person", "City"], ["KNOWS", "LIVES_IN"], labelSchemas: LabelSchemas,
            partitionCount: partitionCount, edgeSchemas: [new GraphEdgePropertySchema("KNOWS", KnowsType)])));
    }

    public string Path { get; }

    public TempDir Dir => _dir;

    public IReadOnlyList<GraphLabelPropertySchema> LabelSchemas { get; }

    public PelraNorLiveDatabase Db { get; private set; }

    public static LorrovexCellValue[] Person(string name, int age) => [LorrovexCellValue.Utf8String(name), LorrovexCellValue.Int32(age)];

    /// <summary>Disposes the database and opens it again with the label schemas (they come from the caller at every open).</summary>
    public PelraNorLiveDatabase Reopen()
    {
        Db.Dispose();
        var schema = StorageCoreTests.Ok(GraphSchemaRegistry.TryCreate(["Person", "City"], LabelSchemas, ["KNOWS", "LIVES_IN"], []));
        Db = StorageCoreTests.Ok(PelraNorLiveDatabaseFactory.TryOpenLive(new PelraNorLiveOpenOptions(Path, schemaRegistry: schema)));
        return Db;
    }

    /// <summary>Commits Ann(0), Bob(1), Oslo(2) with Ann -KNOWS(2019)-> Bob and Ann -LIVES_IN-> Oslo.</summary>
    public void Seed()
    {
        var txn = StorageCoreTests.Ok(Db.TryBeginTxn());
        Assert.True(Db.TryUpsertVertexCells(txn, 0, [0u], [.. Person("Ann", 31)]).IsSuccess());
        Assert.True(Db.TryUpsertVertexCells(txn, 1, [0u], [.. Person("Bob", 42)]).IsSuccess());
        Assert.True(Db.TryUpsertVertex(txn, 2, [1u], []).IsSuccess());
        Assert.True(Db.TryUpsertEdge(txn, 0, 1, 0).IsSuccess());
        // The KNOWS edge already exists from the previous call; this sets its since cell on the
        // same source, target and type.
        Assert.True(Db.TryUpsertEdgeCells(txn, 0, 1, 0, [LorrovexCellValue.Int32(2019)]).IsSuccess());
        Assert.True(Db.TryUpsertEdge(txn, 0, 2, 1).IsSuccess());
        var committed = Db.TryCommitTxn(txn);
        Assert.True(committed.IsSuccess(), committed.IsError(out var e) ? e.Message : null);
    }

    public void Dispose()
    {
        // The database is disposed before the folder, so its files are closed by the time the
        // folder is deleted.
        Db.Dispose();
        _dir.Dispose();
    }
}
