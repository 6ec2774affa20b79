using LorrovexWire;
using PelraNor.Geo;
using PelraNor.Schema;
using PelraNor.Text;
using PelraNor.Vector;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// Joins the secondary, vector, full-text and geo indexes of a database: binds them on open,
/// publishes copies to the committed root, re-resolves registrations after a schema change, exports
/// their regions at checkpoint and keeps them current after committed frames.
/// </summary>
internal sealed class GraphLiveIndexCoordinator
{
    private LiveGraphEngine? _engine;
    private GraphSchemaRegistry? _schema;

    internal GraphLiveSecondaryIndexes Secondary { get; } = new();

    internal GraphLiveVectorIndexes Vector { get; private set; } = new();

    internal GraphLiveFullTextIndexes FullText { get; private set; } = new();

    internal GraphLiveGeoIndexes Geo { get; private set; } = new();

    /// <summary>Binds the four index kinds in order; the first error is returned.</summary>
    internal Result TryBindOnOpen(
        GraphSchemaRegistry schema,
        LiveGraphEngine engine,
        ReadOnlyMemory<byte> indexPostingsRegion,
        ReadOnlyMemory<byte> vectorRegion,
        ReadOnlyMemory<byte> fullTextRegion,
        ReadOnlyMemory<byte> geoRegion,
        bool preferHydrate,
        bool rebuildOnCorruptHydration)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        _schema = schema;

        // Secondary descriptors come from the schema, so a region that does not hydrate has no
        // descriptors to fall back on.
        var secondary = GraphSpecializedIndexHydration.TryBind(
            !indexPostingsRegion.IsEmpty, preferHydrate, rebuildOnCorruptHydration,
            () => Secondary.TryHydrate(schema, indexPostingsRegion.Span),
            () => Result.Error(GraphErrors.Format("Secondary index region holds no descriptors.")),
            () => Secondary.Rebuild(engine, schema),
            "secondary");
        if (secondary.IsError(out _))
        {
            return secondary;
        }

        var vector = GraphSpecializedIndexHydration.TryBind(
            !vectorRegion.IsEmpty, preferHydrate, rebuildOnCorruptHydration,
            () => Vector.TryHydrate(schema, vectorRegion.Span),
            () => Vector.TryHydrateDescriptorsThenRebuild(schema, vectorRegion.Span, engine),
            () => Vector.Rebuild(engine),
            "vector");
        if (vector.IsError(out _))
        {
            return vector;
        }

        var fullText = GraphSpecializedIndexHydration.TryBind(
            !fullTextRegion.IsEmpty, preferHydrate, rebuildOnCorruptHydration,
            () => FullText.TryHydrate(schema, fullTextRegion.Span),
            () => FullText.TryHydrateDescriptorsThenRebuild(schema, fullTextRegion.Span, engine),
            () => FullText.Rebuild(engine),
            "full-text");
        if (fullText.IsError(out _))
        {
            return fullText;
        }

        return GraphSpecializedIndexHydration.TryBind(
            !geoRegion.IsEmpty, preferHydrate, rebuildOnCorruptHydration,
            () => Geo.TryHydrate(schema, geoRegion.Span),
            () => Geo.TryHydrateDescriptorsThenRebuild(schema, geoRegion.Span, engine),
            () => Geo.Rebuild(engine),
            "geo");
    }

    /// <summary>
    /// Copies for a committed root, which is read without a lock and so never sees later writes.
    /// Runs under the write lock, when the live engine equals the committed state.
    /// </summary>
    internal void CaptureSharedForPublish(
        out GraphLiveSecondaryIndexes secondary,
        out GraphLiveVectorIndexes vector,
        out GraphLiveFullTextIndexes fullText,
        out GraphLiveGeoIndexes geo)
    {
        var engine = _engine ?? throw new InvalidOperationException("Indexes are not bound.");
        secondary = Secondary.DetachShellForCow();
        vector = Vector.CloneDescriptors();
        vector.Rebuild(engine);
        fullText = FullText.CloneDescriptors();
        fullText.Rebuild(engine);
        geo = Geo.CloneDescriptors();
        geo.Rebuild(engine);
    }

    /// <summary>
    /// Re-resolves every specialized registration against <paramref name="schema"/> when it is not
    /// the registry the indexes are bound to; on an error nothing changes.
    /// </summary>
    internal Result TryEnsureWritable(GraphSchemaRegistry schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        if (_engine is null || _schema is null)
        {
            return Result.Error(GraphErrors.Internal("Indexes are not bound."));
        }

        if (ReferenceEquals(schema, _schema))
        {
            return Result.Success();
        }

        // Each kind is exported and hydrated into the fresh instance against the new schema; a kind
        // with nothing registered keeps its instance.
        static Result<T> Rehydrate<T>(T current, Result<byte[]> exported, T fresh, Func<T, byte[], Result> hydrate)
        {
            if (!exported.IsSuccess(out var bytes, out var error) || (bytes.Length > 0 && hydrate(fresh, bytes).IsError(out error)))
            {
                return Result.Error<T>(error);
            }

            return Result.Success(bytes.Length > 0 ? fresh : current);
        }

        var engine = _engine;
        if (!Rehydrate(Vector, Vector.TryExport(), new GraphLiveVectorIndexes(), (v, b) => v.TryHydrateDescriptorsThenRebuild(schema, b, engine)).IsSuccess(out var vector, out var error) ||
            !Rehydrate(FullText, FullText.TryExport(), new GraphLiveFullTextIndexes(), (f, b) => f.TryHydrateDescriptorsThenRebuild(schema, b, engine)).IsSuccess(out var fullText, out error) ||
            !Rehydrate(Geo, Geo.TryExport(), new GraphLiveGeoIndexes(), (g, b) => g.TryHydrateDescriptorsThenRebuild(schema, b, engine)).IsSuccess(out var geo, out error))
        {
            return Result.Error(error);
        }

        Vector = vector;
        FullText = fullText;
        Geo = geo;
        _schema = schema;
        return Result.Success();
    }

    /// <summary>The regions in the order of the store file: index postings, vector, full-text, geo.</summary>
    internal Result<(byte[] postings, byte[] vector, byte[] fullText, byte[] geo)> TryExportRegions(GraphSchemaRegistry schema)
    {
        if (!Secondary.TryExport(schema).IsSuccess(out var postings, out var error) ||
            !Vector.TryExport().IsSuccess(out var vector, out error) ||
            !FullText.TryExport().IsSuccess(out var fullText, out error) ||
            !Geo.TryExport().IsSuccess(out var geo, out error))
        {
            return Result.Error<(byte[], byte[], byte[], byte[])>(error);
        }

        return Result.Success((postings, vector, fullText, geo));
    }

    /// <summary>Updates every index for the vertices that committed frames upserted or deleted.</summary>
    internal Result TryMaintainAfterPropertyFrames(
        LiveGraphEngine engine,
        GraphSchemaRegistry schema,
        IReadOnlyList<GraphPreparedTxnMutationFrame> frames)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(frames);
        var ids = new List<ulong>();
        var seen = new HashSet<ulong>();
        foreach (var (kind, payload) in frames)
        {
            ulong vertexId;
            if (kind == GraphWalPayloadKind.UpsertVertex)
            {
                if (!GraphWalPayloadCodec.TryReadUpsertVertex(payload).IsSuccess(out var upsert, out var error))
                {
                    return Result.Error(error);
                }

                vertexId = upsert.vertexId;
            }
            else if (kind == GraphWalPayloadKind.DeleteVertex)
            {
                if (!GraphWalPayloadCodec.TryReadDeleteVertex(payload).IsSuccess(out var delete, out var error))
                {
                    return Result.Error(error);
                }

                vertexId = delete.vertexId;
            }
            else
            {
                continue;
            }

            if (seen.Add(vertexId))
            {
                ids.Add(vertexId);
            }
        }

        foreach (var id in ids)
        {
            Secondary.RemoveVertex(id);
            // Rows that do not decode are skipped, as the rebuild does.
            if (engine.TryGetAliveVertex(id, out var labels, out var row) && labels.Count > 0 && row.Length > 0 &&
                schema.TryGetLabelSchema(engine.Labels[(int)labels[0]], out var labelSchema) &&
                LorrovexSlabV2Codec.TryDecodeRowBody(labelSchema!.PropertyType, row).IsSuccess(out var cells, out _) &&
                Secondary.TryAddVertex(labelSchema.LabelName, id, cells).IsError(out var addError))
            {
                return Result.Error(addError);
            }
        }

        Vector.MaintainVertices(engine, ids);
        FullText.MaintainVertices(engine, ids);
        Geo.MaintainVertices(engine, ids);
        return Result.Success();
    }
}
