/*
 * Builds and parses WAL payloads as fixed sequences of GraphBinaryWriter fields, with one
 * Build/TryRead pair per record kind. Every payload except the quad starts with a u64 transaction
 * id. Edge records add source, target and edge type, and the records that carry properties end in
 * a blob. Each reader takes the fields in the order the builder wrote them and fails through Fail
 * on any short read or leftover byte.
 */
using PelraNor.Format;
using PelraNor.Rdf;
using Robotico.Result;

namespace PelraNor.Wal;

/// <summary>
/// Builds and reads the payloads of WAL frames (little-endian). Readers reject truncation and
/// trailing bytes with <see cref="GraphErrors.WalPayload"/>.
/// </summary>
internal static class GraphWalPayloadCodec
{
    internal static byte[] BuildTxnIdPayload(ulong txnId)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteUInt64(txnId);
        return writer.ToArray();
    }

    /// <summary>
    /// Exactly one u64: a shorter payload fails the read, and a longer one fails IsAtEnd.
    /// </summary>
    internal static Result<ulong> TryReadTxnId(ReadOnlySpan<byte> payload)
    {
        var reader = new GraphBinaryReader(payload);
        if (!reader.TryReadUInt64(out var txnId) || !reader.IsAtEnd)
        {
            return Fail<ulong>("Transaction id payload must be exactly 8 bytes.");
        }

        return Result.Success(txnId);
    }

    /// <summary>
    /// Layout: u64 txn id, u64 vertex id, u32 label count, that many u32 label ids, then the
    /// property row as a blob.
    /// </summary>
    internal static byte[] BuildUpsertVertexPayload(ulong txnId, ulong vertexId, ReadOnlySpan<uint> labelIds, ReadOnlySpan<byte> propertyRowBody)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteUInt64(txnId);
        writer.WriteUInt64(vertexId);
        writer.WriteUInt32((uint)labelIds.Length);
        foreach (var label in labelIds)
        {
            writer.WriteUInt32(label);
        }

        writer.WriteBlob(propertyRowBody);
        return writer.ToArray();
    }

    internal static Result<(ulong txnId, ulong vertexId, uint[] labels, byte[] propertyPayload)> TryReadUpsertVertex(ReadOnlySpan<byte> payload)
    {
        var reader = new GraphBinaryReader(payload);
        // The label count is read with TryReadCount before the label array is sized from it.
        if (!reader.TryReadUInt64(out var txnId) || !reader.TryReadUInt64(out var vertexId) || !reader.TryReadCount(4, out var count))
        {
            return Fail<(ulong, ulong, uint[], byte[])>("Upsert vertex payload is truncated.");
        }

        var labels = new uint[count];
        for (var i = 0; i < count; i++)
        {
            reader.TryReadUInt32(out labels[i]);
        }

        // The blob must end the payload exactly; any byte after it rejects the record.
        if (!reader.TryReadBlob(out var body) || !reader.IsAtEnd)
        {
            return Fail<(ulong, ulong, uint[], byte[])>("Upsert vertex payload is truncated or has trailing bytes.");
        }

        return Result.Success((txnId, vertexId, labels, body));
    }

    /// <summary>
    /// Same 28-byte layout as a delete edge payload, so the payload alone does not tell an upsert
    /// from a delete.
    /// </summary>
    internal static byte[] BuildUpsertEdgePayload(ulong txnId, ulong source, ulong target, uint edgeTypeId) =>
        BuildEdge(txnId, source, target, edgeTypeId, null);

    internal static Result<(ulong txnId, ulong source, ulong target, uint edgeTypeId)> TryReadUpsertEdge(ReadOnlySpan<byte> payload) =>
        TryReadEdge(payload, "Upsert edge");

    /// <summary>
    /// The span is copied to a non-null array, so BuildEdge always appends a blob here; an empty
    /// body still writes a blob of length 0, unlike the plain edge payload.
    /// </summary>
    internal static byte[] BuildUpsertEdgeCellsPayload(ulong txnId, ulong source, ulong target, uint edgeTypeId, ReadOnlySpan<byte> cellBody) =>
        BuildEdge(txnId, source, target, edgeTypeId, cellBody.ToArray());

    /// <summary>
    /// Reads the plain edge fields, then the blob, which must end the payload.
    /// </summary>
    internal static Result<(ulong txnId, ulong source, ulong target, uint edgeTypeId, byte[] propertyPayload)> TryReadUpsertEdgeCells(ReadOnlySpan<byte> payload)
    {
        var reader = new GraphBinaryReader(payload);
        if (!reader.TryReadUInt64(out var txnId) || !reader.TryReadUInt64(out var source) || !reader.TryReadUInt64(out var target) ||
            !reader.TryReadUInt32(out var edgeTypeId) || !reader.TryReadBlob(out var body) || !reader.IsAtEnd)
        {
            return Fail<(ulong, ulong, ulong, uint, byte[])>("Upsert edge cells payload is truncated or has trailing bytes.");
        }

        return Result.Success((txnId, source, target, edgeTypeId, body));
    }

    /// <summary>
    /// 16 bytes: u64 txn id, then u64 vertex id.
    /// </summary>
    internal static byte[] BuildDeleteVertexPayload(ulong txnId, ulong vertexId)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteUInt64(txnId);
        writer.WriteUInt64(vertexId);
        return writer.ToArray();
    }

    internal static Result<(ulong txnId, ulong vertexId)> TryReadDeleteVertex(ReadOnlySpan<byte> payload)
    {
        var reader = new GraphBinaryReader(payload);
        if (!reader.TryReadUInt64(out var txnId) || !reader.TryReadUInt64(out var vertexId) || !reader.IsAtEnd)
        {
            return Fail<(ulong, ulong)>("Delete vertex payload must be exactly 16 bytes.");
        }

        return Result.Success((txnId, vertexId));
    }

    internal static byte[] BuildDeleteEdgePayload(ulong txnId, ulong source, ulong target, uint edgeTypeId) =>
        BuildEdge(txnId, source, target, edgeTypeId, null);

    internal static Result<(ulong txnId, ulong source, ulong target, uint edgeTypeId)> TryReadDeleteEdge(ReadOnlySpan<byte> payload) =>
        TryReadEdge(payload, "Delete edge");

    /// <summary>
    /// No transaction id: the payload is only the quad's four strings.
    /// </summary>
    internal static byte[] BuildUpsertQuadPayload(RdfQuad quad)
    {
        ArgumentNullException.ThrowIfNull(quad);
        var writer = new GraphBinaryWriter();
        WriteQuad(writer, quad);
        return writer.ToArray();
    }

    internal static Result<RdfQuad> TryReadUpsertQuad(ReadOnlySpan<byte> payload)
    {
        var reader = new GraphBinaryReader(payload);
        if (!TryReadQuad(ref reader, out var quad) || !reader.IsAtEnd)
        {
            return Fail<RdfQuad>("Upsert quad payload is truncated or has trailing bytes.");
        }

        return Result.Success(quad);
    }

    /// <summary>str subject, str predicate, str object, str graph; a null component is written as "".</summary>
    internal static void WriteQuad(GraphBinaryWriter writer, RdfQuad quad)
    {
        // Null components read back as empty strings, so a round trip does not keep null apart
        // from "".
        writer.WriteString(quad.Subject ?? string.Empty);
        writer.WriteString(quad.Predicate ?? string.Empty);
        writer.WriteString(quad.Object ?? string.Empty);
        writer.WriteString(quad.Graph ?? string.Empty);
    }

    /// <summary>
    /// Reads from the caller's reader position and leaves it just after the graph string; unlike
    /// TryReadUpsertQuad it does not check for trailing bytes. On false, quad is null and must not
    /// be used.
    /// </summary>
    internal static bool TryReadQuad(ref GraphBinaryReader reader, out RdfQuad quad)
    {
        quad = null!;
        if (!reader.TryReadString(out var subject) || !reader.TryReadString(out var predicate) ||
            !reader.TryReadString(out var obj) || !reader.TryReadString(out var graph))
        {
            return false;
        }

        quad = new RdfQuad(subject, predicate, obj, graph);
        return true;
    }

    /// <summary>
    /// 8 + 8 + 8 + 4 = 28 bytes before the optional blob; a null body means no blob at all.
    /// </summary>
    private static byte[] BuildEdge(ulong txnId, ulong source, ulong target, uint edgeTypeId, byte[]? body)
    {
        var writer = new GraphBinaryWriter();
        writer.WriteUInt64(txnId);
        writer.WriteUInt64(source);
        writer.WriteUInt64(target);
        writer.WriteUInt32(edgeTypeId);
        if (body is not null)
        {
            writer.WriteBlob(body);
        }

        return writer.ToArray();
    }

    private static Result<(ulong txnId, ulong source, ulong target, uint edgeTypeId)> TryReadEdge(ReadOnlySpan<byte> payload, string what)
    {
        var reader = new GraphBinaryReader(payload);
        if (!reader.TryReadUInt64(out var txnId) || !reader.TryReadUInt64(out var source) || !reader.TryReadUInt64(out var target) ||
            !reader.TryReadUInt32(out var edgeTypeId) || !reader.IsAtEnd)
        {
            // 28 bytes are the txn id, source and target at 8 bytes each, plus the 4-byte edge
            // type.
            return Fail<(ulong, ulong, ulong, uint)>(what + " payload must be exactly 28 bytes.");
        }

        return Result.Success((txnId, source, target, edgeTypeId));
    }

    /// <summary>
    /// Every reader failure becomes a WalPayload error carrying the given message.
    /// </summary>
    private static Result<T> Fail<T>(string message) => Result.Error<T>(GraphErrors.WalPayload(message));
}
