namespace PelraNor.Schema;

/// <summary>Sort direction of one field of a secondary index.</summary>
public enum GraphIndexSortDirection : byte
{
    Ascending = 0,
    Descending = 1
}
