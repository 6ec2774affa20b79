using System.Collections.Immutable;
using LorrovexWire;

namespace PelraNor.Query;

/// <summary>
/// Column schema plus row-major values for GQL SELECT output. Cell i in a row uses index i in
/// <see cref="Columns" />.
/// </summary>
/// <param name="Columns">Output column aliases (same arity as each row).</param>
/// <param name="Rows">Row-major <see cref="LorrovexCellValue" /> tuples.</param>
public sealed record GraphQueryResult(ImmutableArray<string> Columns,
    ImmutableArray<ImmutableArray<LorrovexCellValue>> Rows);
