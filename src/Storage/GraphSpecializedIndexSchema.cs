/*
 * Resolves the label and property field named by an index into the label's property schema and the
 * field's ordinal in its row type. TryResolveLabelField checks that both names are non-blank and
 * looks the label up in the registry. It then delegates to TryResolveFieldOrdinal, which scans the
 * type's fields for an exact name match. Every failure message is turned into an error by the
 * caller's errorFactory, so each index kind chooses its own error.
 */
using PelraNor.Schema;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Storage;

internal static class GraphSpecializedIndexSchema
{
    internal static Result<ushort> TryResolveFieldOrdinal(
        LorrovexTypeDescriptor type,
        string fieldName,
        Func<string, IError> errorFactory)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(fieldName);
        ArgumentNullException.ThrowIfNull(errorFactory);

        foreach (var field in type.Fields)
        {
            // The comparison is ordinal and case-sensitive, so "Title" does not resolve a field
            // named "title". The first matching field wins.
            if (string.Equals(field.NameUtf8, fieldName, StringComparison.Ordinal))
            {
                // The field's declared ordinal is returned, not its position in Fields. It is the
                // value later used to pick a cell from a decoded row.
                return Result.Success(field.Ordinal);
            }
        }

        return Result.Error<ushort>(errorFactory("Unknown property field '" + fieldName + "'."));
    }

    internal static Result<(GraphLabelPropertySchema LabelSchema, ushort FieldOrdinal)> TryResolveLabelField(
        GraphSchemaRegistry schema,
        string labelName,
        string propertyFieldName,
        Func<string, IError> errorFactory)
    {
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(errorFactory);

        if (string.IsNullOrWhiteSpace(labelName))
        {
            return Result.Error<(GraphLabelPropertySchema, ushort)>(errorFactory("Index label is required."));
        }

        if (string.IsNullOrWhiteSpace(propertyFieldName))
        {
            return Result.Error<(GraphLabelPropertySchema, ushort)>(errorFactory("Index property field is required."));
        }

        // A successful lookup that yields a null schema is treated the same as an unknown label.
        if (!schema.TryGetLabelSchema(labelName, out var labelSchema) || labelSchema is null)
        {
            return Result.Error<(GraphLabelPropertySchema, ushort)>(
                errorFactory("No property schema for label '" + labelName + "'."));
        }

        var ordinalResult = TryResolveFieldOrdinal(labelSchema.PropertyType, propertyFieldName, errorFactory);
        if (!ordinalResult.IsSuccess(out var fieldOrdinal, out var error))
        {
            return Result.Error<(GraphLabelPropertySchema, ushort)>(error!);
        }

        return Result.Success<(GraphLabelPropertySchema, ushort)>((labelSchema, fieldOrdinal));
    }
}
