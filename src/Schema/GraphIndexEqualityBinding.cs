using LorrovexWire;

namespace PelraNor.Schema;

/// <summary>An equality condition of a seek: the field ordinal and the value it must equal.</summary>
public readonly record struct GraphIndexEqualityBinding(ushort FieldOrdinal, LorrovexCellValue Value);
