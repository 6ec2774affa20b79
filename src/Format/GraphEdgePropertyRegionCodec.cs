/*
 * Encodes and decodes the edge-property region, which holds the edge schemas (each an edge type
 * name with its field descriptors) and the property bodies of single edges, keyed by source,
 * target and edge type id. Encode writes both sections in the order given. TryDecode reads them
 * back and rebuilds each schema through the type-descriptor constructor. It turns a rejected
 * descriptor, an unknown wire type or any truncation into a format error. Row bodies are kept as
 * opaque blobs and are not checked against the schemas here.
 */
using System.Collections.Immutable;
using LorrovexWire;
using PelraNor.Schema;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// The edge-property region: the edge schemas (u32 s; per schema str edge type, u32 f, f × (u16
/// ordinal, str name, u16 wire type)) and the edge property bags (u32 r; per row u64 source, u64
/// target, u32 edge type id, blob body). It is the only place a type descriptor is stored on disk.
/// </summary>
internal static class GraphEdgePropertyRegionCodec
{
    /// <summary>
    /// One edge's property bag, with the edge type kept as a numeric id rather than a name and Body
    /// holding the encoded properties exactly as written.
    /// </summary>
    internal readonly record struct EdgePropertyRow(ulong Source, ulong Target, uint EdgeTypeId, byte[] Body);

    internal sealed record DecodedRegion(ImmutableArray<GraphEdgePropertySchema> Schemas, ImmutableArray<EdgePropertyRow> Rows);

    internal static byte[] Encode(IReadOnlyList<GraphEdgePropertySchema> schemas, IReadOnlyList<EdgePropertyRow> rows)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteUInt32((uint)schemas.Count);
        foreach (var schema in schemas)
        {
            writer.WriteString(schema.EdgeTypeName);
            writer.WriteUInt32((uint)schema.PropertyType.Fields.Length);
            foreach (var field in schema.PropertyType.Fields)
            {
                writer.WriteUInt16(field.Ordinal);
                writer.WriteString(field.NameUtf8);
                writer.WriteUInt16((ushort)field.WireType);
            }
        }

        writer.WriteUInt32((uint)rows.Count);
        foreach (var row in rows)
        {
            writer.WriteUInt64(row.Source);
            writer.WriteUInt64(row.Target);
            writer.WriteUInt32(row.EdgeTypeId);
            writer.WriteBlob(row.Body);
        }

        return writer.ToArray();
    }

    internal static Result<DecodedRegion> TryDecode(ReadOnlySpan<byte> region)
    {
        var reader = new GraphBinaryReader(region);
        // 8 is the smallest encoded schema: a 4-byte name length and a 4-byte field count, for an
        // empty name with no fields.
        if (!reader.TryReadCount(8, out var schemaCount))
        {
            return Fail("Edge property schema count is truncated or too large.");
        }

        var schemas = ImmutableArray.CreateBuilder<GraphEdgePropertySchema>(schemaCount);
        for (var s = 0; s < schemaCount; s++)
        {
            if (!reader.TryReadString(out var edgeType) || !reader.TryReadCount(8, out var fieldCount))
            {
                return Fail("Edge property schema is truncated.");
            }

            var fields = new List<LorrovexFieldDescriptor>(fieldCount);
            for (var f = 0; f < fieldCount; f++)
            {
                if (!reader.TryReadUInt16(out var ordinal) || !reader.TryReadString(out var name) || !reader.TryReadUInt16(out var wire))
                {
                    return Fail("Edge property schema field is truncated.");
                }

                // Wire types outside the enum are refused here, so the cast below never produces a
                // value the enum does not define.
                if (!Enum.IsDefined(typeof(LorrovexWireType), wire))
                {
                    return Fail($"Edge property field '{name}' has unknown wire type {wire}.");
                }

                fields.Add(new LorrovexFieldDescriptor(ordinal, name, (LorrovexWireType)wire));
            }

            // The descriptor constructor may reject the field list with an ArgumentException; that
            // becomes a format error that names the edge type instead of escaping the decoder.
            try
            {
                schemas.Add(new GraphEdgePropertySchema(edgeType, new LorrovexTypeDescriptor(fields)));
            }
            catch (ArgumentException ex)
            {
                return Fail($"Edge property schema '{edgeType}' is invalid: {ex.Message}");
            }
        }

        // 24 is the smallest encoded row: 8-byte source, 8-byte target, 4-byte edge type id and
        // the 4-byte length of an empty body.
        if (!reader.TryReadCount(24, out var rowCount))
        {
            return Fail("Edge property row count is truncated or too large.");
        }

        var rows = ImmutableArray.CreateBuilder<EdgePropertyRow>(rowCount);
        for (var r = 0; r < rowCount; r++)
        {
            if (!reader.TryReadUInt64(out var source) || !reader.TryReadUInt64(out var target) ||
                !reader.TryReadUInt32(out var edgeTypeId) || !reader.TryReadBlob(out var body))
            {
                return Fail("Edge property row is truncated.");
            }

            rows.Add(new EdgePropertyRow(source, target, edgeTypeId, body));
        }

        // Bytes left after the last row mean the counts and the data disagree, so the whole region
        // fails instead of being partly accepted.
        if (!reader.IsAtEnd)
        {
            return Fail("Edge property region has trailing bytes.");
        }

        return Result.Success(new DecodedRegion(schemas.MoveToImmutable(), rows.MoveToImmutable()));
    }

    private static Result<DecodedRegion> Fail(string message) => Result.Error<DecodedRegion>(GraphErrors.Format(message));
}
