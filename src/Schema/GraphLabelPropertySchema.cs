using System.Collections.Immutable;
using LorrovexWire;

namespace PelraNor.Schema;

/// <summary>The property row type of a label and its secondary indexes (none when <c>Indexes</c> is default).</summary>
public sealed record GraphLabelPropertySchema(string LabelName, LorrovexTypeDescriptor PropertyType, ImmutableArray<GraphIndexDescriptor> Indexes = default)
{
    /// <summary>A default array reads as empty, since the unique-index checks enumerate it.</summary>
    public ImmutableArray<GraphIndexDescriptor> Indexes { get; init; } = Indexes.IsDefault ? [] : Indexes;
}
