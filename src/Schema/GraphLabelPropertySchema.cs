using System.Collections.Immutable;
using LorrovexWire;

namespace PelraNor.Schema;

/// <summary>The property row type of a label and its secondary indexes (<c>Indexes</c> may be default).</summary>
public sealed record GraphLabelPropertySchema(string LabelName, LorrovexTypeDescriptor PropertyType, ImmutableArray<GraphIndexDescriptor> Indexes = default);
