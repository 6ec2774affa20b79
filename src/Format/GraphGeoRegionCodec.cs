/*
 * Encodes and decodes the geo region. For each spatial index, named by label and property field,
 * it stores one posting per vertex: its bounding envelope and, optionally, its geometry as WKB
 * bytes. TryEncode writes indexes and postings in the order given and treats a default envelope
 * list or WKB array as empty. TryDecode checks the version, rebuilds each envelope, copies each
 * WKB blob, and rejects truncation or trailing bytes. An empty region decodes to no indexes.
 */
using System.Collections.Immutable;
using LorrovexWire;
using PelraNor.Geo;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// The geo region: u32 version 1; u32 n; per index str label, str field; u32 v, v × (u64 vertex
/// id, f64 MinX, f64 MaxX, f64 MinY, f64 MaxY, blob WKB). An empty WKB is an envelope-only posting.
/// </summary>
internal static class GraphGeoRegionCodec
{
    private const uint Version = 1;

    internal sealed record VertexEnvelope(ulong VertexId, LorrovexEnvelope Envelope, ImmutableArray<byte> GeometryWkb);

    internal sealed record IndexPostings(GraphGeoIndexDescriptor Descriptor, ImmutableArray<VertexEnvelope> Envelopes);

    internal static Result<byte[]> TryEncode(IReadOnlyList<IndexPostings> indexes)
    {
        ArgumentNullException.ThrowIfNull(indexes);
        var writer = new GraphBinaryWriter();
        writer.WriteUInt32(Version);
        writer.WriteUInt32((uint)indexes.Count);
        foreach (var index in indexes)
        {
            writer.WriteString(index.Descriptor.LabelName);
            writer.WriteString(index.Descriptor.PropertyFieldName);
            var envelopes = index.Envelopes.IsDefault ? [] : index.Envelopes;
            writer.WriteUInt32((uint)envelopes.Length);
            foreach (var posting in envelopes)
            {
                writer.WriteUInt64(posting.VertexId);
                // The envelope goes out as MinX, MaxX, MinY, MaxY, and TryDecode reads the four
                // doubles and passes them to the envelope constructor in that same order, so both
                // sides must change together.
                writer.WriteDouble(posting.Envelope.MinX);
                writer.WriteDouble(posting.Envelope.MaxX);
                writer.WriteDouble(posting.Envelope.MinY);
                writer.WriteDouble(posting.Envelope.MaxY);
                // A default WKB array becomes a zero-length blob, which decodes as an empty array:
                // the envelope-only case.
                writer.WriteBlob(posting.GeometryWkb.IsDefault ? [] : posting.GeometryWkb.AsSpan());
            }
        }

        return Result.Success(writer.ToArray());
    }

    internal static Result<ImmutableArray<IndexPostings>> TryDecode(ReadOnlySpan<byte> region)
    {
        if (region.IsEmpty)
        {
            return Result.Success(ImmutableArray<IndexPostings>.Empty);
        }

        var reader = new GraphBinaryReader(region);
        // 12 is the smallest encoded index: two string lengths and an envelope count.
        if (!reader.TryReadUInt32(out var version) || version != Version || !reader.TryReadCount(12, out var count))
        {
            return Fail("Geo region header is malformed.");
        }

        var indexes = ImmutableArray.CreateBuilder<IndexPostings>(count);
        for (var i = 0; i < count; i++)
        {
            // 44 is the smallest encoded posting: an 8-byte id, four 8-byte doubles and the 4-byte
            // length of an empty WKB.
            if (!reader.TryReadString(out var label) || !reader.TryReadString(out var field) || !reader.TryReadCount(44, out var envelopeCount))
            {
                return Fail("Geo index header is truncated.");
            }

            var envelopes = ImmutableArray.CreateBuilder<VertexEnvelope>(envelopeCount);
            for (var v = 0; v < envelopeCount; v++)
            {
                if (!reader.TryReadUInt64(out var id) || !reader.TryReadDouble(out var minX) || !reader.TryReadDouble(out var maxX) ||
                    !reader.TryReadDouble(out var minY) || !reader.TryReadDouble(out var maxY) || !reader.TryReadBlob(out var wkb))
                {
                    return Fail("Geo posting is truncated.");
                }

                // The collection expression copies the WKB bytes into a new immutable array held
                // by the posting.
                envelopes.Add(new VertexEnvelope(id, new LorrovexEnvelope(minX, maxX, minY, maxY), [.. wkb]));
            }

            indexes.Add(new IndexPostings(new GraphGeoIndexDescriptor(label, field), envelopes.MoveToImmutable()));
        }

        return reader.IsAtEnd ? Result.Success(indexes.MoveToImmutable()) : Fail("Geo region has trailing bytes.");
    }

    private static Result<ImmutableArray<IndexPostings>> Fail(string message) => Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format(message));
}
