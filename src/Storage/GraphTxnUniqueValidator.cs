/*
 * Checks a pending transaction commit against the schema's unique indexes. The framed WAL payloads
 * are replayed in order into an overlay that holds each vertex's final upserted row and a set of
 * deleted vertex ids. The overlay's rows are first checked for collisions among themselves, then
 * against the owners recorded in the committed secondary indexes. The overlay must be built first
 * because both checks read its upserts, and the committed check also reads its deletions. The
 * first error found is returned.
 */
using System.Collections.Immutable;
using PelraNor.Schema;
using PelraNor.Wal;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// Post-apply validation of unique indexes against the pending state of a transaction.
/// Validates against a snapshot of the live secondary indexes plus an overlay from the framed payloads.
/// </summary>
internal static class GraphTxnUniqueValidator
{
    /// <summary>Checks a transaction commit against the unique constraints.</summary>
    internal static Result TryValidateAgainstPending(
        LiveGraphEngine engine,
        GraphSchemaRegistry schema,
        GraphLiveSecondaryIndexes indexes,
        IReadOnlyList<(GraphWalPayloadKind Kind, byte[] Payload)> frames)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(indexes);
        ArgumentNullException.ThrowIfNull(frames);

        // Returning here also skips decoding the frames, so a malformed payload is not reported
        // when no label has a unique index.
        if (!SchemaHasUniqueIndex(schema)) return Result.Success();

        if (TryBuildUpsertOverlay(engine, schema, frames, out var upserts, out var deleted).IsError(out var buildErr))
            return Result.Error(buildErr!);

        if (TryValidateWithinTxnCollisions(schema, upserts).IsError(out var txnErr))
            return Result.Error(txnErr!);

        return TryValidateAgainstCommittedIndexes(schema, indexes, upserts, deleted);
    }

    private static bool SchemaHasUniqueIndex(GraphSchemaRegistry schema)
    {
        if (schema.LabelSchemas.Count == 0) return false;
        foreach (var ls in schema.LabelSchemas)
            foreach (var idx in ls.Indexes)
                if (idx.IsUnique) return true;
        return false;
    }

    private static Result TryBuildUpsertOverlay(
        LiveGraphEngine engine,
        GraphSchemaRegistry schema,
        IReadOnlyList<(GraphWalPayloadKind Kind, byte[] Payload)> frames,
        out Dictionary<ulong, (string Label, ImmutableArray<LorrovexCellValue> Row)> upserts,
        out HashSet<ulong> deleted)
    {
        upserts = new();
        deleted = new();

        // Frames are applied in order, so a later frame for the same vertex overrides an earlier
        // one; frame kinds other than the two below are ignored.
        foreach (var (kind, payload) in frames)
        {
            switch (kind)
            {
                case GraphWalPayloadKind.DeleteVertex:
                    if (!GraphWalPayloadCodec.TryReadDeleteVertex(payload).IsSuccess(out var dReply, out var dErr))
                        return Result.Error(dErr!);
                    // Recording the id lets the committed check ignore an index owner that this
                    // transaction deletes, and removing its upsert keeps a deleted vertex's keys
                    // out of both checks.
                    deleted.Add(dReply.vertexId);
                    upserts.Remove(dReply.vertexId);
                    break;

                case GraphWalPayloadKind.UpsertVertex:
                    if (!GraphWalPayloadCodec.TryReadUpsertVertex(payload).IsSuccess(out var uReply, out var uErr))
                        return Result.Error(uErr!);
                    // An upsert cancels an earlier delete; an upsert without labels is a tombstone.
                    deleted.Remove(uReply.vertexId);
                    if (uReply.labels.Length == 0)
                    {
                        deleted.Add(uReply.vertexId);
                        upserts.Remove(uReply.vertexId);
                        break;
                    }

                    // Only the first label selects the schema; the stored label number is cast to
                    // int to index the engine's label table.
                    var uLabel = engine.Labels[(int)uReply.labels[0]];
                    // A label with no schema drops any earlier upsert of this node from the overlay
                    // and its committed keys, as a tombstone does.
                    if (!schema.TryGetLabelSchema(uLabel, out var uLs) || uLs == null)
                    {
                        deleted.Add(uReply.vertexId);
                        upserts.Remove(uReply.vertexId);
                        break;
                    }
                    // The row is decoded with the label's property type, and a decode failure
                    // aborts the whole validation with that error.
                    if (!LorrovexSlabV2Codec.TryDecodeRowBody(uLs.PropertyType, uReply.propertyPayload).IsSuccess(out var row, out var rowErr))
                        return Result.Error(rowErr!);
                    // Assigning by vertex id replaces any earlier upsert of the same vertex, so
                    // only its final row is checked.
                    upserts[uReply.vertexId] = (uLabel, row);
                    break;
            }
        }

        return Result.Success();
    }

    private static Result TryValidateWithinTxnCollisions(
        GraphSchemaRegistry schema,
        Dictionary<ulong, (string Label, ImmutableArray<LorrovexCellValue> Row)> upserts)
    {
        // Groups are keyed by label plus index signature; each inner dictionary maps a unique key
        // to the vertex that claimed it first.
        var seenByUniqueKey = new Dictionary<(string Label, string Signature), Dictionary<ImmutableArray<LorrovexCellValue>, ulong>>();

        foreach (var (nodeId, (label, cells)) in upserts)
        {
            if (!schema.TryGetLabelSchema(label, out var ls) || ls == null) continue;
            foreach (var index in ls.Indexes)
            {
                if (!index.IsUnique) continue;

                // For an index on ordinals 2 then 0 over the row [a, b, c], the key is [c, a].
                var key = ExtractUniqueKey(index, cells);
                var signature = BuildUniqueSignature(index);
                var groupKey = (label, signature);
                if (!seenByUniqueKey.TryGetValue(groupKey, out var ownersByKey))
                {
                    // The custom comparer is needed because ImmutableArray equality compares the
                    // underlying array reference, so two separately built keys with equal cells
                    // would otherwise never match.
                    ownersByKey = new Dictionary<ImmutableArray<LorrovexCellValue>, ulong>(new UniqueKeyComparer(index));
                    seenByUniqueKey[groupKey] = ownersByKey;
                }

                if (ownersByKey.TryGetValue(key, out var ownerNodeId) && ownerNodeId != nodeId)
                    return Result.Error(GraphErrors.Unique($"Unique index violation on label '{label}' ({signature})."));

                ownersByKey[key] = nodeId;
            }
        }

        return Result.Success();
    }

    private static Result TryValidateAgainstCommittedIndexes(
        GraphSchemaRegistry schema,
        GraphLiveSecondaryIndexes indexes,
        Dictionary<ulong, (string Label, ImmutableArray<LorrovexCellValue> Row)> upserts,
        HashSet<ulong> deleted)
    {
        foreach (var (nodeId, (label, cells)) in upserts)
        {
            if (!schema.TryGetLabelSchema(label, out var ls) || ls == null) continue;
            foreach (var index in ls.Indexes)
            {
                if (!index.IsUnique) continue;

                var key = ExtractUniqueKey(index, cells);
                // A key with no committed owner cannot conflict with committed data.
                if (!indexes.TryFindUniqueOwner(label, index, key, out var ownerNodeId)) continue;
                // The owner is skipped when it is this vertex keeping its own value, when the
                // transaction deletes it, or when the transaction rewrites it. A rewritten owner's
                // old key no longer holds, and its new row was already compared in the
                // within-transaction check.
                if (ownerNodeId == nodeId) continue;
                if (deleted.Contains(ownerNodeId)) continue;
                if (upserts.ContainsKey(ownerNodeId)) continue;

                return Result.Error(GraphErrors.Unique($"Unique index violation on label '{label}' ({BuildUniqueSignature(index)})."));
            }
        }

        return Result.Success();
    }

    private static ImmutableArray<LorrovexCellValue> ExtractUniqueKey(GraphIndexDescriptor index, ImmutableArray<LorrovexCellValue> cells)
    {
        var builder = ImmutableArray.CreateBuilder<LorrovexCellValue>(index.Fields.Length);
        foreach (var f in index.Fields)
            builder.Add(f.FieldOrdinal < cells.Length ? cells[f.FieldOrdinal] : default);
        return builder.ToImmutable();
    }

    private static string BuildUniqueSignature(GraphIndexDescriptor index)
    {
        var sb = new System.Text.StringBuilder();
        // Fields (0 ascending, 3 descending) give "unique(0:asc,3:desc)", which is used in error
        // messages and to group keys per index.
        sb.Append("unique(");
        for (var i = 0; i < index.Fields.Length; i++)
        {
            if (i > 0) sb.Append(',');
            var f = index.Fields[i];
            sb.Append(f.FieldOrdinal);
            sb.Append(f.Direction == GraphIndexSortDirection.Descending ? ":desc" : ":asc");
        }
        sb.Append(')');
        return sb.ToString();
    }

    private sealed class UniqueKeyComparer : IEqualityComparer<ImmutableArray<LorrovexCellValue>>
    {
        private readonly GraphIndexDescriptor index;
        public UniqueKeyComparer(GraphIndexDescriptor index) => this.index = index;

        public bool Equals(ImmutableArray<LorrovexCellValue> x, ImmutableArray<LorrovexCellValue> y)
        {
            // Keys whose length differs from the index's field count never compare equal; keys
            // built by ExtractUniqueKey always match it.
            if (x.Length != y.Length || x.Length != index.Fields.Length) return false;
            for (var i = 0; i < x.Length; i++)
                if (!x[i].Equals(y[i])) return false;
            return true;
        }

        public int GetHashCode(ImmutableArray<LorrovexCellValue> obj)
        {
            // The hash combines the cells in order, so keys that Equals accepts, having equal
            // cells in the same order, get the same hash.
            var h = new HashCode();
            foreach (var c in obj) h.Add(c);
            return h.ToHashCode();
        }
    }
}
