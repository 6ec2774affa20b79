/*
 * Holds a whole graph in memory as parallel per-vertex slots (label ids, property row bytes,
 * outgoing and incoming adjacency) plus a map of edge property bytes keyed by (source, target,
 * edge type), with names for labels and edge types kept as id-indexed lists. Mutations go through
 * MutationOps, which replaces immutable-collection references on each write, so
 * CloneCommittedState can hand out a copy that shares storage until either side writes. LoadOps
 * rebuilds an engine from a primary byte image by decoding the catalog, replaying vertices in id
 * order and then replaying every edge through the same upsert paths. TryMaterializePrimary goes
 * the other way, passing every slot, tombstones included, to GraphStoreBuilder so that vertex ids
 * keep their positions. EdgePropertyOps validates, snapshots, encodes and decodes the edge
 * property bags against a schema registry.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using PelraNor.Format;
using PelraNor.Model;
using PelraNor.Rdf;
using PelraNor.Schema;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Storage;

/// <summary>
/// In-memory transactional kernel — owns vertex/edge topology and exposes low-level mutation primitives.
/// </summary>
internal sealed class LiveGraphEngine
{
    /// <summary>
    /// Label names indexed by label id. A label's id is its position, so entries are only ever
    /// appended and never reordered.
    /// </summary>
    private readonly List<string> _labels;
    /// <summary>
    /// Edge type names indexed by edge type id, appended only, like the label list.
    /// </summary>
    private readonly List<string> _edgeTypes;
    /// <summary>
    /// Number of slots whose label list is non-empty. It changes only when a slot moves between
    /// tombstone and live.
    /// </summary>
    private int _aliveVertexCount;
    /// <summary>
    /// Number of distinct (source, target, type) adjacency entries. UpsertEdge increments it once
    /// per new entry, and each removal path decrements it once per entry actually removed.
    /// </summary>
    private long _aliveEdgeCount;
    /// <summary>
    /// One label list per vertex id. An empty list marks a tombstone, which is what IsVertexAlive
    /// and IsTombstone test, so a live vertex must carry at least one label.
    /// </summary>
    private ImmutableList<List<uint>> _vertexLabelIds = ImmutableList<List<uint>>.Empty;
    /// <summary>
    /// Property row bytes aligned by index with the label lists. Tombstones and vertices without
    /// properties hold an empty array.
    /// </summary>
    private ImmutableList<byte[]> _propertyRows = ImmutableList<byte[]>.Empty;
    /// <summary>
    /// Outgoing (target, type) pairs per source. Each entry is mirrored by a (source, type) entry
    /// in the target's inbound list.
    /// </summary>
    private ImmutableList<List<(ulong Target, uint EdgeTypeId)>> _outEdges = ImmutableList<List<(ulong, uint)>>.Empty;
    private ImmutableList<List<(ulong Source, uint EdgeTypeId)>> _inEdges = ImmutableList<List<(ulong, uint)>>.Empty;
    /// <summary>
    /// Edge property bodies keyed by the full edge triple. DeleteEdge and vertex deletion drop a
    /// bag together with its edge.
    /// </summary>
    private ImmutableDictionary<(ulong Source, ulong Target, uint EdgeTypeId), byte[]> _edgeProperties = ImmutableDictionary<(ulong, ulong, uint), byte[]>.Empty;

    internal LiveGraphEngine(IReadOnlyList<string> labels, IReadOnlyList<string> edgeTypes)
    {
        // Copies the incoming names so that later appends do not touch the caller's lists.
        _labels = [.. labels];
        _edgeTypes = [.. edgeTypes];
    }

    internal IReadOnlyList<string> Labels => _labels;
    internal IReadOnlyList<string> EdgeTypes => _edgeTypes;
    /// <summary>
    /// Counts slots, tombstones included, so it is also the next id an append would take.
    /// </summary>
    internal int VertexCount => _vertexLabelIds.Count;
    internal int AliveVertexCount => _aliveVertexCount;
    internal long AliveEdgeCount => _aliveEdgeCount;
    /// <summary>
    /// Returns the same counter as AliveEdgeCount.
    /// </summary>
    internal long EdgeCount => _aliveEdgeCount;

    /// <summary>
    /// Copies both name lists, so the catalog does not change when labels or edge types are
    /// appended later.
    /// </summary>
    internal GraphCatalog ToCatalog() => new([.. _labels], [.. _edgeTypes]);

    /// <summary>
    /// Stores the trimmed name and compares ordinally, so " Person " is stored as "Person" and then
    /// collides with an existing "Person". With labels ["A"], appending "B" gives "B" the id 1.
    /// </summary>
    internal Result TryAppendLabel(string labelName)
    {
        if (string.IsNullOrWhiteSpace(labelName))
        {
            return Result.Error(GraphErrors.Schema("Label name is required."));
        }

        var trimmed = labelName.Trim();
        if (_labels.Any(existing => existing.Equals(trimmed, StringComparison.Ordinal)))
        {
            return Result.Error(GraphErrors.Schema($"Label '{trimmed}' already exists."));
        }

        _labels.Add(trimmed);
        return Result.Success();
    }

    /// <summary>
    /// Same rules as TryAppendLabel, applied to edge type names.
    /// </summary>
    internal Result TryAppendEdgeType(string edgeTypeName)
    {
        if (string.IsNullOrWhiteSpace(edgeTypeName))
        {
            return Result.Error(GraphErrors.Schema("Edge type name is required."));
        }

        var trimmed = edgeTypeName.Trim();
        if (_edgeTypes.Any(existing => existing.Equals(trimmed, StringComparison.Ordinal)))
        {
            return Result.Error(GraphErrors.Schema($"Edge type '{trimmed}' already exists."));
        }

        _edgeTypes.Add(trimmed);
        return Result.Success();
    }

    /// <summary>
    /// Copies the name lists and shares every immutable collection by reference. Each MutationOps
    /// path builds a fresh inner list and assigns a new collection instead of editing a shared one,
    /// so the first write on either engine leaves the other unchanged.
    /// </summary>
    internal LiveGraphEngine CloneCommittedState()
    {
        return new LiveGraphEngine(_labels, _edgeTypes)
        {
            _vertexLabelIds = _vertexLabelIds,
            _propertyRows = _propertyRows,
            _outEdges = _outEdges,
            _inEdges = _inEdges,
            _edgeProperties = _edgeProperties,
            _aliveVertexCount = _aliveVertexCount,
            _aliveEdgeCount = _aliveEdgeCount
        };
    }

    /// <summary>
    /// Visits live vertices in ascending id and skips tombstones. The visitor receives the stored
    /// label list and row array themselves, not copies.
    /// </summary>
    internal void ForEachVertex(Action<ulong, IReadOnlyList<uint>, byte[]> visitor)
    {
        ArgumentNullException.ThrowIfNull(visitor);
        for (var vertex = 0; vertex < _vertexLabelIds.Count; vertex++)
        {
            if (_vertexLabelIds[vertex].Count == 0)
            {
                continue;
            }

            visitor((ulong)vertex, _vertexLabelIds[vertex], _propertyRows[vertex]);
        }
    }

    /// <summary>
    /// On a miss both outputs are set to empty arrays and never left null, so callers may read them
    /// without checking the return value first.
    /// </summary>
    internal bool TryGetAliveVertex(ulong vertexId, out IReadOnlyList<uint> labelIds, out byte[] propertyRow)
    {
        if (!IsVertexAlive(vertexId))
        {
            labelIds = Array.Empty<uint>();
            propertyRow = Array.Empty<byte>();
            return false;
        }

        labelIds = _vertexLabelIds[(int)vertexId];
        propertyRow = _propertyRows[(int)vertexId];
        return true;
    }

    /// <summary>
    /// The bounds check runs first so that the indexer is never reached for an id past the last
    /// slot. Tombstones and out-of-range ids both read as not alive.
    /// </summary>
    internal bool IsVertexAlive(ulong vertexId) =>
        vertexId < (ulong)_vertexLabelIds.Count && _vertexLabelIds[(int)vertexId].Count > 0;

    /// <summary>
    /// Returns the stored list as a read-only view, or an empty array for dead or unknown ids.
    /// Entries may point at targets that have since become tombstones only if those targets'
    /// deletion did not remove them.
    /// </summary>
    internal IReadOnlyList<(ulong Target, uint EdgeTypeId)> GetOutEdgesView(ulong vertexId) =>
        !IsVertexAlive(vertexId) ? Array.Empty<(ulong, uint)>() : _outEdges[(int)vertexId];

    internal IReadOnlyList<(ulong Source, uint EdgeTypeId)> GetInEdgesView(ulong vertexId) =>
        !IsVertexAlive(vertexId) ? Array.Empty<(ulong, uint)>() : _inEdges[(int)vertexId];

    /// <summary>
    /// Slots minus live vertices. Math.Max clamps the result at zero.
    /// </summary>
    internal int TombstoneVertexCount => Math.Max(0, _vertexLabelIds.Count - _aliveVertexCount);

    internal bool VertexHasLabel(ulong vertexId, uint labelId) =>
        IsVertexAlive(vertexId) && _vertexLabelIds[(int)vertexId].Contains(labelId);

    /// <summary>
    /// Fails for dead or unknown ids. An empty row decodes to an empty array without calling the
    /// codec, and any other row is decoded against the caller's descriptor.
    /// </summary>
    internal Result<ImmutableArray<LorrovexCellValue>> TryDecodeVertexProperties(ulong vertexId, LorrovexTypeDescriptor propertyType)
    {
        if (!IsVertexAlive(vertexId))
        {
            return Result.Error<ImmutableArray<LorrovexCellValue>>(GraphErrors.Query($"Unknown vertex id {vertexId}."));
        }

        var row = _propertyRows[(int)vertexId];
        if (row.Length == 0)
        {
            return Result.Success(ImmutableArray<LorrovexCellValue>.Empty);
        }

        return LorrovexSlabV2Codec.TryDecodeRowBody(propertyType, row);
    }

    /// <summary>
    /// Pads the vertex slots with tombstones up to exclusiveEnd; see
    /// MutationOps.EnsureDenseCapacity.
    /// </summary>
    internal void EnsureDenseCapacity(ulong exclusiveEnd) =>
        MutationOps.EnsureDenseCapacity(this, exclusiveEnd);

    /// <summary>
    /// Id rules: equal to VertexCount appends, below it replaces, above it fails as a gap.
    /// </summary>
    internal Result UpsertVertex(ulong vertexId, ReadOnlySpan<uint> labelIds, ReadOnlySpan<byte> propertyRowBody) =>
        MutationOps.UpsertVertex(this, vertexId, labelIds, propertyRowBody);

    internal Result UpsertEdge(ulong source, ulong target, uint edgeTypeId) =>
        MutationOps.UpsertEdge(this, source, target, edgeTypeId);

    internal Result DeleteVertex(ulong vertexId) =>
        MutationOps.DeleteVertex(this, vertexId);

    internal Result DeleteEdge(ulong source, ulong target, uint edgeTypeId) =>
        MutationOps.DeleteEdge(this, source, target, edgeTypeId);

    internal Result UpsertEdgeCells(ulong source, ulong target, uint edgeTypeId, ReadOnlySpan<byte> cellBody) =>
        MutationOps.UpsertEdgeCells(this, source, target, edgeTypeId, cellBody);

    /// <summary>
    /// A missing key returns false, and the null-forgiving operator only silences the out-parameter
    /// nullability warning.
    /// </summary>
    internal bool TryGetEdgePropertyBag(ulong source, ulong target, uint edgeTypeId, out byte[] body) =>
        _edgeProperties.TryGetValue((source, target, edgeTypeId), out body!);

    internal int EdgePropertyBagCount => _edgeProperties.Count;

    internal bool HasOutEdge(ulong source, ulong target, uint edgeTypeId) =>
        EdgePropertyOps.HasOutEdge(this, source, target, edgeTypeId);

    /// <summary>
    /// True only if the vertex is live, has the same labels in the same order and has
    /// byte-identical property rows. [1,2] against [2,1] compares unequal.
    /// </summary>
    internal bool SameVertex(ulong vertexId, ReadOnlySpan<uint> labelIds, ReadOnlySpan<byte> propertyRowBody)
    {
        if (!IsVertexAlive(vertexId))
        {
            return false;
        }

        var existing = _vertexLabelIds[(int)vertexId];
        if (existing.Count != labelIds.Length)
        {
            return false;
        }

        for (var i = 0; i < labelIds.Length; i++)
        {
            if (existing[i] != labelIds[i])
            {
                return false;
            }
        }

        return propertyRowBody.SequenceEqual(_propertyRows[(int)vertexId]);
    }

    /// <summary>
    /// True only for an in-range slot with no labels. Ids past the end are neither tombstones nor
    /// alive.
    /// </summary>
    internal bool IsTombstone(ulong vertexId) =>
        vertexId < (ulong)_vertexLabelIds.Count && _vertexLabelIds[(int)vertexId].Count == 0;

    /// <summary>
    /// False for an out-of-range source. A tombstoned source in range counts as having the edge
    /// absent, because HasOutEdge rejects dead sources.
    /// </summary>
    internal bool EdgeAlreadyAbsent(ulong source, ulong target, uint edgeTypeId) =>
        source < (ulong)_vertexLabelIds.Count && !HasOutEdge(source, target, edgeTypeId);

    internal Result LoadEdgePropertyBags(
        IReadOnlyList<GraphEdgePropertyRegionCodec.EdgePropertyRow> rows,
        GraphSchemaRegistry schema) =>
        EdgePropertyOps.Load(this, rows, schema);

    internal IReadOnlyList<GraphEdgePropertyRegionCodec.EdgePropertyRow> SnapshotEdgePropertyRows() =>
        EdgePropertyOps.Snapshot(this);

    internal Result<GraphEdgeView> TryGetEdgeView(ulong source, ulong target, uint edgeTypeId, GraphSchemaRegistry schema) =>
        EdgePropertyOps.TryGetEdgeView(this, source, target, edgeTypeId, schema);

    /// <summary>
    /// Passes each slot's stored lists to the builder in id order. Tombstones go through as empty
    /// label lists and empty rows, so the id of each live vertex is kept in the output.
    /// </summary>
    internal Result<byte[]> TryMaterializePrimary(
        GraphSchemaRegistry? schemaRegistry = null,
        IReadOnlyList<RdfQuad>? rdfQuads = null,
        byte[]? indexPostingsRegion = null,
        byte[]? vectorRegion = null,
        byte[]? fullTextRegion = null,
        byte[]? geoRegion = null)
    {
        var outEdges = new List<IReadOnlyList<(ulong Target, uint EdgeTypeId)>>();
        var labels = new List<IReadOnlyList<uint>>();
        var propertyRows = new List<byte[]>();

        for (var v = 0; v < _vertexLabelIds.Count; v++)
        {
            outEdges.Add(_outEdges[v]);
            labels.Add(_vertexLabelIds[v]);
            propertyRows.Add(_propertyRows[v]);
        }

        // Null when there are neither edge schemas nor stored bags, which leaves the edge property
        // region out of the built image.
        var edgePropertiesRegion = EdgePropertyOps.BuildRegion(this, schemaRegistry);

        return GraphStoreBuilder.TryBuild(
            _labels,
            _edgeTypes,
            outEdges,
            labels,
            propertyRows,
            schemaRegistry,
            rdfQuads,
            indexPostingsRegion,
            vectorRegion,
            fullTextRegion,
            geoRegion,
            edgePropertiesRegion);
    }

    /// <summary>
    /// Capacity is sized by all slots, tombstones included. A row that fails to decode yields a
    /// vertex with empty properties rather than an error, and no decoding is attempted when no
    /// descriptor is given.
    /// </summary>
    internal ImmutableArray<GraphVertexView> EnumerateVertices(LorrovexTypeDescriptor? propertyType)
    {
        var vertices = ImmutableArray.CreateBuilder<GraphVertexView>(_vertexLabelIds.Count);

        for (var i = 0; i < _vertexLabelIds.Count; i++)
        {
            if (_vertexLabelIds[i].Count == 0)
            {
                continue;
            }

            var labels = _vertexLabelIds[i].Select(id => new GraphLabelId(id)).ToImmutableArray();
            var props = ImmutableArray<LorrovexCellValue>.Empty;
            if (propertyType is not null && _propertyRows[i].Length > 0)
            {
                if (LorrovexSlabV2Codec.TryDecodeRowBody(propertyType, _propertyRows[i]).IsSuccess(out var decoded, out _))
                {
                    props = decoded;
                }
            }

            vertices.Add(new GraphVertexView(new GraphVertexId((ulong)i), labels, props));
        }

        return vertices.ToImmutable();
    }

    internal ImmutableArray<GraphEdgeView> EnumerateEdges() =>
        EnumerateEdges(null);

    internal ImmutableArray<GraphEdgeView> EnumerateEdges(GraphSchemaRegistry? schema) =>
        EdgePropertyOps.Enumerate(this, schema);

    internal static Result<LiveGraphEngine> TryLoadFromPrimary(byte[] primaryBytes) =>
        LoadOps.TryLoadFromPrimary(primaryBytes);

    private static class EdgePropertyOps
    {
        /// <summary>
        /// Linear scan of the source's outgoing list. A dead source returns false before its list
        /// is read.
        /// </summary>
        public static bool HasOutEdge(LiveGraphEngine engine, ulong source, ulong target, uint edgeTypeId)
        {
            if (!engine.IsVertexAlive(source))
            {
                return false;
            }

            foreach (var outbound in engine._outEdges[(int)source])
            {
                if (outbound.Target == target && outbound.EdgeTypeId == edgeTypeId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks each row's type id, then that the edge exists, then that the body decodes for
        /// that type. Rows go into a builder that is published only after every row passes, so one
        /// bad row leaves the map exactly as it was. A later row with the same triple overwrites an
        /// earlier one.
        /// </summary>
        public static Result Load(
            LiveGraphEngine engine,
            IReadOnlyList<GraphEdgePropertyRegionCodec.EdgePropertyRow> rows,
            GraphSchemaRegistry schema)
        {
            ArgumentNullException.ThrowIfNull(rows);
            ArgumentNullException.ThrowIfNull(schema);

            var builder = engine._edgeProperties.ToBuilder();
            foreach (var row in rows)
            {
                if (row.EdgeTypeId >= (uint)engine._edgeTypes.Count)
                {
                    return Result.Error(
                        GraphErrors.Format($"Edge property bag references unknown edge type id {row.EdgeTypeId}."));
                }

                // The target's liveness is not checked here; the edge need only be present in the
                // source's outgoing list.
                if (!HasOutEdge(engine, row.Source, row.Target, row.EdgeTypeId))
                {
                    return Result.Error(
                        GraphErrors.Format(
                            $"Edge property bag references missing edge ({row.Source}->{row.Target}, type {row.EdgeTypeId})."));
                }

                var typeName = engine._edgeTypes[(int)row.EdgeTypeId];
                // The decode serves only as validation; the raw body, not the decoded cells, is
                // what gets stored.
                if (schema.TryDecodeEdgeProperties(typeName, row.Body).IsError(out var error))
                {
                    return Result.Error(error);
                }

                builder[(row.Source, row.Target, row.EdgeTypeId)] = row.Body;
            }

            engine._edgeProperties = builder.ToImmutable();
            return Result.Success();
        }

        /// <summary>
        /// Copies every bag into a row list in the map's enumeration order, holding the same body
        /// arrays.
        /// </summary>
        public static IReadOnlyList<GraphEdgePropertyRegionCodec.EdgePropertyRow> Snapshot(LiveGraphEngine engine)
        {
            var rows = new List<GraphEdgePropertyRegionCodec.EdgePropertyRow>(engine._edgeProperties.Count);
            foreach (var pair in engine._edgeProperties)
            {
                rows.Add(new GraphEdgePropertyRegionCodec.EdgePropertyRow(
                    pair.Key.Source,
                    pair.Key.Target,
                    pair.Key.EdgeTypeId,
                    pair.Value));
            }

            return rows;
        }

        public static byte[]? BuildRegion(LiveGraphEngine engine, GraphSchemaRegistry? schema)
        {
            // A missing registry is treated as having no edge schemas. In that case bags still
            // produce a region, which is encoded with an empty schema list.
            var edgeSchemas = schema?.EdgeSchemas ?? [];
            if (edgeSchemas.Count == 0 && engine._edgeProperties.Count == 0)
            {
                return null;
            }

            return GraphEdgePropertyRegionCodec.Encode(edgeSchemas, Snapshot(engine));
        }

        /// <summary>
        /// Checks the type id, then edge presence, then that the target is live. Unlike Enumerate,
        /// a bag that fails to decode turns into an error here.
        /// </summary>
        public static Result<GraphEdgeView> TryGetEdgeView(
            LiveGraphEngine engine,
            ulong source,
            ulong target,
            uint edgeTypeId,
            GraphSchemaRegistry schema)
        {
            ArgumentNullException.ThrowIfNull(schema);
            if (edgeTypeId >= (uint)engine._edgeTypes.Count)
            {
                return Result.Error<GraphEdgeView>(
                    GraphErrors.Query($"Unknown edge type id {edgeTypeId}."));
            }

            if (!HasOutEdge(engine, source, target, edgeTypeId) || !engine.IsVertexAlive(target))
            {
                return Result.Error<GraphEdgeView>(
                    GraphErrors.Query($"Unknown edge ({source}->{target}, type {edgeTypeId})."));
            }

            var propertiesResult = TryDecodeBag(engine, source, target, edgeTypeId, schema);
            if (!propertiesResult.IsSuccess(out var properties, out var error))
            {
                return Result.Error<GraphEdgeView>(error);
            }

            return Result.Success(new GraphEdgeView(
                new GraphVertexId(source),
                new GraphVertexId(target),
                new GraphEdgeTypeId(edgeTypeId),
                properties));
        }

        /// <summary>
        /// Capacity comes from the edge counter. Edges whose target is a tombstone are skipped, and
        /// without a schema, or when decoding fails, the edge is still listed with empty
        /// properties.
        /// </summary>
        public static ImmutableArray<GraphEdgeView> Enumerate(
            LiveGraphEngine engine,
            GraphSchemaRegistry? schema)
        {
            var edges = ImmutableArray.CreateBuilder<GraphEdgeView>((int)engine.EdgeCount);
            for (var source = 0; source < engine._outEdges.Count; source++)
            {
                if (engine._vertexLabelIds[source].Count == 0)
                {
                    continue;
                }

                foreach (var outbound in engine._outEdges[source])
                {
                    var (target, edgeTypeId) = outbound;
                    if (!engine.IsVertexAlive(target))
                    {
                        continue;
                    }

                    var properties = ImmutableArray<LorrovexCellValue>.Empty;
                    if (schema is not null &&
                        TryDecodeBag(engine, (ulong)source, target, edgeTypeId, schema).IsSuccess(out var decoded, out _))
                    {
                        properties = decoded;
                    }

                    edges.Add(new GraphEdgeView(
                        new GraphVertexId((ulong)source),
                        new GraphVertexId(target),
                        new GraphEdgeTypeId(edgeTypeId),
                        properties));
                }
            }

            return edges.ToImmutable();
        }

        /// <summary>
        /// Yields empty properties when the type id is out of range, when no bag is stored or when
        /// the registry has no schema for the type. Only a real decode attempt can fail.
        /// </summary>
        private static Result<ImmutableArray<LorrovexCellValue>> TryDecodeBag(
            LiveGraphEngine engine,
            ulong source,
            ulong target,
            uint edgeTypeId,
            GraphSchemaRegistry schema)
        {
            if (edgeTypeId >= (uint)engine._edgeTypes.Count ||
                !engine._edgeProperties.TryGetValue((source, target, edgeTypeId), out var body) ||
                !schema.TryGetEdgeSchema(engine._edgeTypes[(int)edgeTypeId], out _))
            {
                return Result.Success(ImmutableArray<LorrovexCellValue>.Empty);
            }

            return schema.TryDecodeEdgeProperties(engine._edgeTypes[(int)edgeTypeId], body);
        }
    }

    private static class LoadOps
    {
        /// <summary>
        /// A header parse failure is returned as is. Each region is read only if the header flags
        /// it, and the checked casts throw OverflowException for offsets or lengths above
        /// int.MaxValue instead of wrapping.
        /// </summary>
        public static Result<LiveGraphEngine> TryLoadFromPrimary(byte[] primaryBytes)
        {
            if (!GraphFileHeader.TryParse(primaryBytes).IsSuccess(out var header, out var error))
            {
                return Result.Error<LiveGraphEngine>(error);
            }

            // Without a catalog region the engine starts with no labels or edge types.
            var catalog = GraphCatalog.Empty;
            if (header.HasCatalogRegion)
            {
                var catalogOffset = checked((int)header.CatalogRegionOffset);
                var catalogLen = checked((int)header.CatalogRegionByteLength);
                if (!GraphCatalogCodec.TryDecode(primaryBytes.AsSpan(catalogOffset, catalogLen)).IsSuccess(out var decodedCatalog, out var catErr))
                {
                    return Result.Error<LiveGraphEngine>(catErr);
                }

                catalog = decodedCatalog;
            }

            var engine = new LiveGraphEngine(catalog.Labels, catalog.EdgeTypes);
            // Without adjacency the result has names only and zero vertex slots.
            if (!header.HasAdjacencyRegion)
            {
                return Result.Success(engine);
            }

            var adjacencyOffset = checked((int)header.AdjacencyRegionOffset);
            var adjacencyLen = checked((int)header.AdjacencyRegionByteLength);
            if (!GraphAdjacencyCodec.TryDecode(primaryBytes.AsSpan(adjacencyOffset, adjacencyLen), catalog).IsSuccess(out var table, out var adjErr))
            {
                return Result.Error<LiveGraphEngine>(adjErr);
            }

            // Rows default to empty arrays so that vertices keep empty properties when no
            // per-vertex property region exists.
            var propertyRows = new byte[(int)table.VertexCount][];
            Array.Fill(propertyRows, Array.Empty<byte>());
            // Only layout 1 with a non-empty region is split into rows. Any other layout leaves
            // every row empty.
            if (header.PropertyLayout == 1 &&
                header.PropertyRegionByteLength > 0)
            {
                var propertyOffset = checked((int)header.PropertyRegionOffset);
                var propertyLen = checked((int)header.PropertyRegionByteLength);
                if (!TrySplitPerVertexPropertyRows(primaryBytes.AsSpan(propertyOffset, propertyLen), table.VertexCount)
                    .IsSuccess(out var rows, out var rowError))
                {
                    return Result.Error<LiveGraphEngine>(rowError);
                }

                propertyRows = rows;
            }

            // Vertices are replayed in ascending id, so each id equals the current slot count and
            // appends. This loop must come before the edge loop, because UpsertEdge requires both
            // endpoints to exist and be live. A slot with no labels is appended as a tombstone,
            // and any edge that touches it then fails the load.
            for (var v = 0; v < (int)table.VertexCount; v++)
            {
                var labelSpan = table.VertexLabels[v];
                var labels = labelSpan.Select(l => l.Value).ToArray();
                if (engine.UpsertVertex((ulong)v, labels, propertyRows[v]).IsError(out var err))
                {
                    return Result.Error<LiveGraphEngine>(err);
                }
            }

            // Offsets is read as a prefix array: the edges of vertex v occupy slots Offsets[v] up
            // to Offsets[v+1] minus one. With Offsets [0,2,2,5], vertex 0 owns slots 0 and 1,
            // vertex 1 owns none and vertex 2 owns slots 2 to 4. A repeated edge becomes a no-op
            // in UpsertEdge.
            for (var v = 0; v < (int)table.VertexCount; v++)
            {
                var start = table.Offsets[v];
                var end = table.Offsets[v + 1];
                for (var i = start; i < end; i++)
                {
                    var slot = (int)i;
                    if (engine.UpsertEdge((ulong)v, table.Targets[slot], table.EdgeTypeIds[slot]).IsError(out var err))
                    {
                        return Result.Error<LiveGraphEngine>(err);
                    }
                }
            }

            return Result.Success(engine);
        }

        /// <summary>
        /// Reads vertexCount records, each a 4-byte little-endian length followed by that many
        /// bytes, and requires the region to be used up exactly. For a count of 2, the bytes 03 00
        /// 00 00 a b c 00 00 00 00 give the rows "abc" and empty, 11 bytes in all.
        /// </summary>
        public static Result<byte[][]> TrySplitPerVertexPropertyRows(ReadOnlySpan<byte> source, ulong vertexCount)
        {
            if (vertexCount > int.MaxValue)
            {
                return Result.Error<byte[][]>(GraphErrors.Format("Vertex count too large."));
            }

            var count = (int)vertexCount;
            var rows = new byte[count][];
            var offset = 0;
            for (var i = 0; i < count; i++)
            {
                if (offset + 4 > source.Length)
                {
                    return Result.Error<byte[][]>(GraphErrors.Format("Property region truncated."));
                }

                var len = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(offset, 4));
                offset += 4;
                // An int plus a uint is evaluated as a long, so a huge declared length cannot wrap
                // past the check. After it passes, len fits in an int for the cast below.
                if (offset + len > source.Length)
                {
                    return Result.Error<byte[][]>(GraphErrors.Format("Property row truncated."));
                }

                rows[i] = source.Slice(offset, (int)len).ToArray();
                offset += (int)len;
            }

            // Bytes left after the last row are rejected, so a mismatch between the vertex count
            // and the region fails here.
            if (offset != source.Length)
            {
                return Result.Error<byte[][]>(GraphErrors.Format("Property region trailing bytes."));
            }

            return Result.Success(rows);
        }
    }

    private static class MutationOps
    {
        /// <summary>
        /// Pads with tombstone slots, with empty labels, row and adjacency, until the count reaches
        /// exclusiveEnd. The alive count stays the same. With 2 slots and an end of 5, slots 2, 3
        /// and 4 are added. Builders batch the growth into one rebuild of each collection, and the
        /// checked cast throws for ends above int.MaxValue.
        /// </summary>
        public static void EnsureDenseCapacity(
            LiveGraphEngine engine,
            ulong exclusiveEnd)
        {
            var target = checked((int)exclusiveEnd);
            if (engine._vertexLabelIds.Count >= target)
            {
                return;
            }

            var labelsBuilder = engine._vertexLabelIds.ToBuilder();
            var propsBuilder = engine._propertyRows.ToBuilder();
            var outBuilder = engine._outEdges.ToBuilder();
            var inBuilder = engine._inEdges.ToBuilder();

            while (labelsBuilder.Count < target)
            {
                labelsBuilder.Add([]);
                propsBuilder.Add(Array.Empty<byte>());
                outBuilder.Add([]);
                inBuilder.Add([]);
            }

            engine._vertexLabelIds = labelsBuilder.ToImmutable();
            engine._propertyRows = propsBuilder.ToImmutable();
            engine._outEdges = outBuilder.ToImmutable();
            engine._inEdges = inBuilder.ToImmutable();
        }

        public static Result UpsertVertex(
            LiveGraphEngine engine,
            ulong vertexId,
            ReadOnlySpan<uint> labelIds,
            ReadOnlySpan<byte> propertyRowBody)
        {
            // Ids above the slot count are rejected, so slots stay dense. An id equal to the count
            // appends.
            if (vertexId > (ulong)engine._vertexLabelIds.Count)
            {
                return Result.Error(
                    GraphErrors.Txn($"Vertex id {vertexId} leaves a gap."));
            }

            // Every label id must already exist in the label list, and this is checked before
            // anything is written.
            foreach (var labelId in labelIds)
            {
                if (labelId >= (uint)engine._labels.Count)
                {
                    return Result.Error(
                        GraphErrors.Txn($"Unknown label id {labelId}."));
                }
            }

            // The inputs are spans, so both are copied into fresh storage that the caller cannot
            // alias.
            var storedLabels = labelIds.Length == 0 ? [] : new List<uint>(labelIds.ToArray());
            var storedProps = propertyRowBody.Length == 0 ? Array.Empty<byte>() : propertyRowBody.ToArray();

            // Appending with no labels creates a tombstone slot and leaves the alive count
            // unchanged.
            if (vertexId == (ulong)engine._vertexLabelIds.Count)
            {
                engine._vertexLabelIds = engine._vertexLabelIds.Add(storedLabels);
                engine._propertyRows = engine._propertyRows.Add(storedProps);
                engine._outEdges = engine._outEdges.Add([]);
                engine._inEdges = engine._inEdges.Add([]);
                if (storedLabels.Count > 0)
                {
                    engine._aliveVertexCount++;
                }

                return Result.Success();
            }

            var slot = (int)vertexId;
            // The live count changes only on tombstone↔live transitions. Replacing one live vertex
            // with another leaves it unchanged. A live vertex upserted with no labels is deleted,
            // so its edges and their properties go with it.
            var wasAlive = engine._vertexLabelIds[slot].Count > 0;
            // Replacing a live vertex with another live one keeps its adjacency and edge bags, and
            // only its labels and row change.
            var isAlive = storedLabels.Count > 0;
            if (wasAlive && !isAlive)
            {
                // The given property row is dropped in this case, because DeleteVertex clears the
                // slot to an empty row.
                return DeleteVertex(engine, vertexId);
            }

            engine._vertexLabelIds = engine._vertexLabelIds.SetItem(slot, storedLabels);
            engine._propertyRows = engine._propertyRows.SetItem(slot, storedProps);
            if (!wasAlive && isAlive)
            {
                engine._aliveVertexCount++;
            }

            return Result.Success();
        }

        public static Result UpsertEdge(
            LiveGraphEngine engine,
            ulong source,
            ulong target,
            uint edgeTypeId)
        {
            // The range check comes before the liveness check only to give a distinct message,
            // since IsVertexAlive would also reject ids out of range.
            if (source >= (ulong)engine._vertexLabelIds.Count ||
                target >= (ulong)engine._vertexLabelIds.Count)
            {
                return Result.Error(
                    GraphErrors.Txn("Edge endpoint out of range."));
            }

            if (!engine.IsVertexAlive(source) || !engine.IsVertexAlive(target))
            {
                return Result.Error(
                    GraphErrors.Txn("Edge endpoint vertex is deleted."));
            }

            if (edgeTypeId >= (uint)engine._edgeTypes.Count)
            {
                return Result.Error(
                    GraphErrors.Txn($"Unknown edge type id {edgeTypeId}."));
            }

            // An existing (target, type) pair makes this call a successful no-op, so the counter
            // and both adjacency lists never hold duplicates.
            var outbound = engine._outEdges[(int)source];
            for (var index = 0; index < outbound.Count; index++)
            {
                if (outbound[index].Target == target && outbound[index].EdgeTypeId == edgeTypeId)
                {
                    return Result.Success();
                }
            }

            // Both sides are rebuilt as new lists so that views handed out earlier and cloned
            // engines keep their old contents.
            engine._outEdges = engine._outEdges.SetItem((int)source, [.. outbound, (target, edgeTypeId)]);
            var inbound = engine._inEdges[(int)target];
            engine._inEdges = engine._inEdges.SetItem((int)target, [.. inbound, (source, edgeTypeId)]);
            engine._aliveEdgeCount++;
            return Result.Success();
        }

        public static Result UpsertEdgeCells(
            LiveGraphEngine engine,
            ulong source,
            ulong target,
            uint edgeTypeId,
            ReadOnlySpan<byte> cellBody)
        {
            // Requires the edge to be in the source's outgoing list and its target to be live. The
            // body is stored without decoding, and an empty body is still stored as a bag.
            if (edgeTypeId >= (uint)engine._edgeTypes.Count)
            {
                return Result.Error(
                    GraphErrors.Txn($"Unknown edge type id {edgeTypeId}."));
            }

            if (source >= (ulong)engine._vertexLabelIds.Count ||
                target >= (ulong)engine._vertexLabelIds.Count)
            {
                return Result.Error(
                    GraphErrors.Txn("Edge endpoint out of range."));
            }

            if (!engine.HasOutEdge(source, target, edgeTypeId) ||
                !engine.IsVertexAlive(target))
            {
                return Result.Error(
                    GraphErrors.Txn($"Cannot set properties on missing edge ({source}->{target}, type {edgeTypeId})."));
            }

            var stored = cellBody.Length == 0 ? Array.Empty<byte>() : cellBody.ToArray();
            engine._edgeProperties = engine._edgeProperties.SetItem((source, target, edgeTypeId), stored);
            return Result.Success();
        }

        public static Result DeleteVertex(
            LiveGraphEngine engine,
            ulong vertexId)
        {
            // Ids past the end are an error, but deleting a tombstone succeeds and does nothing.
            if (vertexId >= (ulong)engine._vertexLabelIds.Count)
            {
                return Result.Error(
                    GraphErrors.Txn($"Unknown vertex id {vertexId}."));
            }

            var slot = (int)vertexId;
            if (engine._vertexLabelIds[slot].Count == 0)
            {
                return Result.Success();
            }

            // For each outgoing edge, removes the matching entry from the target's inbound list.
            // For a self-loop v to v, this pass already strips it from v's own inbound list, so
            // the inbound pass below, which reads the updated list, does not count it again.
            foreach (var outbound in engine._outEdges[slot])
            {
                var (target, edgeTypeId) = outbound;
                var (removed, removedAny) = RemoveInbound(engine._inEdges[(int)target], vertexId, edgeTypeId);
                engine._inEdges = engine._inEdges.SetItem((int)target, removed);
                if (removedAny)
                {
                    engine._aliveEdgeCount--;
                }
            }

            // Mirrors the pass above by removing this vertex from each source's outgoing list. The
            // counter drops only when an entry was actually found.
            foreach (var inbound in engine._inEdges[slot])
            {
                var (source, edgeTypeId) = inbound;
                var (removed, removedAny) = RemoveOutbound(engine._outEdges[(int)source], vertexId, edgeTypeId);
                engine._outEdges = engine._outEdges.SetItem((int)source, removed);
                if (removedAny)
                {
                    engine._aliveEdgeCount--;
                }
            }

            // Bags are purged by scanning keys for either endpoint, which also catches bags whose
            // adjacency entries were already removed above.
            PurgeEdgePropertiesForVertex(engine, vertexId);
            engine._vertexLabelIds = engine._vertexLabelIds.SetItem(slot, []);
            engine._propertyRows = engine._propertyRows.SetItem(slot, Array.Empty<byte>());
            engine._outEdges = engine._outEdges.SetItem(slot, []);
            engine._inEdges = engine._inEdges.SetItem(slot, []);
            engine._aliveVertexCount--;
            return Result.Success();
        }

        /// <summary>
        /// Only the source is range-checked. A missing edge is a successful no-op, so deleting the
        /// same edge twice leaves the counter unchanged.
        /// </summary>
        public static Result DeleteEdge(
            LiveGraphEngine engine,
            ulong source,
            ulong target,
            uint edgeTypeId)
        {
            if (source >= (ulong)engine._vertexLabelIds.Count)
            {
                return Result.Error(
                    GraphErrors.Txn("Edge source out of range."));
            }

            var (outEdges, removedOut) = RemoveOutbound(engine._outEdges[(int)source], target, edgeTypeId);
            if (!removedOut)
            {
                return Result.Success();
            }

            engine._outEdges = engine._outEdges.SetItem((int)source, outEdges);
            // The inbound side is touched only when the target id indexes a slot.
            if (target < (ulong)engine._inEdges.Count)
            {
                var (inEdges, _) = RemoveInbound(engine._inEdges[(int)target], source, edgeTypeId);
                engine._inEdges = engine._inEdges.SetItem((int)target, inEdges);
            }

            engine._edgeProperties = engine._edgeProperties.Remove((source, target, edgeTypeId));
            engine._aliveEdgeCount--;
            return Result.Success();
        }

        /// <summary>
        /// Keys are collected first and removed with one RemoveRange, so the map is rebuilt once
        /// per vertex. The key list is only allocated when a match exists.
        /// </summary>
        private static void PurgeEdgePropertiesForVertex(
            LiveGraphEngine engine,
            ulong vertexId)
        {
            if (engine._edgeProperties.IsEmpty)
            {
                return;
            }

            List<(ulong, ulong, uint)>? doomed = null;
            foreach (var key in engine._edgeProperties.Keys)
            {
                if (key.Source == vertexId || key.Target == vertexId)
                {
                    (doomed ??= []).Add(key);
                }
            }

            if (doomed is not null)
            {
                engine._edgeProperties = engine._edgeProperties.RemoveRange(doomed);
            }
        }

        /// <summary>
        /// Copies every entry except the first one matching (target, type) into a new list, so the
        /// input is never modified. When nothing matches, the copy has the same contents as the
        /// input and Removed is false. Math.Max keeps the capacity at zero for an empty input.
        /// </summary>
        private static (List<(ulong Target, uint EdgeTypeId)> Edges, bool Removed) RemoveOutbound(
            List<(ulong Target, uint EdgeTypeId)> edges,
            ulong target,
            uint edgeTypeId)
        {
            var next = new List<(ulong, uint)>(Math.Max(0, edges.Count - 1));
            var removed = false;
            for (var index = 0; index < edges.Count; index++)
            {
                if (!removed && edges[index].Target == target && edges[index].EdgeTypeId == edgeTypeId)
                {
                    removed = true;
                    continue;
                }

                next.Add(edges[index]);
            }

            return (next, removed);
        }

        /// <summary>
        /// Same as RemoveOutbound, matching on (source, type) in an inbound list.
        /// </summary>
        private static (List<(ulong Source, uint EdgeTypeId)> Edges, bool Removed) RemoveInbound(
            List<(ulong Source, uint EdgeTypeId)> edges,
            ulong source,
            uint edgeTypeId)
        {
            var next = new List<(ulong, uint)>(Math.Max(0, edges.Count - 1));
            var removed = false;
            for (var index = 0; index < edges.Count; index++)
            {
                if (!removed && edges[index].Source == source && edges[index].EdgeTypeId == edgeTypeId)
                {
                    removed = true;
                    continue;
                }

                next.Add(edges[index]);
            }

            return (next, removed);
        }
    }
}
