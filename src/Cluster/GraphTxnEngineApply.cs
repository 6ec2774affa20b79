/*
 * Turns prepared graph mutation frames into engine changes. TryApply decodes one frame's payload
 * according to its kind with GraphWalPayloadCodec and forwards the decoded fields to the matching
 * LiveGraphEngine method. TryPadForDistributedFrames runs before preview and before apply. It
 * scans a batch for the highest vertex id it names and grows the engine's dense vertex slots so
 * later steps can address those ids. Both methods report decode failures as Result errors rather
 * than exceptions.
 */
using System;
using System.Collections.Immutable;
using PelraNor;
using PelraNor.Storage;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Cluster;

internal static class GraphTxnEngineApply
{
    /// <summary>
    /// Returns the engine call's own Result unchanged, so an engine rejection reaches the caller
    /// with the engine's error. A payload that fails to decode returns the codec's error and never
    /// reaches the engine.
    /// </summary>
    internal static Result TryApply(LiveGraphEngine engine, GraphWalPayloadKind kind, byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(payload);

        if (kind == GraphWalPayloadKind.UpsertVertex)
        {
            var parsed = GraphWalPayloadCodec.TryReadUpsertVertex(payload);
            if (!parsed.IsSuccess(out var fields, out var parseError))
                return Result.Error(parseError);
            return engine.UpsertVertex(fields.vertexId, fields.labels, fields.propertyPayload);
        }

        if (kind == GraphWalPayloadKind.UpsertEdge)
        {
            var parsed = GraphWalPayloadCodec.TryReadUpsertEdge(payload);
            if (!parsed.IsSuccess(out var fields, out var parseError))
                return Result.Error(parseError);
            return engine.UpsertEdge(fields.source, fields.target, fields.edgeTypeId);
        }

        if (kind == GraphWalPayloadKind.UpsertEdgeCells)
        {
            var parsed = GraphWalPayloadCodec.TryReadUpsertEdgeCells(payload);
            if (!parsed.IsSuccess(out var fields, out var parseError))
                return Result.Error(parseError);
            return engine.UpsertEdgeCells(fields.source, fields.target, fields.edgeTypeId, fields.propertyPayload);
        }

        if (kind == GraphWalPayloadKind.DeleteVertex)
        {
            var parsed = GraphWalPayloadCodec.TryReadDeleteVertex(payload);
            if (!parsed.IsSuccess(out var fields, out var parseError))
                return Result.Error(parseError);

            return engine.DeleteVertex(fields.vertexId);
        }

        if (kind == GraphWalPayloadKind.DeleteEdge)
        {
            var parsed = GraphWalPayloadCodec.TryReadDeleteEdge(payload);
            if (!parsed.IsSuccess(out var fields, out var parseError))
                return Result.Error(parseError);

            return engine.DeleteEdge(fields.source, fields.target, fields.edgeTypeId);
        }

        // Any kind outside the five mutation kinds lands here, including TxnBegin and TxnCommit
        // markers.
        return Result.Error(GraphErrors.WalPayload("Unexpected mutation kind."));
    }

    /// <summary>
    /// Extends dense vertex slots so PREPARE frames may reference vertex ids beyond the current vertex count.
    /// </summary>
    internal static Result TryPadForDistributedFrames(LiveGraphEngine engine, ImmutableArray<GraphPreparedTxnMutationFrame> frames)
    {
        ArgumentNullException.ThrowIfNull(engine);

        // Holds the highest vertex id plus one seen so far. It stays 0 when the batch has no
        // vertex frames, and in that case the engine is never grown.
        ulong needVertexCount = 0UL;
        foreach (var frame in frames)
        {
            var kind = frame.Kind;
            var payload = frame.Payload;
            if (kind == GraphWalPayloadKind.UpsertVertex)
            {
                var parsed = GraphWalPayloadCodec.TryReadUpsertVertex(payload);
                if (!parsed.IsSuccess(out var fields, out var parseError))
                    return Result.Error(parseError);
                // Ids are capped below int.MaxValue so that id + 1 still fits the engine's int
                // vertex count. For example, id 2147483646 gives a need of 2147483647, while id
                // 2147483647 is rejected.
                if (fields.vertexId >= int.MaxValue)
                    return Result.Error(GraphErrors.Txn($"Vertex id {fields.vertexId} out of range."));
                var need = fields.vertexId + 1UL;
                if (need > needVertexCount)
                    needVertexCount = need;
                continue;
            }

            if (kind == GraphWalPayloadKind.DeleteVertex)
            {
                var parsed = GraphWalPayloadCodec.TryReadDeleteVertex(payload);
                if (!parsed.IsSuccess(out var fields, out var parseError))
                    return Result.Error(parseError);
                if (fields.vertexId >= int.MaxValue)
                    return Result.Error(GraphErrors.Txn($"Vertex id {fields.vertexId} out of range."));
                var need = fields.vertexId + 1UL;
                if (need > needVertexCount)
                    needVertexCount = need;
            }
        }

        // Capacity changes only after every frame has decoded. A malformed frame anywhere in the
        // batch therefore leaves the engine untouched. Example: ids 7 and 3 against a count of 5
        // give a need of 8, so the engine is grown to 8.
        if (needVertexCount > (ulong)engine.VertexCount)
            engine.EnsureDenseCapacity(needVertexCount);

        return Result.Success();
    }
}
