/*
 * Serializes a list of vector indexes to one byte region and parses it back: each index has its
 * descriptor, its per-vertex embeddings, and optional HNSW topology, IVF inverted lists and PQ
 * snapshot. TryEncode writes a version and count header, then each index in a fixed order.
 * TryReadIndex reads that same order for TryDecode, so the two sides must change together. A flags
 * byte per index records which optional parameter blocks and snapshots follow, and the decoder
 * reads only those sections. Encoding fails on an embedding whose length differs from the
 * descriptor's dimensions. Decoding fails on a wrong version, a failed header, count or length
 * read, or leftover bytes.
 */
using System.Collections.Immutable;
using PelraNor.Vector;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// The vector region: u32 version 1; u32 n; per index the descriptor (str label, str field, i32
/// dimensions, u8 metric, u8 kind, u8 flags), its parameter blocks, the embeddings (u32 e, e × (u64
/// vertex id, dimensions × f32)) and the optional HNSW topology, IVF lists and PQ snapshot. Flags:
/// bit 0 HNSW parameters, 1 IVF parameters, 2 PQ parameters, 3 topology, 4 IVF lists, 5 PQ snapshot.
/// </summary>
internal static class GraphVectorRegionCodec
{
    /// <summary>
    /// Written first and compared exactly on decode, so TryDecode rejects a region carrying any
    /// other value.
    /// </summary>
    private const uint Version = 1;

    /// <summary>
    /// One vertex's vector. On encode Components must hold exactly the index's Dimensions entries;
    /// on decode it is allocated at that length.
    /// </summary>
    internal sealed record VertexEmbedding(ulong VertexId, float[] Components);

    /// <summary>
    /// Everything stored for one index. The three nullable snapshots map to flag bits 3, 4 and 5
    /// and are written only when non-null.
    /// </summary>
    internal sealed record IndexPostings(
        GraphVectorIndexDescriptor Descriptor,
        ImmutableArray<VertexEmbedding> Embeddings,
        GraphHnswTopologySnapshot? Topology,
        GraphIvfInvertedListsSnapshot? IvfLists,
        GraphPqSnapshot? Pq);

    internal static Result<byte[]> TryEncode(IReadOnlyList<IndexPostings> indexes)
    {
        ArgumentNullException.ThrowIfNull(indexes);
        var writer = new GraphBinaryWriter();
        writer.WriteUInt32(Version);
        // TryDecode builds exactly this many indexes, so the count must match the entries that
        // follow.
        writer.WriteUInt32((uint)indexes.Count);
        foreach (var index in indexes)
        {
            var d = index.Descriptor;
            writer.WriteString(d.LabelName);
            writer.WriteString(d.PropertyFieldName);
            writer.WriteInt32(d.Dimensions);
            writer.WriteByte((byte)d.Metric);
            writer.WriteByte((byte)d.Kind);
            // Each set bit announces a section written below. For example, HNSW parameters plus a
            // topology and nothing else gives 1 | 8 = 9; all six sections give 63, the largest
            // value the decoder accepts.
            writer.WriteByte((byte)((d.Hnsw is null ? 0 : 1) | (d.Ivf is null ? 0 : 2) | (d.Pq is null ? 0 : 4) |
                (index.Topology is null ? 0 : 8) | (index.IvfLists is null ? 0 : 16) | (index.Pq is null ? 0 : 32)));
            // The parameter blocks follow in the order HNSW, IVF, PQ, which is also the order
            // TryReadIndex tests bits 0 to 2.
            if (d.Hnsw is { } hnsw)
            {
                writer.WriteInt32(hnsw.M);
                writer.WriteInt32(hnsw.EfConstruction);
                writer.WriteInt32(hnsw.EfSearch);
            }

            if (d.Ivf is { } ivf)
            {
                writer.WriteInt32(ivf.Nlist);
                writer.WriteInt32(ivf.Nprobe);
            }

            if (d.Pq is { } pq)
            {
                writer.WriteInt32(pq.Subspaces);
                writer.WriteInt32(pq.CodebookSize);
                writer.WriteByte(pq.Residual ? (byte)1 : (byte)0);
            }

            // A default ImmutableArray would throw on Length, so it is written as zero embeddings.
            var embeddings = index.Embeddings.IsDefault ? [] : index.Embeddings;
            writer.WriteUInt32((uint)embeddings.Length);
            foreach (var embedding in embeddings)
            {
                // The check runs before any of this embedding's bytes are written, and the partly
                // filled writer is dropped with the error, so no region is produced. For example,
                // a 3-component vector in a 4-dimension index fails here.
                if (embedding.Components.Length != d.Dimensions)
                {
                    return Result.Error<byte[]>(GraphErrors.Format(
                        $"Embedding of vertex {embedding.VertexId} has {embedding.Components.Length} components; the index has {d.Dimensions}."));
                }

                // Each embedding takes 8 + 4 × dimensions bytes, the same figure the decoder
                // passes when it reads the embedding count.
                writer.WriteUInt64(embedding.VertexId);
                foreach (var component in embedding.Components)
                {
                    writer.WriteSingle(component);
                }
            }

            // Layout: entry point, max level, node count, then for each node its level and one
            // length-prefixed neighbor list per level.
            if (index.Topology is { } topology)
            {
                writer.WriteInt32(topology.EntryPoint);
                writer.WriteInt32(topology.MaxLevel);
                writer.WriteUInt32((uint)topology.Nodes.Length);
                foreach (var node in topology.Nodes)
                {
                    writer.WriteInt32(node.Level);
                    writer.WriteUInt32((uint)node.NeighborsByLevel.Length);
                    foreach (var level in node.NeighborsByLevel)
                    {
                        WriteInts(writer, level);
                    }
                }
            }

            if (index.IvfLists is { } lists)
            {
                // Each list stores its own centroid length, then the floats, then its member
                // indices. That centroid length is not checked against Dimensions.
                writer.WriteUInt32((uint)lists.Lists.Length);
                foreach (var list in lists.Lists)
                {
                    writer.WriteUInt32((uint)list.Centroid.Length);
                    foreach (var value in list.Centroid)
                    {
                        writer.WriteSingle(value);
                    }

                    WriteInts(writer, list.MemberIndices);
                }
            }

            // The snapshot stores its own subspace count, codebook size and residual flag, apart
            // from the descriptor's PQ parameters, so either can be present without the other.
            if (index.Pq is { } snapshot)
            {
                writer.WriteInt32(snapshot.Subspaces);
                writer.WriteInt32(snapshot.CodebookSize);
                writer.WriteByte(snapshot.Residual ? (byte)1 : (byte)0);
                // Default codebooks or codes are written as empty, which the decoder reads back as
                // empty arrays rather than default ones.
                var codebooks = snapshot.Codebooks.IsDefault ? [] : snapshot.Codebooks;
                writer.WriteUInt32((uint)codebooks.Length);
                foreach (var value in codebooks)
                {
                    writer.WriteSingle(value);
                }

                var codes = snapshot.Codes.IsDefault ? [] : snapshot.Codes;
                writer.WriteBlob(codes.AsSpan());
            }
        }

        return Result.Success(writer.ToArray());
    }

    internal static Result<ImmutableArray<IndexPostings>> TryDecode(ReadOnlySpan<byte> region)
    {
        // An empty region decodes as no indexes, with no version header read.
        if (region.IsEmpty)
        {
            return Result.Success(ImmutableArray<IndexPostings>.Empty);
        }

        var reader = new GraphBinaryReader(region);
        // A failed version read, a version mismatch and a failed count read all yield the same
        // header error.
        if (!reader.TryReadUInt32(out var version) || version != Version || !reader.TryReadCount(19, out var count))
        {
            return Fail("Vector region header is malformed.");
        }

        // The capacity equals count. MoveToImmutable throws unless Count equals Capacity, so the
        // loop must add exactly count entries.
        var indexes = ImmutableArray.CreateBuilder<IndexPostings>(count);
        for (var i = 0; i < count; i++)
        {
            if (!TryReadIndex(ref reader, out var index))
            {
                // The index number i is zero-based. The first bad index fails the whole decode,
                // and the indexes already read are discarded.
                return Fail($"Vector index {i} is truncated or malformed.");
            }

            indexes.Add(index);
        }

        // Every byte must be consumed, so trailing data rejects the region even after all indexes
        // parse.
        return reader.IsAtEnd ? Result.Success(indexes.MoveToImmutable()) : Fail("Vector region has trailing bytes.");
    }

    private static bool TryReadIndex(ref GraphBinaryReader reader, out IndexPostings index)
    {
        // On a false return, callers must ignore index; it is assigned a real value only on
        // success.
        index = null!;
        if (!reader.TryReadString(out var label) || !reader.TryReadString(out var field) || !reader.TryReadInt32(out var dimensions) ||
            !reader.TryReadByte(out var metric) || !reader.TryReadByte(out var kind) || !reader.TryReadByte(out var flags) ||
            dimensions < 0 || flags > 63)
        {
            return false;
        }

        GraphHnswParameters? hnsw = null;
        GraphIvfParameters? ivf = null;
        GraphPqParameters? pq = null;
        if ((flags & 1) != 0)
        {
            if (!reader.TryReadInt32(out var m) || !reader.TryReadInt32(out var efConstruction) || !reader.TryReadInt32(out var efSearch))
            {
                return false;
            }

            hnsw = new GraphHnswParameters(m, efConstruction, efSearch);
        }

        if ((flags & 2) != 0)
        {
            if (!reader.TryReadInt32(out var nlist) || !reader.TryReadInt32(out var nprobe))
            {
                return false;
            }

            ivf = new GraphIvfParameters(nlist, nprobe);
        }

        if ((flags & 4) != 0)
        {
            if (!reader.TryReadInt32(out var subspaces) || !reader.TryReadInt32(out var codebookSize) || !reader.TryReadByte(out var residual))
            {
                return false;
            }

            pq = new GraphPqParameters(subspaces, codebookSize, residual != 0);
        }

        // The per-entry size is computed in long and capped at int.MaxValue, so a huge dimensions
        // value cannot overflow int. For example, dimensions 3 gives 8 + 12 = 20.
        if (!reader.TryReadCount((int)Math.Min(int.MaxValue, 8 + ((long)dimensions * 4)), out var embeddingCount))
        {
            return false;
        }

        var embeddings = ImmutableArray.CreateBuilder<VertexEmbedding>(embeddingCount);
        for (var e = 0; e < embeddingCount; e++)
        {
            reader.TryReadUInt64(out var vertexId);
            // Each embedding gets its own array, so no two entries share a buffer.
            var components = new float[dimensions];
            for (var c = 0; c < dimensions; c++)
            {
                reader.TryReadSingle(out components[c]);
            }

            embeddings.Add(new VertexEmbedding(vertexId, components));
        }

        GraphHnswTopologySnapshot? topology = null;
        if ((flags & 8) != 0)
        {
            // The topology header is read before any node, mirroring the encoder's order.
            if (!reader.TryReadInt32(out var entryPoint) || !reader.TryReadInt32(out var maxLevel) || !reader.TryReadCount(8, out var nodeCount))
            {
                return false;
            }

            var nodes = ImmutableArray.CreateBuilder<GraphHnswNodeTopology>(nodeCount);
            for (var n = 0; n < nodeCount; n++)
            {
                if (!reader.TryReadInt32(out var level) || !reader.TryReadCount(4, out var levelCount))
                {
                    return false;
                }

                // Capacity equals levelCount so that MoveToImmutable below succeeds after exactly
                // that many lists are added.
                var byLevel = ImmutableArray.CreateBuilder<ImmutableArray<int>>(levelCount);
                for (var l = 0; l < levelCount; l++)
                {
                    if (!TryReadInts(ref reader, out var neighbours))
                    {
                        return false;
                    }

                    byLevel.Add(neighbours);
                }

                nodes.Add(new GraphHnswNodeTopology(level, byLevel.MoveToImmutable()));
            }

            topology = new GraphHnswTopologySnapshot(entryPoint, maxLevel, nodes.MoveToImmutable());
        }

        GraphIvfInvertedListsSnapshot? lists = null;
        if ((flags & 16) != 0)
        {
            if (!reader.TryReadCount(8, out var listCount))
            {
                return false;
            }

            var builder = ImmutableArray.CreateBuilder<GraphIvfListSnapshot>(listCount);
            for (var l = 0; l < listCount; l++)
            {
                if (!reader.TryReadCount(4, out var centroidLength))
                {
                    return false;
                }

                // The centroid length comes from the region, not from dimensions, matching how the
                // encoder wrote it.
                var centroid = new float[centroidLength];
                for (var c = 0; c < centroidLength; c++)
                {
                    reader.TryReadSingle(out centroid[c]);
                }

                if (!TryReadInts(ref reader, out var members))
                {
                    return false;
                }

                builder.Add(new GraphIvfListSnapshot(centroid, members));
            }

            lists = new GraphIvfInvertedListsSnapshot(builder.MoveToImmutable());
        }

        GraphPqSnapshot? snapshot = null;
        if ((flags & 32) != 0)
        {
            // These fields mirror the encoder's snapshot section, in order: subspaces, codebook
            // size, residual byte, then the codebook float count.
            if (!reader.TryReadInt32(out var subspaces) || !reader.TryReadInt32(out var codebookSize) ||
                !reader.TryReadByte(out var residual) || !reader.TryReadCount(4, out var codebookLength))
            {
                return false;
            }

            var codebooks = ImmutableArray.CreateBuilder<float>(codebookLength);
            for (var c = 0; c < codebookLength; c++)
            {
                reader.TryReadSingle(out var value);
                codebooks.Add(value);
            }

            if (!reader.TryReadBlob(out var codes))
            {
                return false;
            }

            // The codes blob is copied into an ImmutableArray by the spread, and any nonzero
            // residual byte reads as true.
            snapshot = new GraphPqSnapshot(subspaces, codebookSize, codebooks.MoveToImmutable(), [.. codes], residual != 0);
        }

        var descriptor = new GraphVectorIndexDescriptor(label, field, dimensions, (GraphVectorMetric)metric, (GraphVectorIndexKind)kind, hnsw, ivf, pq);
        index = new IndexPostings(descriptor, embeddings.MoveToImmutable(), topology, lists, snapshot);
        return true;
    }

    private static void WriteInts(GraphBinaryWriter writer, ImmutableArray<int> values)
    {
        // A default array is written with length zero, so TryReadInts returns it as an empty
        // array.
        var list = values.IsDefault ? [] : values;
        writer.WriteUInt32((uint)list.Length);
        foreach (var value in list)
        {
            writer.WriteInt32(value);
        }
    }

    private static bool TryReadInts(ref GraphBinaryReader reader, out ImmutableArray<int> values)
    {
        // On failure the out value is an empty array, not a default one.
        values = [];
        if (!reader.TryReadCount(4, out var count))
        {
            return false;
        }

        var builder = ImmutableArray.CreateBuilder<int>(count);
        for (var i = 0; i < count; i++)
        {
            reader.TryReadInt32(out var value);
            builder.Add(value);
        }

        values = builder.MoveToImmutable();
        return true;
    }

    /// <summary>
    /// Every decode failure carries the MGR_FORMAT code, the same code TryEncode uses for a
    /// dimension mismatch.
    /// </summary>
    private static Result<ImmutableArray<IndexPostings>> Fail(string message) => Result.Error<ImmutableArray<IndexPostings>>(GraphErrors.Format(message));
}
