using LorrovexWire;

namespace PelraNor.Schema;

/// <summary>The property row type of an edge type.</summary>
public sealed record GraphEdgePropertySchema(string EdgeTypeName, LorrovexTypeDescriptor PropertyType);
