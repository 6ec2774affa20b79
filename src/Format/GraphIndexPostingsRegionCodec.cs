/*
 * Encodes, decodes and checks the secondary-index postings region, which keeps, for each label,
 * the property row body of each vertex listed under it. TryEncode writes labels in the given order
 * and sorts each label's vertices by id. TryDecode accepts only version 4 and reads the lists back
 * without checking order or duplicates. Those checks belong to TryValidateAgainstSchema, which
 * takes the decoded labels together with the schema registry.
 */
using System.Collections.Immutable;
using PelraNor.Schema;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// The secondary-index postings region: u32 version 4; u32 n; per label str name, u32 v, v × (u64
/// vertex id, blob row body).
/// </summary>
internal static class GraphIndexPostingsRegionCodec
{
    private const uint Version = 4;

    internal readonly record struct VertexPosting(ulong VertexId, byte[] PropertyRowBody);

    internal sealed record LabelPostings(string LabelName, ImmutableArray<VertexPosting> Vertices);

    /// <summary>Vertices are written in id order within a label.</summary>
    internal static Result<byte[]> TryEncode(IReadOnlyList<LabelPostings> labels)
    {
        ArgumentNullException.ThrowIfNull(labels);
        var writer = new GraphBinaryWriter();
        writer.WriteUInt32(Version);
        writer.WriteUInt32((uint)labels.Count);
        foreach (var label in labels)
        {
            writer.WriteString(label.LabelName);
            var vertices = label.Vertices.IsDefault ? [] : label.Vertices;
            writer.WriteUInt32((uint)vertices.Length);
            // OrderBy is a stable sort, so two postings with the same id keep their given order
            // and both are written. The count above was taken before sorting and still matches.
            foreach (var posting in vertices.OrderBy(p => p.VertexId))
            {
                writer.WriteUInt64(posting.VertexId);
                // A null body becomes a zero-length blob rather than causing a failure.
                writer.WriteBlob(posting.PropertyRowBody ?? []);
            }
        }

        return Result.Success(writer.ToArray());
    }

    internal static Result<ImmutableArray<LabelPostings>> TryDecode(ReadOnlySpan<byte> region)
    {
        var reader = new GraphBinaryReader(region);
        // Unlike the full-text and geo decoders, there is no empty-region shortcut, so a zero-byte
        // region cannot get past this version check.
        if (!reader.TryReadUInt32(out var version) || version != Version)
        {
            return Fail("Index postings region has an unknown version.");
        }

        // 8 is the smallest encoded label: a name length and a vertex count. The 12 below is an
        // 8-byte id plus a body length.
        if (!reader.TryReadCount(8, out var labelCount))
        {
            return Fail("Index postings label count is truncated or too large.");
        }

        var labels = ImmutableArray.CreateBuilder<LabelPostings>(labelCount);
        for (var l = 0; l < labelCount; l++)
        {
            if (!reader.TryReadString(out var name) || !reader.TryReadCount(12, out var vertexCount))
            {
                return Fail("Index postings label is truncated.");
            }

            var vertices = ImmutableArray.CreateBuilder<VertexPosting>(vertexCount);
            for (var v = 0; v < vertexCount; v++)
            {
                if (!reader.TryReadUInt64(out var id) || !reader.TryReadBlob(out var body))
                {
                    return Fail("Index postings vertex is truncated.");
                }

                vertices.Add(new VertexPosting(id, body));
            }

            labels.Add(new LabelPostings(name, vertices.MoveToImmutable()));
        }

        return reader.IsAtEnd ? Result.Success(labels.MoveToImmutable()) : Fail("Index postings region has trailing bytes.");
    }

    /// <summary>Every label needs a label schema, appears once, and lists each vertex once.</summary>
    internal static Result TryValidateAgainstSchema(ImmutableArray<LabelPostings> labels, GraphSchemaRegistry schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Checks run per label in this order: the schema exists, the label was not seen before,
        // and no vertex id appears twice within it; the first failure ends the check. The same
        // vertex may still appear under different labels.
        foreach (var label in labels.IsDefault ? [] : labels)
        {
            if (!schema.TryGetLabelSchema(label.LabelName, out _))
            {
                return Result.Error(GraphErrors.Format($"Index postings name label '{label.LabelName}', which has no schema."));
            }

            if (!seen.Add(label.LabelName))
            {
                return Result.Error(GraphErrors.Format($"Index postings list label '{label.LabelName}' twice."));
            }

            var ids = new HashSet<ulong>();
            foreach (var posting in label.Vertices)
            {
                if (!ids.Add(posting.VertexId))
                {
                    return Result.Error(GraphErrors.Format($"Index postings of label '{label.LabelName}' repeat vertex {posting.VertexId}."));
                }
            }
        }

        return Result.Success();
    }

    private static Result<ImmutableArray<LabelPostings>> Fail(string message) => Result.Error<ImmutableArray<LabelPostings>>(GraphErrors.Format(message));
}
