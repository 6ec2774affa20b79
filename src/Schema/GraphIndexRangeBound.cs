using LorrovexWire;

namespace PelraNor.Schema;

/// <summary>A range condition on the field after the equality prefix; a null bound is open.</summary>
public sealed record GraphIndexRangeBound(ushort FieldOrdinal, LorrovexCellValue? MinInclusive = null, LorrovexCellValue? MaxExclusive = null);
