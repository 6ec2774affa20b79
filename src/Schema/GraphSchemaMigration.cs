/*
 * Validates a schema migration, then builds the new registry. Each non-null target is compared
 * with the current schema of the same label or edge type, and any change other than appending
 * fields fails with a Schema error. After that, GraphSchemaRegistry.TryCreate builds the registry
 * from the target list for the migrated side plus the current registry's other side. A target
 * whose label or edge type has no current schema passes the append check.
 */
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Schema;

/// <summary>
/// Builds the registry of a schema migration. Stored rows are never rewritten, so a label or edge
/// type kept by the migration may only gain trailing fields; old rows then read them as null.
/// </summary>
internal static class GraphSchemaMigration
{
    internal static Result<GraphSchemaRegistry> TryBuildMigratedRegistry(
        GraphSchemaRegistry current,
        IReadOnlyList<string> labels,
        IReadOnlyList<GraphLabelPropertySchema> targetSchemas)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (targetSchemas is null)
        {
            return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema("Target schemas are required."));
        }

        foreach (var target in targetSchemas)
        {
            // A null target is skipped by this check but is still passed to TryCreate in the full
            // list.
            if (target is not null && current.TryGetLabelSchema(target.LabelName, out var existing) &&
                !IsAppendOnly(existing!.PropertyType, target.PropertyType))
            {
                return Result.Error<GraphSchemaRegistry>(
                    GraphErrors.Schema($"Migration of label '{target.LabelName}' may only append fields."));
            }
        }

        // The label schemas come only from targetSchemas, so current label schemas are not passed
        // to TryCreate; edge types and edge schemas are carried over from current.
        return GraphSchemaRegistry.TryCreate(labels, targetSchemas, current.EdgeTypes, current.EdgeSchemas);
    }

    internal static Result<GraphSchemaRegistry> TryBuildMigratedEdgeRegistry(
        GraphSchemaRegistry current,
        IReadOnlyList<string> labels,
        IReadOnlyList<string> edgeTypes,
        IReadOnlyList<GraphEdgePropertySchema> targetEdgeSchemas)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (targetEdgeSchemas is null)
        {
            return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema("Target edge schemas are required."));
        }

        foreach (var target in targetEdgeSchemas)
        {
            if (target is not null && current.TryGetEdgeSchema(target.EdgeTypeName, out var existing) &&
                !IsAppendOnly(existing!.PropertyType, target.PropertyType))
            {
                return Result.Error<GraphSchemaRegistry>(
                    GraphErrors.Schema($"Migration of edge type '{target.EdgeTypeName}' may only append fields."));
            }
        }

        // This mirrors the label path: edge schemas come from the targets, while label schemas are
        // kept from current.
        return GraphSchemaRegistry.TryCreate(labels, current.LabelSchemas, edgeTypes, targetEdgeSchemas);
    }

    /// <summary>True when the current fields are a prefix of the target's (ordinal, name and wire type).</summary>
    private static bool IsAppendOnly(LorrovexTypeDescriptor current, LorrovexTypeDescriptor? target)
    {
        // A null target, or one with fewer fields, fails before any comparison. For example,
        // current [a, b] against target [a] fails here.
        if (target is null || target.Fields.Length < current.Fields.Length)
        {
            return false;
        }

        for (var i = 0; i < current.Fields.Length; i++)
        {
            // A field is compared with the one at the same index. For example, current [a, b]
            // against [a, b, c] passes, but against [a, x, c] it fails at index 1.
            if (current.Fields[i] != target.Fields[i])
            {
                return false;
            }
        }

        return true;
    }
}
