/*
 * Opens a store file read-only by loading its primary data into a LiveGraphEngine once, at
 * creation. The constructor builds the catalog from that engine, and vertex and edge enumeration
 * go to the same engine. The raw file bytes are kept so TryDecodePropertyRegion can slice the
 * file-wide property row out of them.
 */
using System.Collections.Immutable;
using LorrovexWire;
using PelraNor.Format;
using PelraNor.Model;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>A store file opened read-only; the WAL is not replayed, so it shows the last checkpoint.</summary>
internal sealed class ReadonlyGraphStore : IPelraNorDatabase
{
    private readonly LiveGraphEngine _engine;
    /// <summary>
    /// Kept whole because the property region is read from these bytes by offset and length.
    /// </summary>
    private readonly byte[] _file;

    private ReadonlyGraphStore(string path, GraphFileHeader header, byte[] file, LiveGraphEngine engine)
    {
        Path = path;
        Header = header;
        _file = file;
        _engine = engine;
        Catalog = engine.ToCatalog();
    }

    public string Path { get; }

    public GraphFileHeader Header { get; }

    public GraphCatalog Catalog { get; }

    internal static Result<ReadonlyGraphStore> TryCreate(string path, GraphFileHeader header, byte[] file)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(file);
        // A load failure is returned unchanged and no store is built.
        if (!LiveGraphEngine.TryLoadFromPrimary(file).IsSuccess(out var engine, out var error))
        {
            return Result.Error<ReadonlyGraphStore>(error);
        }

        return Result.Success(new ReadonlyGraphStore(path, header, file, engine));
    }

    /// <summary>Layout 0 stores one property row for the whole file; layout 1 stores one row per vertex.</summary>
    public Result<ImmutableArray<LorrovexCellValue>> TryDecodePropertyRegion(LorrovexTypeDescriptor type)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (Header.PropertyLayout == 1)
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(
                GraphErrors.Format("Graph store uses per-vertex properties; call TryEnumerateVertices."));
        }

        // An empty region returns no cells without calling the decoder.
        if (Header.PropertyRegionByteLength == 0)
        {
            return Result.Success(ImmutableArray<LorrovexCellValue>.Empty);
        }

        // The checked casts throw OverflowException when the offset or the length is beyond int
        // range, and a region that runs past the end of the file makes the slice throw.
        var region = _file.AsSpan(checked((int)Header.PropertyRegionOffset), checked((int)Header.PropertyRegionByteLength));
        if (LorrovexSlabV2Codec.TryDecodeRowBody(type, region).IsSuccess(out var cells, out var error))
        {
            return Result.Success(cells);
        }

        return Result.Error<ImmutableArray<LorrovexCellValue>>(GraphErrors.Format(error.Message));
    }

    /// <summary>
    /// Always succeeds; propertyType is passed to the engine unchanged, null included.
    /// </summary>
    public Result<ImmutableArray<GraphVertexView>> TryEnumerateVertices(LorrovexTypeDescriptor? propertyType = null) =>
        Result.Success(_engine.EnumerateVertices(propertyType));

    public Result<ImmutableArray<GraphEdgeView>> TryEnumerateEdges() => Result.Success(_engine.EnumerateEdges());
}
