/*
 * Runs after a primary file is read: it builds the schema registry that covers edge properties and
 * fills the engine's per-edge property bags. It loads the optional edge-property region, prefers
 * declared edge schemas over stored ones, and builds the registry from the engine's labels and
 * edge types. Decoded rows are then handed to the engine.
 */
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Format;
using PelraNor.Schema;

namespace PelraNor.Storage;

/// <summary>Resolves edge property schemas (declared, else from the region), then hydrates engine bags from the region.</summary>
internal static class GraphLiveEdgePropertyResolver
{
    internal static Result<GraphSchemaRegistry> TryResolveAndHydrate(
        GraphSchemaRegistry hostSchema,
        GraphSchemaRegistry labelRegistry,
        GraphFileHeader header,
        byte[] primary,
        LiveGraphEngine engine)
    {
        ArgumentNullException.ThrowIfNull(hostSchema);
        ArgumentNullException.ThrowIfNull(labelRegistry);
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(engine);
        Result<ReadOnlyMemory<byte>?> regionResult = GraphPrimaryRegionLoader.TryLoadEdgeProperties(header, primary);
        if (!regionResult.IsSuccess(out ReadOnlyMemory<byte>? region, out IError regionErr))
        {
            return Result.Error<GraphSchemaRegistry>(regionErr);
        }

        // With no region and no declared edge schemas there is nothing to resolve, so
        // labelRegistry is returned as is and the engine is not touched.
        if (region is null && hostSchema.EdgeSchemas.Count == 0)
        {
            return Result.Success(labelRegistry);
        }

        // This defaults to no schemas and no rows. It stays that way when the region is absent but
        // the host declares schemas, and the bag load then receives zero rows.
        GraphEdgePropertyRegionCodec.DecodedRegion decoded = new(
            System.Collections.Immutable.ImmutableArray<GraphEdgePropertySchema>.Empty,
            System.Collections.Immutable.ImmutableArray<GraphEdgePropertyRegionCodec.EdgePropertyRow>.Empty);
        if (region is not null)
        {
            Result<GraphEdgePropertyRegionCodec.DecodedRegion> decRes =
                GraphEdgePropertyRegionCodec.TryDecode(region.Value.Span);
            if (!decRes.IsSuccess(out decoded, out IError decErr))
            {
                return Result.Error<GraphSchemaRegistry>(decErr);
            }
        }

        // Declared schemas replace stored ones as a whole, with no per-edge merge. For example, if
        // the host declares 2 and the region holds 3, the registry gets the host's 2, while the
        // rows still come from the region.
        IReadOnlyList<GraphEdgePropertySchema> mergedEdges = hostSchema.EdgeSchemas.Count == 0
            ? decoded.Schemas.ToArray()
            : hostSchema.EdgeSchemas.ToArray();
        Result<GraphSchemaRegistry> reg = GraphSchemaRegistry.TryCreate(
            engine.Labels.ToArray(),
            labelRegistry.LabelSchemas.ToArray(),
            engine.EdgeTypes.ToArray(),
            mergedEdges);
        if (!reg.IsSuccess(out GraphSchemaRegistry resolved, out IError regErr))
        {
            return Result.Error<GraphSchemaRegistry>(regErr);
        }

        // Bags are loaded only after the registry has been created, so a registry error leaves the
        // engine's bags unchanged.
        Result load = engine.LoadEdgePropertyBags(decoded.Rows, resolved);
        return load.IsError(out IError loadErr) ? Result.Error<GraphSchemaRegistry>(loadErr) : Result.Success(resolved);
    }
}
