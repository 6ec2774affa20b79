/*
 * Registers a vector, full-text or geo index against the schema and then fills it from the live
 * engine. Each of the three methods follows the same order: check its arguments, ask the index
 * collection to register the descriptor, return that error if registration is rejected, and only
 * then rebuild the collection from the engine. A rejected descriptor never reaches a rebuild, so a
 * failed registration costs no vertex scan.
 */
using PelraNor.Cluster;
using PelraNor.Geo;
using PelraNor.Schema;
using PelraNor.Text;
using PelraNor.Vector;
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphLiveSpecializedIndexOps
{
    internal static Result TryRegisterVector(
        GraphLiveVectorIndexes vector,
        LiveGraphEngine engine,
        GraphSchemaRegistry schema,
        GraphVectorIndexDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(vector);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(descriptor);

        // Registration resolves the descriptor against the schema first. Any error from it is
        // passed to the caller unchanged.
        var register = vector.TryRegister(descriptor, schema);
        if (register.IsError(out var error))
        {
            return Result.Error(error);
        }

        // Rebuild is handed the engine only after the descriptor was accepted, so it runs with the
        // new index already in place.
        vector.Rebuild(engine);
        return Result.Success();
    }

    internal static Result TryRegisterFullText(
        GraphLiveFullTextIndexes fullText,
        LiveGraphEngine engine,
        GraphSchemaRegistry schema,
        GraphFullTextIndexDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(fullText);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(descriptor);

        var register = fullText.TryRegister(descriptor, schema);
        if (register.IsError(out var error))
        {
            return Result.Error(error);
        }

        fullText.Rebuild(engine);
        return Result.Success();
    }

    internal static Result TryRegisterGeo(
        GraphLiveGeoIndexes geo,
        LiveGraphEngine engine,
        GraphSchemaRegistry schema,
        GraphGeoIndexDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(geo);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(descriptor);

        var register = geo.TryRegister(descriptor, schema);
        if (register.IsError(out var error))
        {
            return Result.Error(error);
        }

        geo.Rebuild(engine);
        return Result.Success();
    }
}
