namespace PelraNor.Schema;

/// <summary>One field of a secondary index: the property field ordinal and its direction.</summary>
public readonly record struct GraphIndexField(ushort FieldOrdinal, GraphIndexSortDirection Direction = GraphIndexSortDirection.Ascending);
