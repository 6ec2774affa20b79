/*
 * Keeps one in-memory inverted index per label and property-field pair and answers token searches
 * against it. Registration resolves the field against the schema and accepts only UTF-8 string or
 * JSON wire types. Each index state holds postings sets, per-token term frequencies and per-vertex
 * token counts, all filled by tokenizing the cell text of matching vertices. Rebuild resets every
 * state and re-adds vertices from the engine, while MaintainVertices removes and re-adds only the
 * vertices it is given. Export writes postings in sorted order through the region codec;
 * TryHydrate restores those postings directly, whereas TryHydrateDescriptorsThenRebuild keeps only
 * the descriptors and rebuilds from the engine. Searches validate arguments, tokenize the query,
 * collect candidates by intersection or union, score them by matched-token count or BM25, and sort
 * by score with vertex id as tiebreak.
 */
using System.Collections.Immutable;
using System.Globalization;
using PelraNor;
using PelraNor.Format;
using PelraNor.Query;
using PelraNor.Schema;
using PelraNor.Storage;
using LorrovexWire;
using Robotico.Result;

namespace PelraNor.Text;

/// <summary>
/// Graph-scoped full-text index registry keyed by <c>(labelName, propertyFieldName)</c>.
/// </summary>
internal sealed class GraphLiveFullTextIndexes
{
    /// <summary>
    /// Registration, copying, persistence and upkeep of index contents; every method takes the
    /// owning registry as an explicit host and works on its _byKey map.
    /// </summary>
    private static class Lifecycle
    {
        /// <summary>
        /// Resolves the field first and checks the key second, and only then stores a fresh, empty
        /// IndexState, so a failed call leaves the map unchanged. The new index holds no postings
        /// until Rebuild or MaintainVertices fills it.
        /// </summary>
        internal static Result TryRegister(
            GraphLiveFullTextIndexes host,
            GraphFullTextIndexDescriptor descriptor,
            GraphSchemaRegistry schema)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(descriptor);
            ArgumentNullException.ThrowIfNull(schema);

            var resolvedResult = TryResolveRegistration(descriptor, schema);
            if (!resolvedResult.IsSuccess(out var resolved, out var resolvedError))
            {
                return Result.Error(resolvedError!);
            }

            // Keys are built from the descriptor's label and property names, the same shape
            // IsRegistered and TrySearch use for lookups.
            var key = new GraphLabelPropertyIndexKey(descriptor.LabelName, descriptor.PropertyFieldName);
            // Passing in whether the key already exists lets the shared helper report a duplicate
            // registration as an error, so an existing index is never overwritten here.
            var availableResult = GraphSpecializedIndexRegistration.TryEnsureKeyAvailable(
                host._byKey.ContainsKey(key),
                key,
                "Full-text",
                "MGR_FTS");
            if (availableResult.IsError(out var availableError))
            {
                return Result.Error(availableError!);
            }

            host._byKey[key] = new IndexState(descriptor, resolved.LabelSchema, resolved.FieldOrdinal);
            return Result.Success();
        }

        /// <summary>
        /// Copies only the descriptor, label schema and field ordinal into new IndexState objects.
        /// Postings, term frequencies and document lengths start empty in the clone, so its
        /// searches find nothing until it is rebuilt.
        /// </summary>
        internal static GraphLiveFullTextIndexes CloneDescriptors(GraphLiveFullTextIndexes host)
        {
            ArgumentNullException.ThrowIfNull(host);

            var clone = new GraphLiveFullTextIndexes();
            foreach (var state in host._byKey.Values)
            {
                clone._byKey[new GraphLabelPropertyIndexKey(state.Descriptor.LabelName, state.Descriptor.PropertyFieldName)]
                    = new IndexState(state.Descriptor, state.LabelSchema, state.FieldOrdinal);
            }

            return clone;
        }

        internal static Result<byte[]> TryExport(GraphLiveFullTextIndexes host)
        {
            ArgumentNullException.ThrowIfNull(host);

            // With nothing registered the export is an empty byte array and the codec is not
            // called.
            if (host._byKey.Count == 0)
            {
                return Result.Success(Array.Empty<byte>());
            }

            var coreIndexes = new List<GraphFullTextRegionCodec.IndexPostings>(host._byKey.Count);
            foreach (var state in host._byKey.Values)
            {
                // Within each index, tokens are ordered ordinally and vertex ids ascending, so the
                // encoded postings do not depend on dictionary enumeration order.
                var tokenOrder = state.TermFrequencies.Keys.ToList();
                tokenOrder.Sort(StringComparer.Ordinal);
                var tokens = ImmutableArray.CreateBuilder<GraphFullTextRegionCodec.TokenPosting>(tokenOrder.Count);
                foreach (var token in tokenOrder)
                {
                    var perVertex = state.TermFrequencies[token];
                    var vertexIds = perVertex.Keys.ToList();
                    vertexIds.Sort();
                    var vertexIdsBuilder = ImmutableArray.CreateBuilder<ulong>(vertexIds.Count);
                    // Parallel to the vertex id list: entry i is the occurrence count for vertex
                    // i. Counts come from AddDocument and are at least 1, so the uint cast keeps
                    // their value.
                    var frequencies = ImmutableArray.CreateBuilder<uint>(vertexIds.Count);
                    foreach (var vertexId in vertexIds)
                    {
                        vertexIdsBuilder.Add(vertexId);
                        frequencies.Add((uint)perVertex[vertexId]);
                    }
                    tokens.Add(new GraphFullTextRegionCodec.TokenPosting(
                        token,
                        vertexIdsBuilder.ToImmutable(),
                        frequencies.ToImmutable()));
                }
                // Document lengths are exported apart from the postings because BM25 needs the
                // token count of every indexed vertex, not only of those under one token.
                var documentIds = state.DocumentLengths.Keys.ToList();
                documentIds.Sort();
                var documentLengthsBuilder =
                    ImmutableArray.CreateBuilder<GraphFullTextRegionCodec.DocumentLength>(documentIds.Count);
                foreach (var vertexId in documentIds)
                {
                    documentLengthsBuilder.Add(new GraphFullTextRegionCodec.DocumentLength(vertexId, (uint)state.DocumentLengths[vertexId]));
                }

                coreIndexes.Add(new GraphFullTextRegionCodec.IndexPostings(
                    state.Descriptor,
                    tokens.ToImmutable(),
                    documentLengthsBuilder.ToImmutable()));
            }

            return GraphFullTextRegionCodec.TryEncode(coreIndexes);
        }

        /// <summary>
        /// Replaces all indexes with the decoded postings without reading the engine. A decode
        /// failure returns before the map is cleared, so existing indexes stay. Each descriptor is
        /// resolved again against the current schema; the first failure clears the map, so the host
        /// ends up either fully loaded or empty, and the message is rewrapped as a format error. A
        /// key that repeats in the region replaces the earlier state.
        /// </summary>
        internal static Result TryHydrate(
            GraphLiveFullTextIndexes host,
            GraphSchemaRegistry schema,
            ReadOnlySpan<byte> region)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(schema);

            var decodeResult = GraphFullTextRegionCodec.TryDecode(region);
            if (!decodeResult.IsSuccess(out var indexes, out var decodeError))
            {
                return Result.Error(decodeError!);
            }

            host._byKey.Clear();
            foreach (var index in indexes)
            {
                var resolvedResult = TryResolveRegistration(index.Descriptor, schema);
                if (!resolvedResult.IsSuccess(out var resolved, out var resolvedError))
                {
                    host._byKey.Clear();
                    return Result.Error(GraphErrors.Format(resolvedError!.Message));
                }

                var key = new GraphLabelPropertyIndexKey(index.Descriptor.LabelName, index.Descriptor.PropertyFieldName);
                var state = new IndexState(index.Descriptor, resolved.LabelSchema, resolved.FieldOrdinal);
                foreach (var documentLength in index.DocumentLengths)
                {
                    state.DocumentLengths[documentLength.VertexId] = (int)documentLength.TokenCount;
                }
                foreach (var token in index.Tokens)
                {
                    var tokenPostings = new Dictionary<ulong, int>();
                    var postingSet = new HashSet<ulong>();
                    // A default, uninitialized frequency array is treated as empty. Without
                    // frequencies every posting gets term frequency 1; for example, ids [5, 9]
                    // become 5→1 and 9→1.
                    var frequencies = token.TermFrequencies.IsDefault
                        ? ImmutableArray<uint>.Empty
                        : token.TermFrequencies;
                    for (var i = 0; i < token.VertexIds.Length; i++)
                    {
                        var vertexId = token.VertexIds[i];
                        var tf = frequencies.Length == 0 ? 1 : (int)frequencies[i];
                        tokenPostings[vertexId] = tf;
                        postingSet.Add(vertexId);
                    }
                    // Both token maps receive the same vertex set for the token, which keeps them
                    // in the agreement that RemoveDocument and the ranking code rely on.
                    state.TermFrequencies[token.Token] = tokenPostings;
                    state.Postings[token.Token] = postingSet;
                }

                host._byKey[key] = state;
            }

            return Result.Success();
        }

        /// <summary>
        /// Decodes the region only for its descriptors and registers each one through TryRegister,
        /// so schema and duplicate checks apply. The contents are then rebuilt from the engine
        /// rather than taken from the stored postings. The shared helper decides when to call the
        /// clear and rebuild delegates.
        /// </summary>
        internal static Result TryHydrateDescriptorsThenRebuild(
            GraphLiveFullTextIndexes host,
            GraphSchemaRegistry schema,
            ReadOnlySpan<byte> region,
            LiveGraphEngine engine)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(schema);
            ArgumentNullException.ThrowIfNull(engine);

            return GraphSpecializedIndexRegistration.TryHydrateDescriptorsThenRebuild(
                region,
                GraphFullTextRegionCodec.TryDecode,
                index => TryRegister(host, index.Descriptor, schema),
                host._byKey.Clear,
                () => Rebuild(host, engine));
        }

        /// <summary>
        /// Returns early when nothing is registered, which skips the engine scan. Otherwise the
        /// shared helper gets every state, a reset callback and a per-vertex add callback.
        /// </summary>
        internal static void Rebuild(GraphLiveFullTextIndexes host, LiveGraphEngine engine)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(engine);
            if (host._byKey.Count == 0)
            {
                return;
            }

            GraphLiveSpecializedIndexRebuild.RebuildMatchingVertices(
                engine,
                host._byKey.Values,
                state => state.Clear(),
                (state, vertexId, cell) =>
                {
                    // Extraction fails only for wire types other than UTF-8 string and JSON; such
                    // a vertex is left out of the index and no error is raised.
                    var textResult = Search.TryExtractText(in cell);
                    if (!textResult.IsSuccess(out var text, out _))
                    {
                        return;
                    }

                    state.AddDocument(vertexId, text!);
                });

        }

        /// <summary>
        /// Updates only the listed vertices. AddDocument alone overwrites just the tokens present
        /// in the new text, so the remove callback is what drops tokens a vertex no longer
        /// contains.
        /// </summary>
        internal static void MaintainVertices(
            GraphLiveFullTextIndexes host,
            LiveGraphEngine engine,
            IReadOnlyCollection<ulong> vertexIds)
        {
            ArgumentNullException.ThrowIfNull(host);
            ArgumentNullException.ThrowIfNull(engine);
            ArgumentNullException.ThrowIfNull(vertexIds);

            GraphLiveSpecializedIndexRebuild.MaintainMatchingVertices(
                engine,
                host._byKey.Values,
                vertexIds,
                (state, vertexId) => state.RemoveDocument(vertexId),
                (state, vertexId, cell) =>
                {
                    var textResult = Search.TryExtractText(in cell);
                    if (!textResult.IsSuccess(out var text, out _))
                    {
                        return;
                    }

                    state.AddDocument(vertexId, text!);
                });
        }
        /// <summary>
        /// Used by both TryRegister and TryHydrate. It finds the label schema and field ordinal,
        /// wraps lookup failures as full-text errors, and then admits only UTF-8 string and JSON
        /// fields.
        /// </summary>
        private static Result<ResolvedRegistration> TryResolveRegistration(
            GraphFullTextIndexDescriptor descriptor,
            GraphSchemaRegistry schema)
        {
            var schemaResult = GraphSpecializedIndexSchema.TryResolveLabelField(
                schema,
                descriptor.LabelName,
                descriptor.PropertyFieldName,
                static message => GraphErrors.Fts(message));
            if (!schemaResult.IsSuccess(out var resolvedField, out var schemaError))
            {
                return Result.Error<ResolvedRegistration>(schemaError!);
            }

            var (labelSchema, fieldOrdinal) = resolvedField;
            // The ordinal indexes the label's property-type field list, and the field's wire type
            // decides eligibility.
            var wireType = labelSchema.PropertyType.Fields[fieldOrdinal].WireType;
            switch (wireType)
            {
                case LorrovexWireType.Utf8String:
                case LorrovexWireType.Json:
                    return Result.Success(new ResolvedRegistration(labelSchema, fieldOrdinal));

                default:
                    return Result.Error<ResolvedRegistration>(GraphErrors.Fts($"Field '{descriptor.PropertyFieldName}' wire type '{wireType}' is not full-text eligible."));
            }
        }

    }

    /// <summary>
    /// Read-only queries over a host's index states.
    /// </summary>
    private static class Search
    {
        /// <summary>
        /// Validates the same arguments as TrySearch and never reads postings. The query token
        /// check comes before the registration check, so an unregistered pair with an empty query
        /// is an error here, while TrySearch reports the missing index. An unregistered pair gives
        /// a single node that allows a fallback scan.
        /// </summary>
        internal static Result<GraphExplainPlan> TryExplain(
            GraphLiveFullTextIndexes host,
            string labelName,
            string propertyFieldName,
            string query,
            int limit,
            GraphFullTextMatchMode matchMode,
            GraphFullTextRanking ranking,
            GraphBm25Parameters? bm25)
        {
            ArgumentNullException.ThrowIfNull(host);
            var validateResult = TryValidateSearchArgs(labelName, propertyFieldName, limit, matchMode, ranking, bm25);
            if (validateResult.IsError(out var validateError))
            {
                return Result.Error<GraphExplainPlan>(validateError!);
            }

            var tokens = GraphFullTextTokenizer.Tokenize(query ?? string.Empty);
            if (tokens.Count == 0)
            {
                return Result.Error<GraphExplainPlan>(GraphErrors.Fts("Full-text query produced no tokens."));
            }

            if (!host.IsRegistered(labelName, propertyFieldName))
            {
                return Result.Success(new GraphExplainPlan(
                [
                    new GraphExplainNode(
                        "FullTextMissingIndex",
                        $"No full-text index for '{labelName}.{propertyFieldName}'",
                        AllowsFallbackScan: true)
                ]));
            }

            var effectiveBm25 = bm25 ?? GraphBm25Parameters.Default;
            // The invariant culture keeps the detail text stable across locales, for example a
            // decimal point rather than a comma in k1 and b.
            var detail = string.Create(CultureInfo.InvariantCulture, $"{labelName}.{propertyFieldName} match={matchMode} ranking={ranking} tokens={tokens.Count} limit={limit}");
            if (ranking == GraphFullTextRanking.Bm25)
            {
                detail = string.Create(CultureInfo.InvariantCulture, $"{detail} k1={effectiveBm25.K1} b={effectiveBm25.B}");
            }

            return Result.Success(new GraphExplainPlan(
            [
                new GraphExplainNode(
                    "FullTextIndexSeek",
                    detail,
                    AllowsFallbackScan: false)
            ]));
        }

        /// <summary>
        /// Order of steps: validate, look up the index, tokenize, collect candidates, rank, then
        /// sort and truncate. Unlike TryExplain, a missing index is an error here. An empty
        /// candidate set returns an empty result without ranking.
        /// </summary>
        internal static Result<GraphFullTextSearchResult> TrySearch(
            GraphLiveFullTextIndexes host,
            string labelName,
            string propertyFieldName,
            string query,
            int limit,
            GraphFullTextMatchMode matchMode,
            GraphFullTextRanking ranking,
            GraphBm25Parameters? bm25)
        {
            ArgumentNullException.ThrowIfNull(host);
            var validateResult = TryValidateSearchArgs(labelName, propertyFieldName, limit, matchMode, ranking, bm25);
            if (validateResult.IsError(out var validateError))
            {
                return Result.Error<GraphFullTextSearchResult>(validateError!);
            }

            var parameters = bm25 ?? GraphBm25Parameters.Default;
            if (!host._byKey.TryGetValue(new GraphLabelPropertyIndexKey(labelName, propertyFieldName), out var state))
            {
                return Result.Error<GraphFullTextSearchResult>(GraphErrors.Fts($"No full-text index registered for '{labelName}.{propertyFieldName}'."));
            }

            var tokens = GraphFullTextTokenizer.Tokenize(query ?? string.Empty);
            if (tokens.Count == 0)
            {
                return Result.Error<GraphFullTextSearchResult>(GraphErrors.Fts("Full-text query produced no tokens."));
            }

            var candidates = CollectCandidates(state, tokens, matchMode);
            if (candidates.Count == 0)
            {
                return Result.Success(new GraphFullTextSearchResult(Array.Empty<GraphFullTextSearchHit>()));
            }

            var ranked = RankCandidates(state, candidates, tokens, ranking, parameters);
            return Result.Success(ToSearchResult(ranked, limit));
        }

        /// <summary>
        /// For AllTokens, a token with no postings ends the search with an empty set at once.
        /// Otherwise the sets are intersected; for example, a→{1,2,3} and b→{2,3,4} give {2,3}. For
        /// AnyToken, the sets of the known tokens are united and unknown tokens are ignored.
        /// </summary>
        private static HashSet<ulong> CollectCandidates(IndexState state, List<string> tokens, GraphFullTextMatchMode matchMode)
        {
            if (matchMode == GraphFullTextMatchMode.AllTokens)
            {
                HashSet<ulong>? intersection = null;
                foreach (var token in tokens)
                {
                    if (!state.Postings.TryGetValue(token, out var set))
                    {
                        return [];
                    }

                    if (intersection is null)
                    {
                        // The copy is required, because IntersectWith on the stored set would
                        // delete vertices from the index itself.
                        intersection = new HashSet<ulong>(set);
                        continue;
                    }

                    intersection.IntersectWith(set);
                }

                // An intersection that has emptied out is returned as a new empty set.
                return intersection is { Count: > 0 } ? intersection : [];
            }

            var union = new HashSet<ulong>();
            foreach (var token in tokens)
            {
                if (state.Postings.TryGetValue(token, out var set))
                {
                    union.UnionWith(set);
                }
            }

            return union;
        }

        /// <summary>
        /// TokenCount scores each candidate by how many query tokens have it in their postings.
        /// Repeated query tokens count each time, so query tokens [x, x, y] against a vertex
        /// holding only x score 2. BM25 likewise adds one term score per matching query token.
        /// </summary>
        private static List<(ulong VertexId, float Score)> RankCandidates(
            IndexState state,
            HashSet<ulong> candidates,
            List<string> tokens,
            GraphFullTextRanking ranking,
            GraphBm25Parameters bm25Parameters)
        {
            var ranked = new List<(ulong VertexId, float Score)>(candidates.Count);
            if (ranking == GraphFullTextRanking.Bm25)
            {
                // N is the number of indexed vertices, and the average length is the mean of their
                // token counts. Each token's document frequency is the number of vertices whose
                // term-frequency entry holds it.
                var collectionDocumentCount = state.DocumentLengths.Count;
                // The zero guard avoids calling Average on an empty sequence, which would throw.
                var averageDocumentLength = collectionDocumentCount == 0
                    ? 0d
                    : state.DocumentLengths.Values.Average();
                foreach (var vertexId in candidates)
                {
                    var score = 0f;
                    // A candidate without a recorded length is scored as if its length were 1.
                    var documentLength = state.DocumentLengths.TryGetValue(vertexId, out var length)
                        ? length
                        : 1;
                    foreach (var token in tokens)
                    {
                        if (state.TermFrequencies.TryGetValue(token, out var tokenPostings) &&
                            tokenPostings.TryGetValue(vertexId, out var tf))
                        {
                            var documentFrequency = tokenPostings.Count;
                            var idf = GraphBm25.Idf(collectionDocumentCount, documentFrequency);
                            score += GraphBm25.TermScore(idf, tf, documentLength, averageDocumentLength, bm25Parameters);
                        }
                    }

                    ranked.Add((vertexId, score));
                }

                return ranked;
            }

            foreach (var vertexId in candidates)
            {
                var matched = 0;
                foreach (var token in tokens)
                {
                    if (state.Postings.TryGetValue(token, out var set) && set.Contains(vertexId))
                    {
                        matched++;
                    }
                }

                ranked.Add((vertexId, matched));
            }

            return ranked;
        }

        /// <summary>
        /// Sorts by score from high to low and breaks ties by ascending vertex id, so the order is
        /// deterministic. For example, (7, 2.0), (3, 2.0), (5, 3.0) become 5, 3, 7. At most limit
        /// hits are kept.
        /// </summary>
        private static GraphFullTextSearchResult ToSearchResult(List<(ulong VertexId, float Score)> ranked, int limit)
        {
            ranked.Sort((a, b) =>
            {
                var cmp = b.Score.CompareTo(a.Score);
                return cmp != 0 ? cmp : a.VertexId.CompareTo(b.VertexId);
            });

            var take = Math.Min(limit, ranked.Count);
            var hits = new List<GraphFullTextSearchHit>(take);
            for (var i = 0; i < take; i++)
            {
                hits.Add(new GraphFullTextSearchHit(ranked[i].VertexId, ranked[i].Score));
            }

            return new GraphFullTextSearchResult(hits);
        }

        /// <summary>
        /// Admits the same two wire types as TryResolveRegistration; it is shared by Rebuild and
        /// MaintainVertices to turn a cell into the document text.
        /// </summary>
        internal static Result<string> TryExtractText(in LorrovexCellValue cell)
        {
            if (cell.WireType == LorrovexWireType.Utf8String)
            {
                return Result.Success(cell.GetUtf8String());
            }

            if (cell.WireType == LorrovexWireType.Json)
            {
                return Result.Success(cell.GetJsonUtf8String());
            }

            return Result.Error<string>(GraphErrors.Fts($"Wire type '{cell.WireType}' is not full-text eligible."));
        }


        /// <summary>
        /// Rejects blank names, a limit below 1, and any match mode or ranking outside the two
        /// supported values, such as an out-of-range integer cast to the enum. BM25 parameters are
        /// checked only when BM25 is chosen, and a null value falls back to the defaults. k1 = 0, b
        /// = 0 and b = 1 are accepted.
        /// </summary>
        private static Result TryValidateSearchArgs(
            string labelName,
            string propertyFieldName,
            int limit,
            GraphFullTextMatchMode matchMode,
            GraphFullTextRanking ranking,
            GraphBm25Parameters? bm25)
        {
            if (string.IsNullOrWhiteSpace(labelName) || string.IsNullOrWhiteSpace(propertyFieldName))
            {
                return Result.Error(GraphErrors.Fts("Full-text search requires label and property field."));
            }

            if (limit < 1)
            {
                // A limit of at least 1 means any non-empty candidate set yields at least one hit.
                return Result.Error(GraphErrors.Fts("limit must be ≥ 1."));
            }

            if (matchMode is not (GraphFullTextMatchMode.AllTokens or GraphFullTextMatchMode.AnyToken))
            {
                return Result.Error(GraphErrors.Fts($"Unsupported full-text match mode '{matchMode}'."));
            }

            if (ranking is not (GraphFullTextRanking.TokenCount or GraphFullTextRanking.Bm25))
            {
                return Result.Error(GraphErrors.Fts($"Unsupported full-text ranking '{ranking}'."));
            }

            if (ranking == GraphFullTextRanking.Bm25)
            {
                var parameters = bm25 ?? GraphBm25Parameters.Default;
                if (parameters.K1 < 0f)
                {
                    return Result.Error(GraphErrors.Fts("BM25 k1 must be ≥ 0."));
                }

                if (parameters.B is < 0f or > 1f)
                {
                    return Result.Error(GraphErrors.Fts("BM25 b must be in [0, 1]."));
                }
            }

            return Result.Success();
        }
    }

    /// <summary>
    /// The label schema and field ordinal found for a descriptor, used to build its IndexState.
    /// </summary>
    private readonly record struct ResolvedRegistration(GraphLabelPropertySchema LabelSchema, ushort FieldOrdinal);

    /// <summary>
    /// Postings maps each token to the vertices containing it, TermFrequencies maps each token to
    /// per-vertex occurrence counts, and DocumentLengths maps each vertex to its total token count.
    /// AddDocument and RemoveDocument keep both token maps on the same keys. The ordinal comparer
    /// makes token matching exact and culture-independent.
    /// </summary>
    private sealed class IndexState(
        GraphFullTextIndexDescriptor descriptor,
        GraphLabelPropertySchema labelSchema,
        ushort fieldOrdinal) : GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState
    {
        internal GraphFullTextIndexDescriptor Descriptor { get; } = descriptor;
        /// <summary>
        /// These explicit interface members expose the label, schema and ordinal to the shared
        /// rebuild helper.
        /// </summary>
        string GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.LabelName => Descriptor.LabelName;
        internal GraphLabelPropertySchema LabelSchema { get; } = labelSchema;
        internal ushort FieldOrdinal { get; } = fieldOrdinal;
        GraphLabelPropertySchema GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.LabelSchema => LabelSchema;
        ushort GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.FieldOrdinal => FieldOrdinal;
        internal Dictionary<string, HashSet<ulong>> Postings { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, Dictionary<ulong, int>> TermFrequencies { get; } = new(StringComparer.Ordinal);
        internal Dictionary<ulong, int> DocumentLengths { get; } = new();

        internal void Clear()
        {
            Postings.Clear();
            TermFrequencies.Clear();
            DocumentLengths.Clear();
        }

        /// <summary>
        /// A vertex with no recorded length is treated as not indexed, and the method returns
        /// without scanning. Otherwise every token in the vocabulary is visited, and tokens left
        /// with no vertices are dropped from both maps.
        /// </summary>
        internal void RemoveDocument(ulong vertexId)
        {
            if (!DocumentLengths.Remove(vertexId))
            {
                return;
            }

            // Emptied tokens are collected first and removed after the loop, because removing
            // dictionary entries during enumeration throws.
            var emptyTokens = new List<string>();
            foreach (var (token, vertices) in Postings)
            {
                if (vertices.Remove(vertexId) && vertices.Count == 0)
                {
                    emptyTokens.Add(token);
                }
            }

            foreach (var token in emptyTokens)
            {
                Postings.Remove(token);
            }

            // The list is reused for the second map after its first contents are applied.
            emptyTokens.Clear();
            foreach (var (token, tokenPostings) in TermFrequencies)
            {
                if (tokenPostings.Remove(vertexId) && tokenPostings.Count == 0)
                {
                    emptyTokens.Add(token);
                }
            }

            foreach (var token in emptyTokens)
            {
                TermFrequencies.Remove(token);
            }
        }

        /// <summary>
        /// An empty token list returns without changes, so the vertex's existing entries stay as
        /// they were. Otherwise occurrences are counted per token; for example, tokens [a, b, a]
        /// give length 3, a→2 and b→1. Tokens absent from the text are not removed here.
        /// </summary>
        internal void AddDocument(ulong vertexId, string document)
        {
            var tokens = GraphFullTextTokenizer.Tokenize(document);
            if (tokens.Count == 0)
            {
                return;
            }

            DocumentLengths[vertexId] = tokens.Count;

            var termCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var token in tokens)
            {
                termCounts[token] = termCounts.TryGetValue(token, out var count) ? count + 1 : 1;
            }

            foreach (var (token, termFrequency) in termCounts)
            {
                if (!Postings.TryGetValue(token, out var set))
                {
                    set = [];
                    Postings[token] = set;
                }

                set.Add(vertexId);

                if (!TermFrequencies.TryGetValue(token, out var tokenPostings))
                {
                    tokenPostings = new Dictionary<ulong, int>();
                    TermFrequencies[token] = tokenPostings;
                }

                tokenPostings[vertexId] = termFrequency;
            }
        }
    }

    /// <summary>
    /// The single map of registered indexes that Lifecycle and Search reach through the host
    /// parameter.
    /// </summary>
    private readonly Dictionary<GraphLabelPropertyIndexKey, IndexState> _byKey = new();

    internal bool IsRegistered(string labelName, string propertyFieldName) =>
        _byKey.ContainsKey(new GraphLabelPropertyIndexKey(labelName, propertyFieldName));

    /// <summary>
    /// The instance members below forward to Lifecycle or Search, passing this registry as the
    /// host.
    /// </summary>
    internal Result TryRegister(GraphFullTextIndexDescriptor descriptor, GraphSchemaRegistry schema) =>
        GraphLiveFullTextIndexes.Lifecycle.TryRegister(this, descriptor, schema);

    internal GraphLiveFullTextIndexes CloneDescriptors() => GraphLiveFullTextIndexes.Lifecycle.CloneDescriptors(this);

    internal Result<byte[]> TryExport() => GraphLiveFullTextIndexes.Lifecycle.TryExport(this);

    internal Result TryHydrate(GraphSchemaRegistry schema, ReadOnlySpan<byte> region) => GraphLiveFullTextIndexes.Lifecycle.TryHydrate(this, schema, region);

    internal Result TryHydrateDescriptorsThenRebuild(GraphSchemaRegistry schema, ReadOnlySpan<byte> region, LiveGraphEngine engine) =>
        GraphLiveFullTextIndexes.Lifecycle.TryHydrateDescriptorsThenRebuild(this, schema, region, engine);

    internal void Rebuild(LiveGraphEngine engine) => GraphLiveFullTextIndexes.Lifecycle.Rebuild(this, engine);

    internal void MaintainVertices(LiveGraphEngine engine, IReadOnlyCollection<ulong> vertexIds) =>
        GraphLiveFullTextIndexes.Lifecycle.MaintainVertices(this, engine, vertexIds);

    /// <summary>
    /// By default, all tokens must match, hits are ranked by matched-token count, and BM25
    /// parameters fall back to the defaults when null.
    /// </summary>
    internal Result<GraphExplainPlan> TryExplain(
        string labelName,
        string propertyFieldName,
        string query,
        int limit,
        GraphFullTextMatchMode matchMode = GraphFullTextMatchMode.AllTokens,
        GraphFullTextRanking ranking = GraphFullTextRanking.TokenCount,
        GraphBm25Parameters? bm25 = null)
        => GraphLiveFullTextIndexes.Search.TryExplain(this, labelName, propertyFieldName, query, limit, matchMode, ranking, bm25);

    internal Result<GraphFullTextSearchResult> TrySearch(
        string labelName,
        string propertyFieldName,
        string query,
        int limit,
        GraphFullTextMatchMode matchMode = GraphFullTextMatchMode.AllTokens,
        GraphFullTextRanking ranking = GraphFullTextRanking.TokenCount,
        GraphBm25Parameters? bm25 = null)
        => GraphLiveFullTextIndexes.Search.TrySearch(this, labelName, propertyFieldName, query, limit, matchMode, ranking, bm25);
}
