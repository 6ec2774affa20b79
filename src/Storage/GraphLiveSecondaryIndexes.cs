/*
 * Keeps in-memory secondary indexes for each label that has a property schema. Each label maps
 * vertex ids to their decoded property cells, and each unique index keeps a map from key tuple to
 * owning vertex. Rebuild and TryHydrate both reset the label states from the schema first and then
 * add vertices. TryExport re-encodes the rows into region bytes. Forks made by DetachShellForCow
 * share label states until EnsureLabelExclusive gives the writing side its own copy. TrySeek uses
 * the first declared index whose leading fields fit the request, and otherwise scans every vertex
 * of the label.
 */
using System.Collections.Immutable;
using System.Text;
using PelraNor.Format;
using PelraNor.Model;
using PelraNor.Schema;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Storage;

/// <summary>
/// In-memory secondary indexes per declared <see cref="GraphLabelPropertySchema"/>: exact-prefix seek,
/// unique constraints, and vertex property snapshots for write-site materialization.
/// </summary>
internal sealed class GraphLiveSecondaryIndexes
{
	/// <summary>
	/// Keyed by label name with ordinal comparison. Entries are created only by ResetLabelStates or
	/// copied by the two clone methods, so there is one state for each label schema.
	/// </summary>
	private readonly Dictionary<string, LabelIndexState> _byLabel = new(StringComparer.Ordinal);

	/// <summary>
	/// Rebuilds all label indexes from committed live vertex property rows.
	/// </summary>
	internal void Rebuild(LiveGraphEngine engine, GraphSchemaRegistry schema)
	{
		// Recreating empty states from the schema drops postings for labels no longer declared and
		// gives declared labels an empty state even when no vertex carries them.
		ResetLabelStates(schema);
		// With no declared label schemas there is nothing to index, so the vertex walk is skipped.
		if (_byLabel.Count == 0)
		{
			return;
		}

		engine.ForEachVertex((vertexId, labelIds, propertyRow) =>
		{
			if (labelIds.Count == 0)
			{
				return;
			}

			// Only the first label id picks the index, so a vertex with several labels is indexed
			// under its first label alone.
			var labelName = engine.Labels[(int)labelIds[0]];
			if (!this._byLabel.TryGetValue(labelName, out var state) ||
			    propertyRow.Length == 0)
			{
				return;
			}

			var decoded = LorrovexSlabV2Codec.TryDecodeRowBody(state.Schema.PropertyType, propertyRow);
			// Rows that fail to decode are skipped without an error here, whereas TryHydrate fails
			// on the same condition.
			if (!decoded.IsSuccess(out var cells, out _))
			{
				return;
			}

			state.AddVertex(vertexId, cells);
		});
	}

	/// <summary>
	/// Clones secondary indexes into a new instance with structurally-shared immutable label states.
	/// </summary>
	internal GraphLiveSecondaryIndexes CloneInMemory()
	{
		// Each label gets a new state object that points at the same immutable vertex and unique
		// maps. Writes reassign fields rather than change those maps, so neither copy sees the
		// other's later writes.
		var clone = new GraphLiveSecondaryIndexes();
		foreach (var (label, state) in this._byLabel)
		{
			clone._byLabel[label] = state.CloneInMemory();
		}

		return clone;
	}

	/// <summary>
	/// Prepares an O(L) shell for copy-on-write forks without duplicating per-label immutable hash maps yet.
	/// </summary>
	internal GraphLiveSecondaryIndexes DetachShellForCow()
	{
		// Both instances hold the same state objects, and each state is marked shared. The first
		// write on either side must go through EnsureLabelExclusive, which replaces the shared
		// object. The cost grows only with the number of labels.
		var clone = new GraphLiveSecondaryIndexes();
		foreach (var (label, state) in this._byLabel)
		{
			state.MarkShared();
			clone._byLabel[label] = state;
		}

		return clone;
	}

	/// <summary>
	/// Exports all label postings into canonical v4 region bytes.
	/// </summary>
	internal Result<byte[]> TryExport(GraphSchemaRegistry schema)
	{
		ArgumentNullException.ThrowIfNull(schema);

		var labels = new List<GraphIndexPostingsRegionCodec.LabelPostings>();
		// Walking the schema rather than the dictionary puts labels in schema declaration order.
		// Labels with no vertices are left out of the region.
		foreach (var labelSchema in schema.LabelSchemas)
		{
			if (!this._byLabel.TryGetValue(labelSchema.LabelName, out var state))
			{
				continue;
			}

			var postingsResult = state.TryExportPostings();
			if (!postingsResult.IsSuccess(out var vertices, out var exportError))
			{
				// The first row that fails to encode aborts the whole export.
				return Result.Error<byte[]>(exportError);
			}

			if (vertices.Length == 0)
			{
				continue;
			}

			labels.Add(new GraphIndexPostingsRegionCodec.LabelPostings(labelSchema.LabelName, vertices));
		}

		return GraphIndexPostingsRegionCodec.TryEncode(labels);
	}

	/// <summary>
	/// Hydrates all label indexes from validated v4 index payload.
	/// </summary>
	internal Result TryHydrate(GraphSchemaRegistry schema, ReadOnlySpan<byte> region)
	{
		ArgumentNullException.ThrowIfNull(schema);
		// Decoding and schema validation run before ResetLabelStates, so a rejected region leaves
		// the current indexes as they were. A cell decode failure after the reset leaves them
		// partly filled.
		var decodedResult = GraphIndexPostingsRegionCodec.TryDecode(region);
		if (!decodedResult.IsSuccess(out var decoded, out var decodeError))
		{
			return Result.Error(decodeError);
		}

		var validated = GraphIndexPostingsRegionCodec.TryValidateAgainstSchema(decoded, schema);
		if (validated.IsError(out var validateError))
		{
			return Result.Error(validateError);
		}

		ResetLabelStates(schema);
		foreach (var labelPostings in decoded)
		{
			// Schema validation is expected to ensure every posting label was just recreated. This
			// reports a format error if one is still absent.
			if (!this._byLabel.TryGetValue(labelPostings.LabelName, out var state))
			{
				return Result.Error(GraphErrors.Format(
					$"Index postings label '{labelPostings.LabelName}' missing after schema reset."));
			}

			foreach (var vertex in labelPostings.Vertices)
			{
				// Unlike Rebuild, a row that will not decode fails the hydrate with a format error
				// carrying the codec's message.
				var decodedCells = LorrovexSlabV2Codec.TryDecodeRowBody(state.Schema.PropertyType, vertex.PropertyRowBody);
				if (!decodedCells.IsSuccess(out var cells, out var cellError))
				{
					return Result.Error(GraphErrors.Format(cellError.Message));
				}

				state.AddVertex(vertex.VertexId, cells);
			}
		}

		return Result.Success();
	}

	private void ResetLabelStates(GraphSchemaRegistry schema)
	{
		this._byLabel.Clear();
		foreach (var labelSchema in schema.LabelSchemas)
		{
			this._byLabel[labelSchema.LabelName] = new LabelIndexState(labelSchema);
		}
	}

	internal Result<GraphVertexSeekResult> TrySeek(string labelName, GraphIndexSeekSpec seek)
	{
		// IsDefaultOrEmpty rejects both default and empty arrays, so a seek with only a range and
		// no equality binding is refused.
		if (seek.EqualityPrefix.IsDefaultOrEmpty)
		{
			return Result.Error<GraphVertexSeekResult>(GraphErrors.Index(
				"Index seek requires a non-empty equality prefix."));
		}

		// An unknown label is an error. A known label with no fitting index still falls back to a
		// full scan in LabelIndexState.TrySeek.
		if (!this._byLabel.TryGetValue(labelName, out var state))
		{
			return Result.Error<GraphVertexSeekResult>(GraphErrors.Index(
				$"No property schema for label '{labelName}'."));
		}

		return state.TrySeek(seek);
	}

	/// <summary>
	/// Validates unique constraints across all label indexes.
	/// </summary>
	internal Result TryValidateUniqueConstraints()
	{
		// Stops at the first label with a violation.
		foreach (var state in this._byLabel.Values)
		{
			var validation = state.ValidateUnique();
			if (validation.IsError(out var error))
			{
				return Result.Error(error);
			}
		}

		return Result.Success();
	}

	internal void RemoveVertex(ulong vertexId)
	{
		// Matching labels are collected first because EnsureLabelExclusive may replace dictionary
		// entries, and the dictionary is not changed while it is being enumerated. The list is
		// only allocated when some label holds the vertex. Removal covers every label holding the
		// vertex, not just its first label.
		List<string>? labelsContaining = null;
		foreach (var (label, state) in this._byLabel)
		{
			if (state.ContainsVertex(vertexId))
			{
				labelsContaining ??= [];
				labelsContaining.Add(label);
			}
		}

		if (labelsContaining is null)
		{
			return;
		}

		foreach (var label in labelsContaining)
		{
			EnsureLabelExclusive(label).RemoveVertex(vertexId);
		}
	}

	internal Result TryAddVertex(string labelName, ulong vertexId, ImmutableArray<LorrovexCellValue> cells)
	{
		// A label without a schema is not indexed and still counts as success. The method never
		// returns an error.
		if (!this._byLabel.TryGetValue(labelName, out _))
		{
			return Result.Success();
		}

		EnsureLabelExclusive(labelName).AddVertex(vertexId, cells);
		return Result.Success();
	}

	private LabelIndexState EnsureLabelExclusive(string labelName)
	{
		// The indexer throws if the label is absent, so callers check for it first.
		var state = this._byLabel[labelName];
		if (!state.IsShared)
		{
			return state;
		}

		// Only this instance gets the private copy. The other instance keeps the original, which
		// stays marked shared and forks on its own first write. A shared state is therefore never
		// changed after DetachShellForCow.
		var detached = state.ForkExclusive();
		this._byLabel[labelName] = detached;
		return detached;
	}

	/// <summary>
	/// Finds existing unique owner for a composite key tuple (CREATE preflight).
	/// </summary>
	internal bool TryFindUniqueOwner(
		string labelName,
		GraphIndexDescriptor index,
		ImmutableArray<LorrovexCellValue> key,
		out ulong vertexId)
	{
		// The out value is 0 whenever the index is not unique, the label is unknown or no owner
		// exists.
		vertexId = 0;
		if (!index.IsUnique || !this._byLabel.TryGetValue(labelName, out var state))
		{
			return false;
		}

		return state.TryFindUniqueOwner(index, key, out vertexId);
	}

	/// <summary>
	/// Two keys are equal only when both have exactly the index's field count and all cells are
	/// equal in order. ExtractKey always builds keys of that length. The hash combines the cells in
	/// order.
	/// </summary>
	private sealed class IndexKeyComparer(GraphIndexDescriptor index) : IEqualityComparer<ImmutableArray<LorrovexCellValue>>
	{
		public bool Equals(ImmutableArray<LorrovexCellValue> x, ImmutableArray<LorrovexCellValue> y)
		{
			if (x.Length != y.Length || x.Length != index.Fields.Length)
			{
				return false;
			}

			for (var i = 0; i < x.Length; i++)
			{
				if (!x[i].Equals(y[i]))
				{
					return false;
				}
			}

			return true;
		}

		public int GetHashCode(ImmutableArray<LorrovexCellValue> obj)
		{
			var hash = new HashCode();
			foreach (var cell in obj)
			{
				hash.Add(cell);
			}

			return hash.ToHashCode();
		}
	}

	private sealed class LabelIndexState
	{
		/// <summary>
		/// Normalized in the constructor, so it is never a default array.
		/// </summary>
		private readonly ImmutableArray<GraphIndexDescriptor> _indexes;
		/// <summary>
		/// Maps each vertex id to its decoded cells. Field ordinals index into the cell array.
		/// </summary>
		private ImmutableDictionary<ulong, ImmutableArray<LorrovexCellValue>> _vertices =
			ImmutableDictionary<ulong, ImmutableArray<LorrovexCellValue>>.Empty;

		/// <summary>
		/// Holds one map for each unique index, using IndexKeyComparer, from the extracted key
		/// tuple to the vertex id that owns it. This dictionary is rebuilt for every clone, but the
		/// immutable maps inside it are shared.
		/// </summary>
		private readonly Dictionary<GraphIndexDescriptor, ImmutableDictionary<ImmutableArray<LorrovexCellValue>, ulong>> _uniqueMaps = new();
		/// <summary>
		/// Once set, this flag is never cleared. A fork starts out unshared.
		/// </summary>
		private bool _shared;

		internal LabelIndexState(GraphLabelPropertySchema schema)
		{
			this.Schema = schema;
			// A default schema array would throw on enumeration, so it is replaced with an empty
			// one.
			this._indexes = schema.Indexes.IsDefaultOrEmpty
				? ImmutableArray<GraphIndexDescriptor>.Empty
				: schema.Indexes;

			foreach (var index in this._indexes)
			{
				if (index.IsUnique)
				{
					this._uniqueMaps[index] = ImmutableDictionary.Create<ImmutableArray<LorrovexCellValue>, ulong>(
						new IndexKeyComparer(index));
				}
			}
		}

		internal GraphLabelPropertySchema Schema { get; }

		internal bool IsShared => this._shared;

		internal void MarkShared() => this._shared = true;

		internal bool ContainsVertex(ulong vertexId) => this._vertices.ContainsKey(vertexId);

		internal LabelIndexState CloneInMemory()
		{
			// The constructor creates empty unique maps with fresh comparers. The loop below then
			// swaps in the source's maps, so lookups in the clone see the same keys.
			var clone = new LabelIndexState(this.Schema)
			{
				_vertices = this._vertices,
			};

			foreach (var index in clone._indexes)
			{
				// This holds exactly for the unique indexes, since the constructor creates maps
				// only for those.
				if (clone._uniqueMaps.ContainsKey(index))
				{
					clone._uniqueMaps[index] = this._uniqueMaps[index];
				}
			}

			return clone;
		}

		internal LabelIndexState ForkExclusive() => CloneInMemory();

		internal void AddVertex(ulong vertexId, ImmutableArray<LorrovexCellValue> cells)
		{
			// When a vertex is added again, its old unique keys are withdrawn first so stale
			// tuples do not keep pointing at it.
			if (this._vertices.TryGetValue(vertexId, out var previous))
			{
				RemoveUniqueKeys(vertexId, previous);
			}

			this._vertices = this._vertices.SetItem(vertexId, cells);
			// SetItem overwrites, so ownership of an existing key moves to this vertex without an
			// error. For example, A with key (1) followed by B with key (1) leaves (1)→B and both
			// rows present. Only ValidateUnique, which rescans the rows, reports the clash.
			AddUniqueKeys(vertexId, cells);
		}

		internal void RemoveVertex(ulong vertexId)
		{
			if (!this._vertices.TryGetValue(vertexId, out var previous))
			{
				return;
			}

			this._vertices = this._vertices.Remove(vertexId);
			RemoveUniqueKeys(vertexId, previous);
		}

		internal bool TryFindUniqueOwner(GraphIndexDescriptor index, ImmutableArray<LorrovexCellValue> key, out ulong vertexId)
		{
			if (this._uniqueMaps.TryGetValue(index, out var map) && map.TryGetValue(key, out vertexId))
			{
				return true;
			}

			vertexId = 0;
			return false;
		}

		private void AddUniqueKeys(ulong vertexId, ImmutableArray<LorrovexCellValue> cells)
		{
			foreach (var index in this._indexes)
			{
				if (!this._uniqueMaps.TryGetValue(index, out var map))
				{
					continue;
				}

				var key = ExtractKey(index, cells);
				this._uniqueMaps[index] = map.SetItem(key, vertexId);
			}
		}

		private void RemoveUniqueKeys(ulong vertexId, ImmutableArray<LorrovexCellValue> cells)
		{
			foreach (var index in this._indexes)
			{
				if (!this._uniqueMaps.TryGetValue(index, out var map))
				{
					continue;
				}

				var key = ExtractKey(index, cells);
				// The owner check matters with duplicates. Continuing the example, removing A
				// finds (1) owned by B and leaves that entry in place.
				if (map.TryGetValue(key, out var owner) && owner == vertexId)
				{
					this._uniqueMaps[index] = map.Remove(key);
				}
			}
		}

		/// <summary>
		/// Exports this label's vertex postings to immutable snapshot entries.
		/// </summary>
		internal Result<ImmutableArray<GraphIndexPostingsRegionCodec.VertexPosting>> TryExportPostings()
		{
			// Postings follow the immutable dictionary's enumeration order.
			var builder = ImmutableArray.CreateBuilder<GraphIndexPostingsRegionCodec.VertexPosting>(
				this._vertices.Count);
			foreach (var (vertexId, cells) in this._vertices)
			{
				var bodyResult = LorrovexSlabV2Codec.TryEncodeRowBody(this.Schema.PropertyType, cells);
				if (!bodyResult.IsSuccess(out var body, out var encodeError))
				{
					return Result.Error<ImmutableArray<GraphIndexPostingsRegionCodec.VertexPosting>>(
						GraphErrors.Format(encodeError.Message));
				}

				builder.Add(new GraphIndexPostingsRegionCodec.VertexPosting(vertexId, body));
			}

			return Result.Success(builder.ToImmutable());
		}

		internal Result<GraphVertexSeekResult> TrySeek(GraphIndexSeekSpec seek)
		{
			// The first declared index that fits wins, and its signature is reported with the
			// rows.
			foreach (var index in this._indexes)
			{
				if (!MatchesLeadingPrefix(index, seek.EqualityPrefix, seek.TrailingRange))
				{
					continue;
				}

				var filtered = FilterByIndexPrefix(index, seek);
				if (!filtered.IsSuccess(out var rows, out var seekError))
				{
					return Result.Error<GraphVertexSeekResult>(seekError);
				}

				return Result.Success(new GraphVertexSeekResult(
					rows,
					GraphAccessPathKind.SecondaryIndex,
					BuildSignature(index)));
			}

			// A range needs a fitting index. Equality-only seeks fall back to checking each
			// binding by its own ordinal.
			if (seek.TrailingRange is not null)
			{
				return Result.Error<GraphVertexSeekResult>(GraphErrors.Index(
					"Trailing range requires a matching declared index prefix."));
			}

			return Result.Success(new GraphVertexSeekResult(
				FilterByBindings(seek),
				GraphAccessPathKind.FullScanFilter,
				null));
		}

		internal Result ValidateUnique()
		{
			foreach (var index in this._indexes)
			{
				if (!index.IsUnique)
				{
					continue;
				}

				// A fresh set for each unique index checks every stored row independently of the
				// unique maps, so clashes hidden by SetItem overwrites are caught here.
				var keys = new HashSet<ImmutableArray<LorrovexCellValue>>(new IndexKeyComparer(index));
				foreach (var cells in this._vertices.Values)
				{
					var key = ExtractKey(index, cells);
					if (!keys.Add(key))
					{
						return Result.Error(GraphErrors.Unique(
							$"Unique index violation on label '{this.Schema.LabelName}' ({BuildSignature(index)})."));
					}
				}
			}

			return Result.Success();
		}

		private Result<ImmutableArray<GraphVertexId>> FilterByIndexPrefix(
			GraphIndexDescriptor index,
			GraphIndexSeekSpec seek)
		{
			// The index path still scans all rows linearly and returns them in dictionary order,
			// not index sort order.
			var matches = ImmutableArray.CreateBuilder<GraphVertexId>();
			foreach (var (vertexId, cells) in this._vertices)
			{
				if (!IndexPrefixEquals(index, cells, seek.EqualityPrefix))
				{
					continue;
				}

				if (seek.TrailingRange is { } range)
				{
					var compareResult = TryMatchesTrailingRange(index, cells, range, seek.EqualityPrefix.Length);
					if (!compareResult.IsSuccess(out var inRange, out var trailingError))
					{
						return Result.Error<ImmutableArray<GraphVertexId>>(trailingError);
					}

					if (!inRange)
					{
						continue;
					}
				}

				matches.Add(new GraphVertexId(vertexId));
				// The cap is checked after adding a match, so a cap of 0 still yields one row.
				if (seek.MaxRows is { } cap && matches.Count >= cap)
				{
					break;
				}
			}

			return Result.Success(matches.ToImmutable());
		}

		private ImmutableArray<GraphVertexId> FilterByBindings(GraphIndexSeekSpec seek)
		{
			var matches = ImmutableArray.CreateBuilder<GraphVertexId>();
			foreach (var (vertexId, cells) in this._vertices)
			{
				if (!BindingsMatch(cells, seek.EqualityPrefix))
				{
					continue;
				}

				matches.Add(new GraphVertexId(vertexId));
				if (seek.MaxRows is { } cap && matches.Count >= cap)
				{
					break;
				}
			}

			return matches.ToImmutable();
		}

		private static bool MatchesLeadingPrefix(
			GraphIndexDescriptor index,
			ImmutableArray<GraphIndexEqualityBinding> prefix,
			GraphIndexRangeBound? trailingRange)
		{
			// Bindings must follow the index's fields in order. For index ordinals (2,5,1), prefix
			// (2,5) fits but prefix (5) does not.
			if (prefix.Length == 0 || prefix.Length > index.Fields.Length)
			{
				return false;
			}

			for (var i = 0; i < prefix.Length; i++)
			{
				if (prefix[i].FieldOrdinal != index.Fields[i].FieldOrdinal)
				{
					return false;
				}
			}

			// A range must target the field right after the prefix. For the same index, prefix
			// (2,5) with a range on 1 fits, while prefix (2,5,1) leaves no field for a range.
			if (trailingRange is { } range)
			{
				if (prefix.Length >= index.Fields.Length)
				{
					return false;
				}

				if (index.Fields[prefix.Length].FieldOrdinal != range.FieldOrdinal)
				{
					return false;
				}
			}

			return true;
		}

		private static Result<bool> TryMatchesTrailingRange(
			GraphIndexDescriptor index,
			ImmutableArray<LorrovexCellValue> cells,
			GraphIndexRangeBound range,
			int prefixLength)
		{
			var trailingField = index.Fields[prefixLength];
			var ordinal = trailingField.FieldOrdinal;
			// A row too short for the range field produces an error instead of being skipped.
			if (ordinal >= cells.Length)
			{
				return Result.Error<bool>(GraphErrors.Index("Trailing range ordinal out of row."));
			}

			var cell = cells[ordinal];
			// Comparison uses the stored cell's wire type over the interval from min inclusive to
			// max exclusive, and either bound may be absent. With min 10 and max 20, 10 matches
			// and 20 does not.
			var wireType = cell.WireType;

			if (range.MinInclusive is { } min)
			{
				var minCmp = LorrovexCellSort.TryCompareNonNullKey(wireType, cell, min);
				if (!minCmp.IsSuccess(out var minCompare, out var minError))
				{
					return Result.Error<bool>(minError);
				}

				if (minCompare < 0)
				{
					return Result.Success(false);
				}
			}

			if (range.MaxExclusive is { } max)
			{
				var maxCmp = LorrovexCellSort.TryCompareNonNullKey(wireType, cell, max);
				if (!maxCmp.IsSuccess(out var maxCompare, out var maxError))
				{
					return Result.Error<bool>(maxError);
				}

				if (maxCompare >= 0)
				{
					return Result.Success(false);
				}
			}

			return Result.Success(true);
		}

		private static ImmutableArray<LorrovexCellValue> ExtractKey(
			GraphIndexDescriptor index,
			ImmutableArray<LorrovexCellValue> cells)
		{
			var key = ImmutableArray.CreateBuilder<LorrovexCellValue>(index.Fields.Length);
			foreach (var field in index.Fields)
			{
				// Missing ordinals yield a default cell, so the key length always equals the index
				// field count that IndexKeyComparer requires.
				key.Add(field.FieldOrdinal < cells.Length
					? cells[field.FieldOrdinal]
					: default);
			}

			return key.ToImmutable();
		}

		private static bool IndexPrefixEquals(
			GraphIndexDescriptor index,
			ImmutableArray<LorrovexCellValue> cells,
			ImmutableArray<GraphIndexEqualityBinding> prefix)
		{
			for (var i = 0; i < prefix.Length; i++)
			{
				// The prefix is compared by position against the index fields.
				// MatchesLeadingPrefix has already checked that the ordinals line up.
				var ordinal = index.Fields[i].FieldOrdinal;
				if (ordinal >= cells.Length || !cells[ordinal].Equals(prefix[i].Value))
				{
					return false;
				}
			}

			return true;
		}

		private static bool BindingsMatch(
			ImmutableArray<LorrovexCellValue> cells,
			ImmutableArray<GraphIndexEqualityBinding> bindings)
		{
			// On the full-scan path each binding uses its own ordinal, in any order. An ordinal
			// past the row fails the match.
			foreach (var binding in bindings)
			{
				if (binding.FieldOrdinal >= cells.Length || !cells[binding.FieldOrdinal].Equals(binding.Value))
				{
					return false;
				}
			}

			return true;
		}

		private static string BuildSignature(GraphIndexDescriptor index)
		{
			var builder = new StringBuilder();
			// For a unique index on ordinal 3 ascending and ordinal 0 descending, this builds
			// "unique(3:asc,0:desc)". Any direction other than Descending prints as asc.
			builder.Append(index.IsUnique ? "unique(" : "index(");
			for (var i = 0; i < index.Fields.Length; i++)
			{
				if (i > 0)
				{
					builder.Append(',');
				}

				var field = index.Fields[i];
				builder.Append(field.FieldOrdinal);
				builder.Append(field.Direction == GraphIndexSortDirection.Descending ? ":desc" : ":asc");
			}

			builder.Append(')');
			return builder.ToString();
		}
	}
}
