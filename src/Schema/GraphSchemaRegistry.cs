/*
 * Validates and holds the property schemas of a store's labels and edge types, and converts
 * property cells to and from encoded row bodies. TryCreate checks every schema against the
 * declared label and edge type lists before the private constructor builds ordinal-keyed
 * dictionaries, so name lookups only ever see schemas that passed validation. The encode and
 * decode methods find a schema by name, then hand its property type to the slab codec. Codec
 * failures come back as schema errors when encoding and as format errors when decoding.
 */
using System.Collections.Immutable;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Schema;

/// <summary>
/// The property schemas of a store's labels and edge types, looked up by ordinal name. Rows are
/// encoded and decoded with the schema's property type.
/// </summary>
public sealed class GraphSchemaRegistry
{
    /// <summary>
    /// Built in the constructor from the schema lists. ToDictionary would throw on a repeated name,
    /// which TryCreate rejects first.
    /// </summary>
    private readonly Dictionary<string, GraphLabelPropertySchema> _labelSchemas;
    private readonly Dictionary<string, GraphEdgePropertySchema> _edgeSchemas;

    /// <summary>
    /// Does no validation of its own. Instances come from TryCreate or from Empty, whose lists are
    /// all empty.
    /// </summary>
    private GraphSchemaRegistry(
        IReadOnlyList<GraphLabelPropertySchema> labelSchemas,
        IReadOnlyList<GraphEdgePropertySchema> edgeSchemas,
        IReadOnlyList<string> edgeTypes)
    {
        LabelSchemas = labelSchemas;
        EdgeSchemas = edgeSchemas;
        EdgeTypes = edgeTypes;
        _labelSchemas = labelSchemas.ToDictionary(s => s.LabelName, StringComparer.Ordinal);
        _edgeSchemas = edgeSchemas.ToDictionary(s => s.EdgeTypeName, StringComparer.Ordinal);
    }

    /// <summary>
    /// Has no schemas, so every lookup returns false and every encode or decode returns a "has no
    /// property schema" error.
    /// </summary>
    public static GraphSchemaRegistry Empty { get; } = new([], [], []);

    public IReadOnlyList<GraphLabelPropertySchema> LabelSchemas { get; }

    public IReadOnlyList<GraphEdgePropertySchema> EdgeSchemas { get; }

    /// <summary>The edge types the registry was created with; label migration carries them over.</summary>
    internal IReadOnlyList<string> EdgeTypes { get; }

    /// <summary>
    /// Runs the checks in list order and returns the first failure. A label or edge type may have
    /// no schema at all; only schemas are required to name a declared one.
    /// </summary>
    public static Result<GraphSchemaRegistry> TryCreate(
        IReadOnlyList<string> labels,
        IReadOnlyList<GraphLabelPropertySchema> labelSchemas,
        IReadOnlyList<string> edgeTypes,
        IReadOnlyList<GraphEdgePropertySchema> edgeSchemas)
    {
        if (labels is null || labelSchemas is null || edgeTypes is null || edgeSchemas is null)
        {
            return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema("Schema lists are required."));
        }

        // Repeated entries in the declared labels collapse here. Repeats among the schemas are
        // caught separately through seenLabels.
        var labelSet = new HashSet<string>(labels, StringComparer.Ordinal);
        var seenLabels = new HashSet<string>(StringComparer.Ordinal);
        foreach (var schema in labelSchemas)
        {
            // A null schema fails here, before any of its members are read below.
            if (schema is null || !labelSet.Contains(schema.LabelName ?? string.Empty))
            {
                return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema($"Label schema '{schema?.LabelName}' names no known label."));
            }

            // For two schemas both named "Person", the first Add succeeds and the second returns
            // false, so the second one fails.
            if (!seenLabels.Add(schema.LabelName!))
            {
                return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema($"Label '{schema.LabelName}' has two schemas."));
            }

            if (schema.PropertyType is null)
            {
                return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema($"Label schema '{schema.LabelName}' has no property type."));
            }

            // IsDefaultOrEmpty also covers a default ImmutableArray, which would throw if
            // enumerated.
            if (!schema.Indexes.IsDefaultOrEmpty)
            {
                foreach (var index in schema.Indexes)
                {
                    if (index is null || index.Fields.IsDefaultOrEmpty)
                    {
                        return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema($"An index of label '{schema.LabelName}' has no fields."));
                    }

                    // Ordinals must fall below the property type's field count. With 3 fields,
                    // ordinals 0, 1 and 2 pass and 3 fails.
                    if (index.Fields.Any(f => f.FieldOrdinal >= schema.PropertyType.Fields.Length))
                    {
                        return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema($"An index of label '{schema.LabelName}' names a field ordinal past its property type."));
                    }
                }
            }
        }

        // Edge schemas get the same name, duplicate and property type checks, but have no indexes
        // to check.
        var edgeTypeSet = new HashSet<string>(edgeTypes, StringComparer.Ordinal);
        var seenEdges = new HashSet<string>(StringComparer.Ordinal);
        foreach (var schema in edgeSchemas)
        {
            if (schema is null || !edgeTypeSet.Contains(schema.EdgeTypeName ?? string.Empty))
            {
                return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema($"Edge schema '{schema?.EdgeTypeName}' names no known edge type."));
            }

            if (!seenEdges.Add(schema.EdgeTypeName!))
            {
                return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema($"Edge type '{schema.EdgeTypeName}' has two schemas."));
            }

            if (schema.PropertyType is null)
            {
                return Result.Error<GraphSchemaRegistry>(GraphErrors.Schema($"Edge schema '{schema.EdgeTypeName}' has no property type."));
            }
        }

        // The edge type list is copied into an array. The two schema lists are kept as passed in.
        return Result.Success(new GraphSchemaRegistry(labelSchemas, edgeSchemas, edgeTypes.ToArray()));
    }

    public bool TryGetLabelSchema(string labelName, out GraphLabelPropertySchema? schema) =>
        _labelSchemas.TryGetValue(labelName, out schema);

    public bool TryGetEdgeSchema(string edgeTypeName, out GraphEdgePropertySchema? schema) =>
        _edgeSchemas.TryGetValue(edgeTypeName, out schema);

    /// <summary>
    /// Looks up the label's schema, then encodes the cells against its property type. Cells that do
    /// not fit that type fail inside Encode.
    /// </summary>
    public Result<byte[]> TryEncodeVertexProperties(string labelName, ImmutableArray<LorrovexCellValue> cells)
    {
        if (!TryGetLabelSchema(labelName, out var schema))
        {
            return Result.Error<byte[]>(GraphErrors.Schema($"Label '{labelName}' has no property schema."));
        }

        return Encode(schema!.PropertyType, cells);
    }

    public Result<byte[]> TryEncodeEdgeProperties(string edgeTypeName, ImmutableArray<LorrovexCellValue> cells)
    {
        if (!TryGetEdgeSchema(edgeTypeName, out var schema))
        {
            return Result.Error<byte[]>(GraphErrors.Schema($"Edge type '{edgeTypeName}' has no property schema."));
        }

        return Encode(schema!.PropertyType, cells);
    }

    /// <summary>
    /// A body that the property type cannot decode is reported as a format error, not a schema
    /// error.
    /// </summary>
    public Result<ImmutableArray<LorrovexCellValue>> TryDecodeEdgeProperties(string edgeTypeName, ReadOnlySpan<byte> body)
    {
        if (!TryGetEdgeSchema(edgeTypeName, out var schema))
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(GraphErrors.Schema($"Edge type '{edgeTypeName}' has no property schema."));
        }

        if (LorrovexSlabV2Codec.TryDecodeRowBody(schema!.PropertyType, body).IsSuccess(out var cells, out var error))
        {
            return Result.Success(cells);
        }

        return Result.Error<ImmutableArray<LorrovexCellValue>>(GraphErrors.Format(error.Message));
    }

    /// <summary>
    /// Shared by both encode paths. It re-wraps any codec error message as a schema error.
    /// </summary>
    private static Result<byte[]> Encode(LorrovexTypeDescriptor type, ImmutableArray<LorrovexCellValue> cells)
    {
        if (LorrovexSlabV2Codec.TryEncodeRowBody(type, cells).IsSuccess(out var body, out var error))
        {
            return Result.Success(body);
        }

        return Result.Error<byte[]>(GraphErrors.Schema(error.Message));
    }
}
