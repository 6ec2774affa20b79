/*
 * Stores the RDF quads as a count followed by each quad in the byte layout used by the WAL payload
 * codec. That codec's WriteQuad and TryReadQuad therefore define this region, and any change to
 * them changes this region's layout too.
 */
using System.Collections.Immutable;
using PelraNor.Rdf;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>The RDF region: u32 n, then n quads in the WAL's quad payload layout.</summary>
internal static class GraphRdfRegionCodec
{
    internal static byte[] Encode(IReadOnlyList<RdfQuad> quads)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteUInt32((uint)quads.Count);
        foreach (var quad in quads)
        {
            GraphWalPayloadCodec.WriteQuad(writer, quad);
        }

        return writer.ToArray();
    }

    internal static Result<ImmutableArray<RdfQuad>> TryDecode(ReadOnlySpan<byte> region)
    {
        var reader = new GraphBinaryReader(region);
        if (!reader.TryReadCount(16, out var count))
        {
            return Fail("RDF region count is truncated or too large.");
        }

        var quads = ImmutableArray.CreateBuilder<RdfQuad>(count);
        for (var i = 0; i < count; i++)
        {
            // The reader is passed by ref, so each quad starts where the previous one ended.
            if (!GraphWalPayloadCodec.TryReadQuad(ref reader, out var quad))
            {
                return Fail("RDF region quad is truncated.");
            }

            quads.Add(quad);
        }

        return reader.IsAtEnd ? Result.Success(quads.MoveToImmutable()) : Fail("RDF region has trailing bytes.");
    }

    private static Result<ImmutableArray<RdfQuad>> Fail(string message) => Result.Error<ImmutableArray<RdfQuad>>(GraphErrors.Format(message));
}
