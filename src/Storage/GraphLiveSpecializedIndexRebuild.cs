/*
 * Walks the live engine's vertices and feeds one property cell per vertex into label-property
 * indexes of any kind, supplied as state objects plus callbacks. RebuildMatchingVertices clears
 * every state and then scans all vertices. MaintainMatchingVertices visits only the given vertex
 * ids, first removing each id from every state and then reindexing it if it is still alive. Both
 * match a state to a vertex by comparing names ordinally with the vertex's first label, and decode
 * the row with that state's schema type. A state is skipped when decoding fails, the ordinal lies
 * past the cells or the cell is null.
 */
using System.Collections.Immutable;
using PelraNor.Model;
using PelraNor.Schema;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Storage;

internal static class GraphLiveSpecializedIndexRebuild
{
    /// <summary>
    /// Exposes what the shared scans need to match and decode: the label to compare against, the
    /// schema whose property type decodes rows, and the ordinal of the indexed cell.
    /// </summary>
    internal interface ILabelPropertyIndexState
    {
        string LabelName { get; }
        GraphLabelPropertySchema LabelSchema { get; }
        ushort FieldOrdinal { get; }
    }

    internal static void RebuildMatchingVertices<TState>(
        LiveGraphEngine engine,
        IEnumerable<TState> states,
        Action<TState> clearState,
        Action<TState, ulong, LorrovexCellValue> tryIndexCell)
        where TState : ILabelPropertyIndexState
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(states);
        ArgumentNullException.ThrowIfNull(clearState);
        ArgumentNullException.ThrowIfNull(tryIndexCell);

        // A List is used as given and any other sequence is materialized once, because the states
        // are iterated again for every vertex.
        var stateList = states as List<TState> ?? states.ToList();
        // With no states there is nothing to clear or fill, so the whole vertex scan is skipped.
        if (stateList.Count == 0)
        {
            return;
        }

        foreach (var state in stateList)
        {
            // Every state is emptied before the scan, so only entries found in this pass remain
            // afterwards.
            clearState(state);
        }

        engine.ForEachVertex((vertexId, labelIds, propertyRow) =>
        {
            // A vertex with no labels or an empty property row cannot match any state.
            if (labelIds.Count == 0 || propertyRow.Length == 0)
            {
                return;
            }

            // Only the first label counts. A vertex labelled A then B is indexed by states for A
            // and never by states for B.
            var labelName = engine.Labels[(int)labelIds[0]]!;
            foreach (var state in stateList)
            {
                if (!string.Equals(state.LabelName, labelName, StringComparison.Ordinal))
                {
                    continue;
                }

                // Each matching state decodes the row with its own property type, so two states on
                // the same label decode the same row separately.
                var cellsResult = LorrovexSlabV2Codec.TryDecodeRowBody(state.LabelSchema.PropertyType, propertyRow);
                if (!cellsResult.IsSuccess(out var cells, out _))
                {
                    continue;
                }

                // An ordinal at or beyond the cell count is skipped, e.g. ordinal 3 on a row that
                // decodes to 3 cells.
                if (state.FieldOrdinal >= cells.Length)
                {
                    continue;
                }

                var cell = cells[state.FieldOrdinal];
                if (cell.IsNull)
                {
                    continue;
                }

                tryIndexCell(state, vertexId, cell);
            }
        });
    }

    internal static void MaintainMatchingVertices<TState>(
        LiveGraphEngine engine,
        IEnumerable<TState> states,
        IReadOnlyCollection<ulong> vertexIds,
        Action<TState, ulong> removeVertex,
        Action<TState, ulong, LorrovexCellValue> tryIndexCell)
        where TState : ILabelPropertyIndexState
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(states);
        ArgumentNullException.ThrowIfNull(vertexIds);
        ArgumentNullException.ThrowIfNull(removeVertex);
        ArgumentNullException.ThrowIfNull(tryIndexCell);

        var stateList = states as List<TState> ?? states.ToList();
        // Either collection being empty means no index can change, so nothing is touched.
        if (stateList.Count == 0 || vertexIds.Count == 0)
        {
            return;
        }

        foreach (var vertexId in vertexIds)
        {
            foreach (var state in stateList)
            {
                // Removal comes first for every state, so a vertex that is gone, unlabelled or no
                // longer matching ends up with no entry even when nothing is reindexed below.
                removeVertex(state, vertexId);
            }

            // Vertices that are not alive stop here, after their old entries were already removed.
            if (!engine.TryGetAliveVertex(vertexId, out var labelIds, out var propertyRow) ||
                labelIds.Count == 0 ||
                propertyRow.Length == 0)
            {
                continue;
            }

            var labelName = engine.Labels[(int)labelIds[0]]!;
            foreach (var state in stateList)
            {
                if (!string.Equals(state.LabelName, labelName, StringComparison.Ordinal))
                {
                    continue;
                }

                var cellsResult = LorrovexSlabV2Codec.TryDecodeRowBody(state.LabelSchema.PropertyType, propertyRow);
                if (!cellsResult.IsSuccess(out var cells, out _))
                {
                    continue;
                }

                if (state.FieldOrdinal >= cells.Length)
                {
                    continue;
                }

                var cell = cells[state.FieldOrdinal];
                if (cell.IsNull)
                {
                    continue;
                }

                tryIndexCell(state, vertexId, cell);
            }
        }
    }
}
