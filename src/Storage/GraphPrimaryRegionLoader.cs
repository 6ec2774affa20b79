/*
 * Cuts the optional regions of a primary file out of its byte array, using the offsets and lengths
 * recorded in the header. The RDF region is decoded into a quad store. The index postings, vector,
 * full-text, geo and edge property regions come back as raw memory over the same array, or null
 * when the header marks them absent. Every region passes the same bounds check, and failures come
 * back as Result errors naming the region instead of being thrown.
 */
using PelraNor.Format;
using PelraNor.Rdf;
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphPrimaryRegionLoader
{
    /// <summary>
    /// A header without an RDF region yields an empty store, not an error, so success always
    /// carries a store.
    /// </summary>
    internal static Result<RdfQuadStore> TryLoadRdf(GraphFileHeader header, byte[] primary)
    {
        ArgumentNullException.ThrowIfNull(primary);

        var rdf = new RdfQuadStore();
        if (!header.HasRdfRegion)
        {
            return Result.Success(rdf);
        }

        var regionResult = TrySlice(primary, header.RdfRegionOffset, header.RdfRegionByteLength, "RDF");
        if (!regionResult.IsSuccess(out var region, out var error))
        {
            return Result.Error<RdfQuadStore>(error!);
        }

        // Decoding runs on the sliced span only. A decode failure returns before any quad is
        // added.
        var decoded = GraphRdfRegionCodec.TryDecode(region.Span);
        if (!decoded.IsSuccess(out var quads, out var decodeError))
        {
            return Result.Error<RdfQuadStore>(decodeError!);
        }

        foreach (var quad in quads)
        {
            rdf.Add(quad);
        }

        return Result.Success(rdf);
    }

    internal static Result<ReadOnlyMemory<byte>?> TryLoadIndexPostings(GraphFileHeader header, byte[] primary)
    {
        return TryLoadOptional(
            header.HasIndexPostingsRegion,
            header.IndexPostingsRegionOffset,
            header.IndexPostingsRegionByteLength,
            primary,
            "Index postings");
    }

    internal static Result<ReadOnlyMemory<byte>?> TryLoadVector(GraphFileHeader header, byte[] primary)
    {
        return TryLoadOptional(
            header.HasVectorRegion,
            header.VectorRegionOffset,
            header.VectorRegionByteLength,
            primary,
            "Vector");
    }

    internal static Result<ReadOnlyMemory<byte>?> TryLoadFullText(GraphFileHeader header, byte[] primary)
    {
        return TryLoadOptional(
            header.HasFullTextRegion,
            header.FullTextRegionOffset,
            header.FullTextRegionByteLength,
            primary,
            "Full-text");
    }

    internal static Result<ReadOnlyMemory<byte>?> TryLoadGeo(GraphFileHeader header, byte[] primary)
    {
        return TryLoadOptional(
            header.HasGeoRegion,
            header.GeoRegionOffset,
            header.GeoRegionByteLength,
            primary,
            "Geo");
    }

    internal static Result<ReadOnlyMemory<byte>?> TryLoadEdgeProperties(GraphFileHeader header, byte[] primary)
    {
        return TryLoadOptional(
            header.HasEdgePropertyRegion,
            header.EdgePropertyRegionOffset,
            header.EdgePropertyRegionByteLength,
            primary,
            "Edge property");
    }

    /// <summary>
    /// Absence is reported as success with a null value, which keeps a missing region apart from
    /// one whose bounds are bad.
    /// </summary>
    private static Result<ReadOnlyMemory<byte>?> TryLoadOptional(
        bool present,
        ulong offset,
        ulong length,
        byte[] primary,
        string regionName)
    {
        if (!present)
        {
            return Result.Success<ReadOnlyMemory<byte>?>(null);
        }

        var regionResult = TrySlice(primary, offset, length, regionName);
        if (!regionResult.IsSuccess(out var region, out var error))
        {
            return Result.Error<ReadOnlyMemory<byte>?>(error!);
        }

        return Result.Success<ReadOnlyMemory<byte>?>(region);
    }

    private static Result<ReadOnlyMemory<byte>> TrySlice(byte[] primary, ulong offset, ulong length, string regionName)
    {
        // Rejects regions running past the file end; e.g. offset 90, length 20 on a 100-byte file
        // fails. The check runs on the unsigned values, so it cannot overflow, and the casts that
        // follow only see values within the file length.
        if (offset > (ulong)primary.Length || length > (ulong)primary.Length - offset)
        {
            return Result.Error<ReadOnlyMemory<byte>>(
                GraphErrors.Format(regionName + " region outside primary file."));
        }

        // AsMemory makes a view over primary without copying, so the region shares the array's
        // bytes.
        return Result.Success<ReadOnlyMemory<byte>>(primary.AsMemory((int)offset, (int)length));
    }
}
