// Small working replacement of the outside LorrovexWire library, which no registry serves;
// written from this project's calls only.
using System.Collections.Immutable;

namespace LorrovexWire;

/// <summary>A row type: its fields, where each field's ordinal is its position.</summary>
public sealed class LorrovexTypeDescriptor
{
    public LorrovexTypeDescriptor(IEnumerable<LorrovexFieldDescriptor> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var list = fields.ToImmutableArray();
        var names = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < list.Length; i++)
        {
            var field = list[i] ?? throw new ArgumentException("A field descriptor is null.", nameof(fields));
            if (field.Ordinal != i)
            {
                throw new ArgumentException($"Field '{field.NameUtf8}' has ordinal {field.Ordinal}; expected {i}.", nameof(fields));
            }

            if (string.IsNullOrWhiteSpace(field.NameUtf8) || !names.Add(field.NameUtf8))
            {
                throw new ArgumentException($"Field name '{field.NameUtf8}' is blank or repeated.", nameof(fields));
            }
        }

        Fields = list;
    }

    public ImmutableArray<LorrovexFieldDescriptor> Fields { get; }
}
