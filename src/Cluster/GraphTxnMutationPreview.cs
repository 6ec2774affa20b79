/*
 * Checks a batch of mutation frames against the live engine without changing it. Edge frames are
 * judged against vertex upserts and deletes made earlier in the same batch. TryPreview sends each
 * frame to a per-kind check. A running vertex count and a liveness map carry the batch's effect
 * forward, so later frames see earlier ones. FramesTouchVertexProperties separately reports
 * whether a batch contains vertex frames.
 */
using System;
using System.Collections.Generic;
using PelraNor;
using PelraNor.Storage;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Cluster;

internal static class GraphTxnMutationPreview
{
    /// <summary>
    /// pendingVertexCount and pendingAlive carry state from frame to frame; the caller must start
    /// them from the engine's vertex count and an empty map and pass them through the whole batch
    /// in order. pendingAlive holds each id's liveness as the batch's frames set it.
    /// </summary>
    internal static Result TryPreview(
        LiveGraphEngine engine,
        GraphWalPayloadKind kind,
        byte[] payload,
        ref int pendingVertexCount,
        Dictionary<ulong, bool> pendingAlive)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(payload);

        if (kind == GraphWalPayloadKind.UpsertVertex)
            return PreviewUpsertVertex(engine, payload, ref pendingVertexCount, pendingAlive);
        if (kind == GraphWalPayloadKind.UpsertEdge)
            return PreviewUpsertEdge(engine, payload, pendingVertexCount, pendingAlive);
        if (kind == GraphWalPayloadKind.UpsertEdgeCells)
            return PreviewUpsertEdgeCells(engine, payload, pendingVertexCount, pendingAlive);
        if (kind == GraphWalPayloadKind.DeleteVertex)
            return PreviewDeleteVertex(payload, pendingVertexCount, pendingAlive);
        if (kind == GraphWalPayloadKind.DeleteEdge)
            return PreviewDeleteEdge(payload, pendingVertexCount);

        return Result.Error(GraphErrors.WalPayload($"Unsupported mutation kind {kind}."));
    }

    /// <summary>
    /// Vertex ids must be dense. A frame may rewrite any existing id, or append exactly the next
    /// id.
    /// </summary>
    private static Result PreviewUpsertVertex(
        LiveGraphEngine engine,
        byte[] payload,
        ref int pendingVertexCount,
        Dictionary<ulong, bool> pendingAlive)
    {
        var parsed = GraphWalPayloadCodec.TryReadUpsertVertex(payload);
        if (!parsed.IsSuccess(out var fields, out var parseError))
            return Result.Error(parseError);

        // With a pending count of 5, id 5 appends and id 3 rewrites, while id 7 would skip slot 5
        // and 6 and is refused.
        if (fields.vertexId > (ulong)pendingVertexCount)
            return Result.Error(GraphErrors.Txn($"Vertex id {fields.vertexId} leaves a gap."));

        // Label ids index the engine's label table, so any id at or past its count is unknown.
        foreach (var label in fields.labels)
        {
            if (label >= engine.Labels.Count)
                return Result.Error(GraphErrors.Txn($"Unknown label id {label}."));
        }

        // Only an append grows the count, so rewriting id 3 leaves it at 5. Checks for later
        // frames in the batch then accept the new id.
        if (fields.vertexId == (ulong)pendingVertexCount)
            pendingVertexCount++;

        // A vertex upserted with no labels is recorded as not alive. Later edge frames in the
        // batch touching it are then refused.
        pendingAlive[fields.vertexId] = fields.labels.Length > 0;

        return Result.Success();
    }

    private static Result PreviewUpsertEdge(
        LiveGraphEngine engine,
        byte[] payload,
        int pendingVertexCount,
        Dictionary<ulong, bool> pendingAlive)
    {
        var parsed = GraphWalPayloadCodec.TryReadUpsertEdge(payload);
        if (!parsed.IsSuccess(out var fields, out var parseError))
            return Result.Error(parseError);

        return ValidateEdgeEndpoints(engine, fields.source, fields.target, fields.edgeTypeId, pendingVertexCount, pendingAlive);
    }

    private static Result PreviewUpsertEdgeCells(
        LiveGraphEngine engine,
        byte[] payload,
        int pendingVertexCount,
        Dictionary<ulong, bool> pendingAlive)
    {
        var parsed = GraphWalPayloadCodec.TryReadUpsertEdgeCells(payload);
        if (!parsed.IsSuccess(out var fields, out var parseError))
            return Result.Error(parseError);

        return ValidateEdgeEndpoints(engine, fields.source, fields.target, fields.edgeTypeId, pendingVertexCount, pendingAlive);
    }

    private static Result PreviewDeleteVertex(byte[] payload, int pendingVertexCount, Dictionary<ulong, bool> pendingAlive)
    {
        var parsed = GraphWalPayloadCodec.TryReadDeleteVertex(payload);
        if (!parsed.IsSuccess(out var fields, out var parseError))
            return Result.Error(parseError);

        // Only ids inside the pending count can be deleted. This includes ids appended earlier in
        // the same batch. The slot is kept and marked dead, so the count does not shrink.
        if (fields.vertexId >= (ulong)pendingVertexCount)
            return Result.Error(GraphErrors.Txn($"Unknown vertex id {fields.vertexId}."));

        pendingAlive[fields.vertexId] = false;
        return Result.Success();
    }

    private static Result PreviewDeleteEdge(byte[] payload, int pendingVertexCount)
    {
        var parsed = GraphWalPayloadCodec.TryReadDeleteEdge(payload);
        if (!parsed.IsSuccess(out var fields, out var parseError))
            return Result.Error(parseError);

        // Only the source id is range-checked for an edge delete. Neither endpoint's liveness nor
        // the edge type is consulted.
        if (fields.source >= (ulong)pendingVertexCount)
            return Result.Error(GraphErrors.Txn("Edge source out of range."));

        return Result.Success();
    }

    /// <summary>
    /// Shared by both edge-upsert kinds. It checks the range, then the edge type, then liveness.
    /// Liveness is checked last so it only runs on ids already known to be in range.
    /// </summary>
    private static Result ValidateEdgeEndpoints(
        LiveGraphEngine engine,
        ulong source,
        ulong target,
        uint edgeTypeId,
        int pendingVertexCount,
        Dictionary<ulong, bool> pendingAlive)
    {
        if (source >= (ulong)pendingVertexCount || target >= (ulong)pendingVertexCount)
            return Result.Error(GraphErrors.Txn("Edge endpoint out of range."));

        if (edgeTypeId >= engine.EdgeTypes.Count)
            return Result.Error(GraphErrors.Txn($"Unknown edge type id {edgeTypeId}."));

        if (!IsPendingAlive(engine, source, pendingVertexCount, pendingAlive)
            || !IsPendingAlive(engine, target, pendingVertexCount, pendingAlive))
        {
            return Result.Error(GraphErrors.Txn("Edge endpoint vertex is deleted."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns true as soon as a vertex upsert or delete appears; an empty list gives false. The
    /// commit path uses this to decide whether index maintenance is needed.
    /// </summary>
    internal static bool FramesTouchVertexProperties(IReadOnlyList<GraphPreparedTxnMutationFrame> frames)
    {
        ArgumentNullException.ThrowIfNull(frames);

        foreach (var frame in frames)
        {
            if (frame.Kind == GraphWalPayloadKind.UpsertVertex || frame.Kind == GraphWalPayloadKind.DeleteVertex)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Decides liveness as seen after the earlier frames: what the batch set for the id wins, and
    /// ids past the engine's count are live because they were created in this batch.
    /// </summary>
    private static bool IsPendingAlive(
        LiveGraphEngine engine,
        ulong vertexId,
        int pendingVertexCount,
        Dictionary<ulong, bool> pendingAlive)
    {
        // Order matters here. The batch's own record overrides the engine. Ids between the engine
        // count and the pending count have no engine slot to ask, so they count as live; ids past
        // the pending count do not exist.
        if (vertexId >= (ulong)pendingVertexCount)
            return false;
        if (pendingAlive.TryGetValue(vertexId, out var alive))
            return alive;
        if (vertexId >= (ulong)engine.VertexCount)
            return true;
        return engine.IsVertexAlive(vertexId);
    }
}
