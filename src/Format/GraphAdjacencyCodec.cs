/*
 * Writes and reads the graph's adjacency region. Encode lays out the vertex labels, a running
 * offset per vertex, and the edge targets and type ids as flat arrays, and TryDecode rebuilds them
 * as an AdjacencyTable. Decoding checks the counts against the bytes left, label and edge type ids
 * against the catalog, targets against the vertex count, and the offsets as a CSR index. The
 * result is that vertex v's edges are Targets[Offsets[v]..Offsets[v+1]].
 */
using System.Collections.Immutable;
using PelraNor.Model;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// The adjacency region in CSR form: u64 vertex count n, u64 edge count e; per vertex u32 k and k
/// label ids; (n + 1) u64 offsets; e u64 targets; e u32 edge type ids.
/// </summary>
internal static class GraphAdjacencyCodec
{
    internal sealed record AdjacencyTable(
        ulong VertexCount,
        ImmutableArray<ImmutableArray<GraphLabelId>> VertexLabels,
        ImmutableArray<ulong> Offsets,
        ImmutableArray<ulong> Targets,
        ImmutableArray<uint> EdgeTypeIds);

    /// <summary>
    /// The vertex count comes from vertexLabels and the offsets come from outEdges, while decoding
    /// expects n + 1 offsets, so both lists need one entry per vertex.
    /// </summary>
    internal static byte[] Encode(IReadOnlyList<IReadOnlyList<uint>> vertexLabels, IReadOnlyList<IReadOnlyList<(ulong Target, uint EdgeTypeId)>> outEdges)
    {
        var writer = new GraphBinaryWriter();
        var edgeCount = outEdges.Sum(e => (long)e.Count);
        writer.WriteUInt64((ulong)vertexLabels.Count);
        writer.WriteUInt64((ulong)edgeCount);
        foreach (var labels in vertexLabels)
        {
            writer.WriteUInt32((uint)labels.Count);
            foreach (var label in labels)
            {
                writer.WriteUInt32(label);
            }
        }

        // Offsets are prefix sums: out-degrees 2, 0, 1 write 0, 2, 2, 3.
        ulong offset = 0;
        writer.WriteUInt64(offset);
        foreach (var edges in outEdges)
        {
            offset += (ulong)edges.Count;
            writer.WriteUInt64(offset);
        }

        foreach (var edges in outEdges)
        {
            foreach (var edge in edges)
            {
                writer.WriteUInt64(edge.Target);
            }
        }

        foreach (var edges in outEdges)
        {
            foreach (var edge in edges)
            {
                writer.WriteUInt32(edge.EdgeTypeId);
            }
        }

        return writer.ToArray();
    }

    internal static Result<AdjacencyTable> TryDecode(ReadOnlySpan<byte> region, GraphCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var reader = new GraphBinaryReader(region);
        if (!reader.TryReadUInt64(out var vertexCount) || !reader.TryReadUInt64(out var edgeCount))
        {
            return Fail("Adjacency region is truncated.");
        }

        // Every vertex needs at least 12 bytes (label count and offset), every edge 12 more.
        if (vertexCount > int.MaxValue || edgeCount > int.MaxValue ||
            (vertexCount * 12) + (edgeCount * 12) + 8 > (ulong)reader.Remaining)
        {
            return Fail("Adjacency counts exceed the region.");
        }

        // The bound above caps both counts at int.MaxValue, so these casts are lossless and the
        // 12-byte sums cannot overflow; for n = 2 and e = 3, at least 24 + 36 + 8 = 68 bytes must
        // remain.
        var n = (int)vertexCount;
        var e = (int)edgeCount;
        var labels = ImmutableArray.CreateBuilder<ImmutableArray<GraphLabelId>>(n);
        for (var v = 0; v < n; v++)
        {
            if (!reader.TryReadCount(4, out var k))
            {
                return Fail("Adjacency vertex labels are truncated.");
            }

            var vertexLabels = ImmutableArray.CreateBuilder<GraphLabelId>(k);
            for (var i = 0; i < k; i++)
            {
                // TryReadCount already proved that 4 * k bytes remain, so this read cannot run
                // short.
                reader.TryReadUInt32(out var label);
                if (label >= (uint)catalog.Labels.Length)
                {
                    return Fail($"Vertex {v} has unknown label id {label}.");
                }

                vertexLabels.Add(new GraphLabelId(label));
            }

            labels.Add(vertexLabels.MoveToImmutable());
        }

        // There are n + 1 offsets: one start per vertex, plus the end of the last slice.
        var offsets = ImmutableArray.CreateBuilder<ulong>(n + 1);
        for (var i = 0; i <= n; i++)
        {
            if (!reader.TryReadUInt64(out var offset))
            {
                return Fail("Adjacency offsets are truncated.");
            }

            // These rules keep every vertex's slice Offsets[v]..Offsets[v+1] inside the target
            // array.
            if ((i == 0 && offset != 0) || (i > 0 && offset < offsets[i - 1]) || offset > edgeCount)
            {
                return Fail("Adjacency offsets are not a valid CSR index.");
            }

            offsets.Add(offset);
        }

        // Without this check, edges past the last vertex's slice would belong to no vertex.
        if (offsets[n] != edgeCount)
        {
            return Fail("Adjacency offsets do not end at the edge count.");
        }

        var targets = ImmutableArray.CreateBuilder<ulong>(e);
        for (var i = 0; i < e; i++)
        {
            // A target is a vertex index, so it must be below vertexCount.
            if (!reader.TryReadUInt64(out var target) || target >= vertexCount)
            {
                return Fail("Adjacency target is truncated or out of range.");
            }

            targets.Add(target);
        }

        var types = ImmutableArray.CreateBuilder<uint>(e);
        for (var i = 0; i < e; i++)
        {
            if (!reader.TryReadUInt32(out var type) || type >= (uint)catalog.EdgeTypes.Length)
            {
                return Fail("Adjacency edge type is truncated or unknown.");
            }

            types.Add(type);
        }

        // Trailing bytes fail the decode, so the region must be exactly as long as its counts say.
        if (!reader.IsAtEnd)
        {
            return Fail("Adjacency region has trailing bytes.");
        }

        return Result.Success(new AdjacencyTable(vertexCount, labels.MoveToImmutable(), offsets.MoveToImmutable(),
            targets.MoveToImmutable(), types.MoveToImmutable()));
    }

    private static Result<AdjacencyTable> Fail(string message) => Result.Error<AdjacencyTable>(GraphErrors.Format(message));
}
