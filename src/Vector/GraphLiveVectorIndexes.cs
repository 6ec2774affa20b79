/*
 * Keeps one vector index per label and property field, each holding a list of (vertex id,
 * embedding) postings plus an optional HNSW graph, IVF lists and product quantizer chosen from its
 * descriptor. Registration checks a descriptor against the schema, then stores an empty state;
 * postings fill from the engine through Rebuild or MaintainVertices, or from an encoded byte
 * region through TryExport and TryHydrate. The instance methods pass `this` to the nested static
 * classes, which share the `_byKey` dictionary. After postings change, the HNSW and IVF structures
 * are rebuilt before the quantizer, because residual quantization trains on IVF residuals.
 */
namespace PelraNor.Vector;

using System.Buffers;
using System.Collections.Immutable;
using PelraNor.Format;
using PelraNor.Schema;
using PelraNor.Storage;
using LorrovexWire;
using Robotico.Result;

/// <summary>
/// Live registration and query surface for embedding vector specialized indexes.
/// </summary>
internal sealed class GraphLiveVectorIndexes
{
    /// <summary>
    /// One state per (label, property field) key. TryRegister refuses a key that is already
    /// present. Both hydrate paths clear the dictionary when they fail, so a failed load leaves no
    /// partial set behind.
    /// </summary>
    private readonly Dictionary<GraphLabelPropertyIndexKey, IndexState> _byKey = new();

    /// <summary>
    /// The output of validation: the label's schema and the field's position in its property type,
    /// which together are enough to build an IndexState.
    /// </summary>
    private readonly record struct ResolvedRegistration(
        GraphLabelPropertySchema LabelSchema,
        ushort FieldOrdinal);

    private static class Registration
    {
        /// <summary>
        /// Checks run in a fixed order: names, dimensions, metric, kind, kind-specific parameters,
        /// quantizer settings, then the schema lookup and the field's wire type. The first failure
        /// is returned. It does not touch `_byKey`, so both TryRegister and TryHydrate call it.
        /// </summary>
        internal static Result<ResolvedRegistration> TryResolveRegistration(
            GraphVectorIndexDescriptor descriptor,
            GraphSchemaRegistry schema)
        {
            if (string.IsNullOrWhiteSpace(descriptor.LabelName))
                return Result.Error<ResolvedRegistration>(GraphErrors.Vector("Vector index label is required."));

            if (string.IsNullOrWhiteSpace(descriptor.PropertyFieldName))
                return Result.Error<ResolvedRegistration>(GraphErrors.Vector(
                    "Vector index property field is required."));

            // Zero and negative dimensions fail here, before any other check that depends on
            // dimensions.
            if (descriptor.Dimensions < 1)
                return Result.Error<ResolvedRegistration>(GraphErrors.Vector(
                    "Vector index dimensions must be ≥ 1."));

            // Any metric value other than these two fails, including integers cast to the enum
            // that have no named member.
            switch (descriptor.Metric)
            {
                case GraphVectorMetric.Cosine:
                case GraphVectorMetric.Euclidean:
                    break;
                default:
                    return Result.Error<ResolvedRegistration>(GraphErrors.Vector(
                        $"Unsupported vector metric '{descriptor.Metric}'."));
            }

            switch (descriptor.Kind)
            {
                case GraphVectorIndexKind.Exact:
                case GraphVectorIndexKind.Hnsw:
                case GraphVectorIndexKind.Ivf:
                    break;
                default:
                    return Result.Error<ResolvedRegistration>(GraphErrors.Vector(
                        $"Unsupported vector index kind '{descriptor.Kind}'."));
            }

            // Each parameter validator returns success when the descriptor's kind does not apply
            // to it, so all three can run unconditionally.
            var hnswBranch = TryValidateHnswParameters(descriptor);
            if (hnswBranch.IsError(out var hnswError))
                return Result.Error<ResolvedRegistration>(hnswError);

            var ivfBranch = TryValidateIvfParameters(descriptor);
            if (ivfBranch.IsError(out var ivfError))
                return Result.Error<ResolvedRegistration>(ivfError);

            var pqBranch = TryValidatePqParameters(descriptor);
            if (pqBranch.IsError(out var pqError))
                return Result.Error<ResolvedRegistration>(pqError);

            // A lookup that reports success but yields a null schema is treated the same as a
            // missing label.
            if (!schema.TryGetLabelSchema(descriptor.LabelName, out var labelSchema) || labelSchema == null)
                return Result.Error<ResolvedRegistration>(GraphErrors.Vector(
                    "No property schema for label '" + descriptor.LabelName + "'."));

            var fieldBranch = GraphSpecializedIndexSchema.TryResolveFieldOrdinal(
                labelSchema.PropertyType,
                descriptor.PropertyFieldName,
                GraphErrors.Vector);
            if (!fieldBranch.IsSuccess(out var fieldOrdinal, out var fieldError))
                return Result.Error<ResolvedRegistration>(fieldError);

            // The resolved ordinal indexes the property type's fields; the field must be one of
            // the four embedding wire types accepted below.
            var wireType = labelSchema.PropertyType.Fields[fieldOrdinal].WireType;
            if (wireType != LorrovexWireType.Embedding2F32
                && wireType != LorrovexWireType.Embedding3F32
                && wireType != LorrovexWireType.Embedding4F32
                && wireType != LorrovexWireType.EmbeddingF32)
            {
                return Result.Error<ResolvedRegistration>(GraphErrors.Vector(
                    $"Field '{descriptor.PropertyFieldName}' wire type '{wireType}' is not a vector embedding."));
            }

            // EmbeddingF32 has no fixed length, so any positive dimension count passes. The fixed
            // types must match exactly: an Embedding3F32 field registered with Dimensions 4 fails.
            if (wireType != LorrovexWireType.EmbeddingF32)
            {
                // `&&` binds tighter than `||`, so each line tests one wire-type/dimension pair.
                if (wireType == LorrovexWireType.Embedding2F32 && descriptor.Dimensions != 2
                    || wireType == LorrovexWireType.Embedding3F32 && descriptor.Dimensions != 3
                    || wireType == LorrovexWireType.Embedding4F32 && descriptor.Dimensions != 4)
                {
                    return Result.Error<ResolvedRegistration>(GraphErrors.Vector(
                        $"Dimensions {descriptor.Dimensions} do not match fixed wire type '{wireType}'."));
                }
            }

            return Result.Success(new ResolvedRegistration(labelSchema, fieldOrdinal));
        }

        /// <summary>
        /// When the descriptor carries no HNSW parameters, the defaults are used and checked the
        /// same way as supplied ones.
        /// </summary>
        private static Result TryValidateHnswParameters(GraphVectorIndexDescriptor descriptor)
        {
            if (descriptor.Kind != GraphVectorIndexKind.Hnsw)
                return Result.Success();

            var parameters = descriptor.Hnsw ?? GraphHnswParameters.Default;
            if (parameters.M < 2)
                return Result.Error(GraphErrors.Vector("HNSW M must be ≥ 2."));
            if (parameters.EfConstruction < 1)
                return Result.Error(GraphErrors.Vector("HNSW efConstruction must be ≥ 1."));
            if (parameters.EfSearch < 1)
                return Result.Error(GraphErrors.Vector("HNSW efSearch must be ≥ 1."));
            return Result.Success();
        }

        private static Result TryValidateIvfParameters(GraphVectorIndexDescriptor descriptor)
        {
            if (descriptor.Kind != GraphVectorIndexKind.Ivf)
                return Result.Success();

            // Same fallback rule as HNSW: missing IVF parameters mean the defaults, which must
            // still pass these checks.
            var parameters = descriptor.Ivf ?? GraphIvfParameters.Default;
            if (parameters.Nlist < 1)
                return Result.Error(GraphErrors.Vector("IVF nlist must be ≥ 1."));
            if (parameters.Nprobe < 1)
                return Result.Error(GraphErrors.Vector("IVF nprobe must be ≥ 1."));
            return Result.Success();
        }

        private static Result TryValidatePqParameters(GraphVectorIndexDescriptor descriptor)
        {
            // A null quantizer setting means no product quantization for this index.
            if (descriptor.Pq == null)
                return Result.Success();

            switch (descriptor.Kind)
            {
                case GraphVectorIndexKind.Exact:
                case GraphVectorIndexKind.Hnsw:
                case GraphVectorIndexKind.Ivf:
                    break;
                default:
                    return Result.Error(GraphErrors.Vector(
                        "Product quantization requires Exact, IVF, or HNSW kind."));
            }

            var pq = descriptor.Pq;
            // Residual mode is tied to IVF because RebuildPq trains the quantizer on the IVF
            // index's residual postings.
            if (pq.Residual && descriptor.Kind != GraphVectorIndexKind.Ivf)
                return Result.Error(GraphErrors.Vector("Residual PQ requires IVF kind."));
            if (pq.Subspaces < 1)
                return Result.Error(GraphErrors.Vector("PQ subspaces must be ≥ 1."));
            // The bounds are inclusive: 2 and 256 pass, 1 and 257 fail.
            if (pq.CodebookSize < 2 || pq.CodebookSize > 256)
                return Result.Error(GraphErrors.Vector("PQ codebook size must be in [2, 256]."));
            // Each subspace gets an equal slice of the vector. For example, 128 dimensions with 8
            // subspaces passes (16 each), while 10 dimensions with 4 subspaces fails because 10 %
            // 4 = 2.
            if (descriptor.Dimensions % pq.Subspaces != 0)
            {
                return Result.Error(GraphErrors.Vector(
                    $"PQ dimensions {descriptor.Dimensions} must be divisible by subspaces {pq.Subspaces}."));
            }

            return Result.Success();
        }
    }

    /// <summary>
    /// The instance surface forwards to the nested static classes, passing this host so they can
    /// reach `_byKey`.
    /// </summary>
    internal Result TryRegister(
        GraphVectorIndexDescriptor descriptor,
        GraphSchemaRegistry schema)
        => Lifecycle.TryRegister(this, descriptor, schema);

    internal GraphLiveVectorIndexes CloneDescriptors()
        => Lifecycle.CloneDescriptors(this);

    internal Result<byte[]> TryExport()
        => Lifecycle.TryExport(this);

    internal Result TryHydrate(GraphSchemaRegistry schema, ReadOnlySpan<byte> region)
        => Lifecycle.TryHydrate(this, schema, region);

    internal Result TryHydrateDescriptorsThenRebuild(
        GraphSchemaRegistry schema,
        ReadOnlySpan<byte> region,
        LiveGraphEngine engine)
        => Lifecycle.TryHydrateDescriptorsThenRebuild(this, schema, region, engine);

    internal void Rebuild(LiveGraphEngine engine)
        => Lifecycle.Rebuild(this, engine);

    internal void MaintainVertices(LiveGraphEngine engine, IReadOnlyCollection<ulong> vertexIds)
        => Lifecycle.MaintainVertices(this, engine, vertexIds);

    internal Result<GraphVectorSearchResult> TrySearch(
        string labelName,
        string propertyFieldName,
        ReadOnlySpan<float> query,
        int k)
        => Search.TrySearch(this, labelName, propertyFieldName, query, k);

    internal Result<GraphVectorSearchResult> TrySearch(
        string labelName,
        string propertyFieldName,
        in LorrovexCellValue queryEmbedding,
        int k)
        => Search.TrySearch(this, labelName, propertyFieldName, in queryEmbedding, k);

    internal Result<GraphVectorSearchResult> TrySearchSimilarToVertex(
        string labelName,
        string propertyFieldName,
        ulong seedVertexId,
        int k)
        => Search.TrySearchSimilarToVertex(this, labelName, propertyFieldName, seedVertexId, k);

    /// <summary>
    /// Handles registration, copying, serialization and keeping postings in step with the engine.
    /// Every path that changes postings ends by rebuilding or patching the ANN structures and then
    /// the quantizer.
    /// </summary>
    private static class Lifecycle
    {
        /// <summary>
        /// Stores a fresh state with no postings. Existing vertices are not indexed until Rebuild
        /// or MaintainVertices runs.
        /// </summary>
        internal static Result TryRegister(
            GraphLiveVectorIndexes host,
            GraphVectorIndexDescriptor descriptor,
            GraphSchemaRegistry schema)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(descriptor);
            ArgumentNullException.ThrowIfNull(schema);

            var resolved = Registration.TryResolveRegistration(descriptor, schema);
            if (!resolved.IsSuccess(out var registration, out var error))
                return Result.Error(error);

            var key = new GraphLabelPropertyIndexKey(descriptor.LabelName, descriptor.PropertyFieldName);
            // The shared helper receives only whether the key is already present and decides
            // whether that is an error.
            var collision = GraphSpecializedIndexRegistration.TryEnsureKeyAvailable(
                host._byKey.ContainsKey(key),
                key,
                "Vector",
                "MGR_VECTOR");
            if (collision.IsError(out var keyError))
                return Result.Error(keyError);

            // Because a collision was already rejected, this assignment only ever adds a new key.
            host._byKey[key] = new IndexState(descriptor, registration.LabelSchema, registration.FieldOrdinal);
            return Result.Success();
        }

        /// <summary>
        /// Each copy gets a new IndexState built from the same descriptor, schema and ordinal. The
        /// clone therefore has the same registrations but empty postings and fresh structures, and
        /// needs a Rebuild before searches return hits.
        /// </summary>
        internal static GraphLiveVectorIndexes CloneDescriptors(GraphLiveVectorIndexes host)
        {
            ArgumentNullException.ThrowIfNull(host);
            var clone = new GraphLiveVectorIndexes();
            foreach (var state in host._byKey.Values)
            {
                clone._byKey[
                    new GraphLabelPropertyIndexKey(
                        state.Descriptor.LabelName,
                        state.Descriptor.PropertyFieldName)] =
                    new IndexState(state.Descriptor, state.LabelSchema, state.FieldOrdinal);
            }

            return clone;
        }

        /// <summary>
        /// With no indexes registered, it returns an empty array without calling the encoder.
        /// Otherwise, for each index it writes the embeddings plus whatever structure snapshots the
        /// index kind has.
        /// </summary>
        internal static Result<byte[]> TryExport(GraphLiveVectorIndexes host)
        {
            ArgumentNullException.ThrowIfNull(host);
            if (host._byKey.Count == 0)
                return Result.Success(Array.Empty<byte>());

            var indexes = new List<GraphVectorRegionCodec.IndexPostings>(host._byKey.Count);
            foreach (var state in host._byKey.Values)
            {
                var embeddings = ImmutableArray.CreateBuilder<GraphVectorRegionCodec.VertexEmbedding>(state.Postings.Count);
                foreach (var (vertexId, embedding) in state.Postings)
                {
                    embeddings.Add(new GraphVectorRegionCodec.VertexEmbedding(vertexId, embedding));
                }

                GraphHnswTopologySnapshot? topology = null;
                if (state.Descriptor.Kind == GraphVectorIndexKind.Hnsw && state.Hnsw != null)
                {
                    // The HNSW graph is rebuilt from the current postings before capture. This
                    // replaces any incremental patches from MaintainHnsw, so the stored topology
                    // matches the stored embeddings.
                    state.Hnsw.Build(state.Postings);
                    topology = state.Hnsw.CaptureTopology();
                }

                var ivfLists = state.Descriptor.Kind == GraphVectorIndexKind.Ivf && state.Ivf != null
                    ? state.Ivf.CaptureLists()
                    : null;

                // Null when the index has no quantizer, so the encoder receives no quantizer
                // snapshot.
                var pqSnapshot = state.Pq?.Capture();

                indexes.Add(new GraphVectorRegionCodec.IndexPostings(
                    state.Descriptor,
                    embeddings.ToImmutable(),
                    topology,
                    ivfLists,
                    pqSnapshot));
            }

            return GraphVectorRegionCodec.TryEncode(indexes);
        }

        /// <summary>
        /// Replaces all registrations with the decoded ones, revalidated against the current
        /// schema. If decoding fails, the existing dictionary is left untouched. Any later failure
        /// clears it, and schema errors are re-raised as format errors that keep the original
        /// message.
        /// </summary>
        internal static Result TryHydrate(
            GraphLiveVectorIndexes host,
            GraphSchemaRegistry schema,
            ReadOnlySpan<byte> region)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(schema);

            var decoded = GraphVectorRegionCodec.TryDecode(region);
            if (!decoded.IsSuccess(out var entries, out var error))
                return Result.Error(error);

            host._byKey.Clear();
            foreach (var entry in entries)
            {
                var resolved = Registration.TryResolveRegistration(entry.Descriptor, schema);
                if (!resolved.IsSuccess(out var registration, out var resolveError))
                {
                    host._byKey.Clear();
                    return Result.Error(GraphErrors.Format(resolveError.Message));
                }

                var key = new GraphLabelPropertyIndexKey(entry.Descriptor.LabelName, entry.Descriptor.PropertyFieldName);
                var state = new IndexState(entry.Descriptor, registration.LabelSchema, registration.FieldOrdinal);
                foreach (var embedding in entry.Embeddings)
                {
                    // Every stored embedding must have exactly the registered length. A 4-float
                    // posting in a 3-dimension index fails the whole hydrate.
                    if (embedding.Components.Length != entry.Descriptor.Dimensions)
                    {
                        host._byKey.Clear();
                        return Result.Error(
                            GraphErrors.Format("Vector region posting dimension mismatch during hydrate."));
                    }

                    state.AddPosting(embedding.VertexId, embedding.Components);
                }

                // A stored HNSW topology is loaded when present; otherwise stored IVF lists are
                // loaded. With neither, the structures are built from the postings. A snapshot
                // that does not fit the state's kind is not loaded and falls through to the next
                // branch.
                if (entry.Topology != null && state.Hnsw != null)
                {
                    var loaded = state.Hnsw.TryLoad(state.Postings, entry.Topology);
                    if (loaded.IsError(out var loadError))
                    {
                        host._byKey.Clear();
                        return Result.Error(loadError);
                    }
                }
                else if (entry.IvfLists != null && state.Ivf != null)
                {
                    var loaded = state.Ivf.TryLoad(state.Postings, entry.IvfLists);
                    if (loaded.IsError(out var loadError))
                    {
                        host._byKey.Clear();
                        return Result.Error(loadError);
                    }
                }
                else
                {
                    state.RebuildAnnStructures();
                }

                // This runs after the ANN branch on purpose. When there is no stored quantizer
                // snapshot, RebuildPq may need IVF residuals, and the IVF index has been loaded or
                // built by this point.
                if (entry.Pq != null && state.Pq != null)
                {
                    var pqLoaded = state.Pq.TryLoad(state.Postings, entry.Pq);
                    if (pqLoaded.IsError(out var pqError))
                    {
                        host._byKey.Clear();
                        return Result.Error(pqError);
                    }
                }
                else
                {
                    state.RebuildPq();
                }

                // The state is stored only after every load step succeeds. If the region holds two
                // entries with the same key, the later one overwrites the earlier.
                host._byKey[key] = state;
            }

            return Result.Success();
        }

        /// <summary>
        /// Uses only each decoded entry's descriptor, registering it through TryRegister, so
        /// duplicate keys fail as collisions. Postings are then rebuilt from the engine's vertices,
        /// and any stored embeddings and snapshots are discarded.
        /// </summary>
        internal static Result TryHydrateDescriptorsThenRebuild(
            GraphLiveVectorIndexes host,
            GraphSchemaRegistry schema,
            ReadOnlySpan<byte> region,
            LiveGraphEngine engine)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(schema);
            ArgumentNullException.ThrowIfNull(engine);

            return GraphSpecializedIndexRegistration.TryHydrateDescriptorsThenRebuild(
                region,
                GraphVectorRegionCodec.TryDecode,
                index => TryRegister(host, index.Descriptor, schema),
                host._byKey.Clear,
                () => Rebuild(host, engine));
        }

        /// <summary>
        /// Repopulates every index from the engine. The first callback empties each state; the
        /// second decodes a matching vertex's cell at the registered dimension count.
        /// </summary>
        internal static void Rebuild(GraphLiveVectorIndexes host, LiveGraphEngine engine)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(engine);
            if (host._byKey.Count == 0)
                return;

            GraphLiveSpecializedIndexRebuild.RebuildMatchingVertices(
                engine,
                host._byKey.Values,
                state => state.ClearPostings(),
                (state, vertexId, cell) =>
                {
                    var embedding = GraphEmbeddingCodec.TryDecode(in cell, state.Descriptor.Dimensions);
                    // Cells that fail to decode, such as an embedding of the wrong length, are
                    // skipped silently, so that vertex has no posting in this index.
                    if (!embedding.IsSuccess(out var components, out _))
                        return;

                    state.AddPosting(vertexId, components);
                });

            // The ANN structures are rebuilt before the quantizer, because residual quantization
            // reads IVF residuals.
            foreach (var state in host._byKey.Values)
            {
                state.RebuildAnnStructures();
                state.RebuildPq();
            }
        }

        /// <summary>
        /// Brings indexes up to date for a set of changed vertex ids. The removal callback drops a
        /// vertex's postings and the add callback decodes its current cell. Only states touched by
        /// either callback are rebuilt.
        /// </summary>
        internal static void MaintainVertices(
            GraphLiveVectorIndexes host,
            LiveGraphEngine engine,
            IReadOnlyCollection<ulong> vertexIds)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(engine);
            ArgumentNullException.ThrowIfNull(vertexIds);

            // Holds IndexState instances by reference, so an index touched many times is rebuilt
            // once and untouched indexes are skipped.
            var dirty = new HashSet<IndexState>();
            GraphLiveSpecializedIndexRebuild.MaintainMatchingVertices(
                engine,
                host._byKey.Values,
                vertexIds,
                (state, vertexId) =>
                {
                    state.RemoveVertex(vertexId);
                    dirty.Add(state);
                },
                (state, vertexId, cell) =>
                {
                    var embedding = GraphEmbeddingCodec.TryDecode(in cell, state.Descriptor.Dimensions);
                    if (!embedding.IsSuccess(out var components, out _))
                        return;

                    state.AddPosting(vertexId, components);
                    dirty.Add(state);
                });

            foreach (var state in dirty)
            {
                // HNSW without PQ is patched per changed vertex; with PQ, and IVF, which has no
                // incremental path here, the structures are rebuilt in full.
                if (state.Hnsw != null && state.Pq == null)
                    state.MaintainHnsw(vertexIds);
                else
                    state.RebuildAnnStructures();

                // The quantizer is retrained for every touched index whichever ANN path ran; this
                // is a no-op when the index has none.
                state.RebuildPq();
            }
        }
    }

    /// <summary>
    /// Resolves the state by its key and then runs the search that matches the index kind. All
    /// three entry points share TryResolve and SearchState.
    /// </summary>
    private static class Search
    {
        internal static Result<GraphVectorSearchResult> TrySearch(
            GraphLiveVectorIndexes host,
            string labelName,
            string propertyFieldName,
            ReadOnlySpan<float> query,
            int k)
        {
            ArgumentNullException.ThrowIfNull(host);

            var resolved = TryResolve(host, labelName, propertyFieldName, k);
            if (!resolved.IsSuccess(out var state, out var resolveError))
                return Result.Error<GraphVectorSearchResult>(resolveError);

            // The raw span must have exactly the registered dimension count; a mismatch is
            // returned as an error rather than searched.
            var validate = GraphEmbeddingCodec.TryValidateQuery(query, state.Descriptor.Dimensions);
            if (validate.IsError(out var validateError))
                return Result.Error<GraphVectorSearchResult>(validateError);

            return Result.Success(SearchState(state, query, k));
        }

        internal static Result<GraphVectorSearchResult> TrySearch(
            GraphLiveVectorIndexes host,
            string labelName,
            string propertyFieldName,
            in LorrovexCellValue queryEmbedding,
            int k)
        {
            ArgumentNullException.ThrowIfNull(host);

            var resolved = TryResolve(host, labelName, propertyFieldName, k);
            if (!resolved.IsSuccess(out var state, out var resolveError))
                return Result.Error<GraphVectorSearchResult>(resolveError);

            // Decodes the cell at the registered dimension count, so a fixed-size cell of another
            // length fails here.
            var decoded = GraphEmbeddingCodec.TryDecode(in queryEmbedding, state.Descriptor.Dimensions);
            if (!decoded.IsSuccess(out var query, out var decodeError))
                return Result.Error<GraphVectorSearchResult>(decodeError);

            return Result.Success(SearchState(state, query, k));
        }

        internal static Result<GraphVectorSearchResult> TrySearchSimilarToVertex(
            GraphLiveVectorIndexes host,
            string labelName,
            string propertyFieldName,
            ulong seedVertexId,
            int k)
        {
            ArgumentNullException.ThrowIfNull(host);

            var resolved = TryResolve(host, labelName, propertyFieldName, k);
            if (!resolved.IsSuccess(out var state, out var resolveError))
                return Result.Error<GraphVectorSearchResult>(resolveError);

            float[]? seed = null;
            // Linear scan for the first posting of the seed vertex, whose stored embedding becomes
            // the query.
            foreach (var (vertexId, embedding) in state.Postings)
            {
                if (vertexId == seedVertexId)
                {
                    seed = embedding;
                    break;
                }
            }

            if (seed == null)
            {
                return Result.Error<GraphVectorSearchResult>(GraphErrors.Vector(
                    $"Seed vertex {seedVertexId} has no embedding in '{labelName}.{propertyFieldName}'."));
            }

            // Asks for one extra hit because the seed's own embedding can appear in its results.
            // With k = 5, six hits are requested, the seed is skipped, and collection stops at
            // five. If the seed is absent, the first k hits are kept.
            var searched = SearchState(state, seed, k + 1);
            var filtered = new List<GraphVectorSearchHit>(k);
            foreach (var hit in searched.Hits)
            {
                if (hit.VertexId == seedVertexId)
                    continue;

                filtered.Add(hit);
                if (filtered.Count >= k)
                    break;
            }

            return Result.Success(new GraphVectorSearchResult(filtered));
        }

        /// <summary>
        /// k is checked before the key lookup, so an invalid k on an unregistered index reports the
        /// k error.
        /// </summary>
        private static Result<IndexState> TryResolve(
            GraphLiveVectorIndexes host,
            string labelName,
            string propertyFieldName,
            int k)
        {
            if (string.IsNullOrWhiteSpace(labelName) || string.IsNullOrWhiteSpace(propertyFieldName))
                return Result.Error<IndexState>(GraphErrors.Vector(
                    "Vector search requires label and property field."));

            if (k < 1)
                return Result.Error<IndexState>(GraphErrors.Vector("k must be ≥ 1."));

            var key = new GraphLabelPropertyIndexKey(labelName, propertyFieldName);
            if (!host._byKey.TryGetValue(key, out var state))
            {
                return Result.Error<IndexState>(GraphErrors.Vector(
                    $"No vector index registered for '{labelName}.{propertyFieldName}'."));
            }

            return Result.Success(state);
        }

        /// <summary>
        /// Dispatch order: HNSW, then IVF (with the residual flag from the descriptor), then
        /// quantizer-only search for an Exact index with PQ, and finally an exact scan.
        /// </summary>
        private static GraphVectorSearchResult SearchState(IndexState state, ReadOnlySpan<float> query, int k)
        {
            if (state.Descriptor.Kind == GraphVectorIndexKind.Hnsw && state.Hnsw != null)
            {
                var hits = state.Hnsw.Search(query, k, state.Pq);
                return new GraphVectorSearchResult(hits);
            }

            if (state.Descriptor.Kind == GraphVectorIndexKind.Ivf && state.Ivf != null)
            {
                var residual = state.Descriptor.Pq?.Residual == true;
                var hits = state.Ivf.Search(query, k, state.Pq, residual);
                return new GraphVectorSearchResult(hits);
            }

            if (state.Pq != null)
            {
                var hits = state.Pq.Search(query, k);
                return new GraphVectorSearchResult(hits);
            }

            // The exact path scores every posting with the registered metric and then keeps the
            // top k, so its cost grows with the number of postings.
            var scored = new List<(ulong VertexId, float Score)>(state.Postings.Count);
            foreach (var (vertexId, embedding) in state.Postings)
            {
                scored.Add((vertexId, GraphExactKnn.Score(state.Descriptor.Metric, query, embedding)));
            }

            return new GraphVectorSearchResult(GraphExactKnn.SelectTopK(scored, k));
        }
    }

    /// <summary>
    /// The interface exposes label, schema and field ordinal so the shared rebuild helper can find
    /// which vertices feed this index. The constructor fixes which structures exist: an Exact index
    /// has neither HNSW nor IVF.
    /// </summary>
    private sealed class IndexState : GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState
    {
        internal GraphVectorIndexDescriptor Descriptor { get; }

        string GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.LabelName => Descriptor.LabelName;

        internal GraphLabelPropertySchema LabelSchema { get; }

        internal ushort FieldOrdinal { get; }

        GraphLabelPropertySchema GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.LabelSchema => LabelSchema;

        ushort GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.FieldOrdinal => FieldOrdinal;

        /// <summary>
        /// Kept in insertion order. A vertex should appear at most once, which callers ensure by
        /// removing before adding.
        /// </summary>
        internal List<(ulong VertexId, float[] Embedding)> Postings { get; } = [];

        internal GraphHnswIndex? Hnsw { get; }

        internal GraphIvfIndex? Ivf { get; }

        internal GraphProductQuantizer? Pq { get; }

        internal IndexState(
            GraphVectorIndexDescriptor descriptor,
            GraphLabelPropertySchema labelSchema,
            ushort fieldOrdinal)
        {
            Descriptor = descriptor;
            LabelSchema = labelSchema;
            FieldOrdinal = fieldOrdinal;
            if (descriptor.Kind == GraphVectorIndexKind.Hnsw)
                Hnsw = new GraphHnswIndex(descriptor.Metric, descriptor.Hnsw ?? GraphHnswParameters.Default);
            else if (descriptor.Kind == GraphVectorIndexKind.Ivf)
                Ivf = new GraphIvfIndex(descriptor.Metric, descriptor.Ivf ?? GraphIvfParameters.Default);

            if (descriptor.Pq != null)
                Pq = new GraphProductQuantizer(descriptor.Metric, descriptor.Pq);
        }

        /// <summary>
        /// Empties the postings and every structure together, so no structure keeps entries for
        /// vertices that have been dropped.
        /// </summary>
        internal void ClearPostings()
        {
            Postings.Clear();
            Hnsw?.Clear();
            Ivf?.Clear();
            Pq?.Clear();
        }

        /// <summary>
        /// Removes every posting with this id but leaves the HNSW, IVF and quantizer structures
        /// untouched. A rebuild or MaintainHnsw must follow.
        /// </summary>
        internal void RemoveVertex(ulong vertexId)
            => Postings.RemoveAll(p => p.VertexId == vertexId);

        /// <summary>
        /// Does no duplicate check; adding the same vertex twice yields two postings.
        /// </summary>
        internal void AddPosting(ulong vertexId, float[] embedding)
            => Postings.Add((vertexId, embedding));

        /// <summary>
        /// For each id, removes the vertex from the graph and reinserts it if a posting still
        /// exists, using the first match. This covers both updated and deleted vertices, and ids
        /// with no posting in this index are only removed.
        /// </summary>
        internal void MaintainHnsw(IReadOnlyCollection<ulong> vertexIds)
        {
            if (Hnsw == null)
                return;

            foreach (var vertexId in vertexIds)
            {
                Hnsw.TryRemove(vertexId);
                for (var i = 0; i < Postings.Count; i++)
                {
                    if (Postings[i].VertexId == vertexId)
                    {
                        Hnsw.TryInsert(vertexId, Postings[i].Embedding);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds whichever structure the kind created; for an Exact index this does nothing.
        /// </summary>
        internal void RebuildAnnStructures()
        {
            Hnsw?.Build(Postings);
            Ivf?.Build(Postings);
        }

        /// <summary>
        /// Residual mode trains on the IVF index's residual postings, so the IVF index must already
        /// be built. The thrown case cannot occur for registered descriptors, because validation
        /// allows Residual only with the IVF kind.
        /// </summary>
        internal void RebuildPq()
        {
            if (Pq == null)
                return;

            if (Descriptor.Pq?.Residual == true)
            {
                if (Ivf == null)
                    throw new InvalidOperationException("Residual PQ requires an IVF index.");

                Pq.Build(Ivf.BuildResidualPostings());
            }
            else
            {
                Pq.Build(Postings);
            }
        }
    }
}
