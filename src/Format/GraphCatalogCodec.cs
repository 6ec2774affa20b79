/*
 * Turns the label and edge-type name lists into the catalog region and back. Encode writes the
 * labels and then the edge types through one helper. TryDecode reads them back in the same order
 * with the matching helper, and fails if either list is cut short or bytes remain after the
 * second.
 */
using System.Collections.Immutable;
using PelraNor.Model;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>The catalog region: u32 n, n × str label; u32 m, m × str edge type.</summary>
internal static class GraphCatalogCodec
{
    internal static byte[] Encode(IReadOnlyList<string> labels, IReadOnlyList<string> edgeTypes)
    {
        var writer = new GraphBinaryWriter();
        WriteNames(writer, labels);
        WriteNames(writer, edgeTypes);
        return writer.ToArray();
    }

    internal static Result<GraphCatalog> TryDecode(ReadOnlySpan<byte> region)
    {
        var reader = new GraphBinaryReader(region);
        // All three failures give the same message, so the error does not say which list was bad
        // or whether the problem was leftover bytes.
        if (!TryReadNames(ref reader, out var labels) || !TryReadNames(ref reader, out var edgeTypes) || !reader.IsAtEnd)
        {
            return Result.Error<GraphCatalog>(GraphErrors.Format("Catalog region is malformed."));
        }

        return Result.Success(new GraphCatalog(labels, edgeTypes));
    }

    private static void WriteNames(GraphBinaryWriter writer, IReadOnlyList<string> names)
    {
        writer.WriteUInt32((uint)names.Count);
        foreach (var name in names)
        {
            writer.WriteString(name);
        }
    }

    private static bool TryReadNames(ref GraphBinaryReader reader, out ImmutableArray<string> names)
    {
        names = [];
        // 4 is the smallest encoded size of one name: the u32 length of an empty string.
        if (!reader.TryReadCount(4, out var count))
        {
            return false;
        }

        var builder = ImmutableArray.CreateBuilder<string>(count);
        for (var i = 0; i < count; i++)
        {
            if (!reader.TryReadString(out var name))
            {
                return false;
            }

            builder.Add(name);
        }

        names = builder.MoveToImmutable();
        return true;
    }
}
