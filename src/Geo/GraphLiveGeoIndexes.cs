/*
 * Keeps, for each registered label and property field, an in-memory map from vertex id to the
 * bounding envelope of that vertex's geo cell, plus the parsed geometry when the cell holds one,
 * and answers spatial queries over it. Registration checks the field against the schema and needs
 * a geo-eligible wire type; Rebuild and MaintainVertices then fill the map from engine cells
 * through Search.TryExtractGeo. TryExport writes every index through GraphGeoRegionCodec with
 * geometries as WKB, and TryHydrate reads such a region back, leaving the map empty if any index
 * fails. A search validates its arguments, takes the bbox-only or the precise path according to
 * the predicate, scans every posting of one index and returns hits sorted by vertex id and cut to
 * the limit. All of this works on the shared _byKey map, so an index that is registered but not
 * yet rebuilt answers with zero hits.
 */
using System.Collections.Immutable;
using System.Globalization;
using Robotico.Result;
using Robotico.Result.Errors;
using PelraNor.Format;
using LorrovexWire;
using PelraNor.Query;
using PelraNor.Schema;
using PelraNor.Storage;
using NetTopologySuite.Geometries;

namespace PelraNor.Geo;

/// <summary>
/// Live in-memory geo indexes.
/// </summary>
internal sealed class GraphLiveGeoIndexes
{
	/// <summary>Curve densify detail when materializing curve geometries for indexing.</summary>
	private const int CurveDensifySegmentsPerArc = 8;

	/// <summary>
	/// One IndexState per label name and property field name pair; TryRegister rejects a second
	/// registration for the same pair, while hydration overwrites.
	/// </summary>
	private readonly Dictionary<GraphLabelPropertyIndexKey, IndexState> _byKey = [];

	/// <summary>
	/// One static factory builds every rectangle polygon made by EnvelopeToPolygon.
	/// </summary>
	private static readonly GeometryFactory GeometryFactory = new();

	/// <summary>
	/// Checks only that the key exists, not that any postings have been loaded for it.
	/// </summary>
	internal bool IsRegistered(string labelName, string propertyFieldName)
		=> _byKey.ContainsKey(new GraphLabelPropertyIndexKey(labelName, propertyFieldName));

	internal Result TryRegister(GraphGeoIndexDescriptor descriptor, GraphSchemaRegistry schema)
		=> GraphLiveGeoIndexes.Lifecycle.TryRegister(this, descriptor, schema);

	/// <summary>
	/// The clone shares the descriptors and schema references but starts with empty postings,
	/// because each IndexState makes its own new dictionary.
	/// </summary>
	internal GraphLiveGeoIndexes CloneDescriptors()
		=> GraphLiveGeoIndexes.Lifecycle.CloneDescriptors(this);

	internal Result<byte[]> TryExport()
		=> GraphLiveGeoIndexes.Lifecycle.TryExport(this);

	internal Result TryHydrate(GraphSchemaRegistry schema, ReadOnlySpan<byte> region)
		=> GraphLiveGeoIndexes.Lifecycle.TryHydrate(this, schema, region);

	/// <summary>
	/// The callbacks passed here use only each decoded descriptor, so postings come from a fresh
	/// Rebuild against the engine rather than from the stored envelopes.
	/// </summary>
	internal Result TryHydrateDescriptorsThenRebuild(
		GraphSchemaRegistry schema,
		ReadOnlySpan<byte> region,
		LiveGraphEngine engine)
		=> GraphLiveGeoIndexes.Lifecycle.TryHydrateDescriptorsThenRebuild(this, schema, region, engine);

	internal void Rebuild(LiveGraphEngine engine)
		=> GraphLiveGeoIndexes.Lifecycle.Rebuild(this, engine);

	internal void MaintainVertices(LiveGraphEngine engine, IReadOnlyCollection<ulong> vertexIds)
		=> GraphLiveGeoIndexes.Lifecycle.MaintainVertices(this, engine, vertexIds);

	/// <summary>
	/// Explain overloads never read postings; they validate the arguments and report whether an
	/// index exists.
	/// </summary>
	internal Result<GraphExplainPlan> TryExplain(
		string labelName,
		string propertyFieldName,
		LorrovexEnvelope queryBbox,
		GraphGeoBboxPredicate predicate,
		int limit)
		=> GraphLiveGeoIndexes.Search.TryExplain(this, labelName, propertyFieldName, queryBbox, predicate, limit);

	internal Result<GraphExplainPlan> TryExplain(
		string labelName,
		string propertyFieldName,
		ReadOnlySpan<byte> queryWkb,
		GraphGeoBboxPredicate predicate,
		int limit)
		=> GraphLiveGeoIndexes.Search.TryExplain(this, labelName, propertyFieldName, queryWkb, predicate, limit);

	/// <summary>
	/// Both search overloads choose between a bbox-only scan and exact NTS predicates according to
	/// the predicate value.
	/// </summary>
	internal Result<GraphGeoSearchResult> TrySearch(
		string labelName,
		string propertyFieldName,
		LorrovexEnvelope queryBbox,
		GraphGeoBboxPredicate predicate,
		int limit)
		=> GraphLiveGeoIndexes.Search.TrySearch(this, labelName, propertyFieldName, queryBbox, predicate, limit);

	internal Result<GraphGeoSearchResult> TrySearch(
		string labelName,
		string propertyFieldName,
		ReadOnlySpan<byte> queryWkb,
		GraphGeoBboxPredicate predicate,
		int limit)
		=> GraphLiveGeoIndexes.Search.TrySearch(this, labelName, propertyFieldName, queryWkb, predicate, limit);

	private static class Lifecycle
	{
		/// <summary>
		/// The schema is resolved before the duplicate check, so a bad field is reported even when
		/// the key is already taken.
		/// </summary>
		internal static Result TryRegister(
			GraphLiveGeoIndexes host,
			GraphGeoIndexDescriptor descriptor,
			GraphSchemaRegistry schema)
		{
			ArgumentNullException.ThrowIfNull(host);
			ArgumentNullException.ThrowIfNull(descriptor);
			ArgumentNullException.ThrowIfNull(schema);

			Result<ResolvedRegistration> resolved = TryResolveRegistration(descriptor, schema);
			if (!resolved.IsSuccess(out ResolvedRegistration registration, out IError? error))
			{
				return Result.Error(error!);
			}

			GraphLabelPropertyIndexKey key = new(descriptor.LabelName, descriptor.PropertyFieldName);
			Result keyAvailable = GraphSpecializedIndexRegistration.TryEnsureKeyAvailable(
				host._byKey.ContainsKey(key),
				key,
				"Geo",
				"MGR_GEO");
			if (keyAvailable.IsError(out IError? duplicate))
			{
				return Result.Error(duplicate!);
			}

			// The new index has no postings until Rebuild or MaintainVertices reads vertex cells
			// into it.
			host._byKey[key] = new IndexState(descriptor, registration.LabelSchema, registration.FieldOrdinal);
			return Result.Success();
		}

		internal static GraphLiveGeoIndexes CloneDescriptors(GraphLiveGeoIndexes host)
		{
			ArgumentNullException.ThrowIfNull(host);
			GraphLiveGeoIndexes clone = new();
			foreach (IndexState state in host._byKey.Values)
			{
				clone._byKey[new GraphLabelPropertyIndexKey(
					state.Descriptor.LabelName,
					state.Descriptor.PropertyFieldName)] = new IndexState(
					state.Descriptor,
					state.LabelSchema,
					state.FieldOrdinal);
			}

			return clone;
		}

		/// <summary>
		/// Postings are written in ascending vertex id order, so the same contents give the same
		/// bytes. For example, vertices 9, 3 and 5 are written as 3, 5, 9. Indexes themselves
		/// follow the dictionary's enumeration order.
		/// </summary>
		internal static Result<byte[]> TryExport(GraphLiveGeoIndexes host)
		{
			ArgumentNullException.ThrowIfNull(host);
			// With nothing registered, the region is empty, and no codec call is made.
			if (host._byKey.Count == 0)
			{
				return Result.Success(Array.Empty<byte>());
			}

			List<GraphGeoRegionCodec.IndexPostings> indexes = new(host._byKey.Count);
			foreach (IndexState state in host._byKey.Values)
			{
				List<ulong> sortedIds = [.. state.Postings.Keys];
				sortedIds.Sort();
				ImmutableArray<GraphGeoRegionCodec.VertexEnvelope>.Builder builder = ImmutableArray.CreateBuilder<GraphGeoRegionCodec.VertexEnvelope>(sortedIds.Count);
				foreach (ulong vertexId in sortedIds)
				{
					GeoPosting posting = state.Postings[vertexId];
					ImmutableArray<byte> geometryWkb = ImmutableArray<byte>.Empty;
					// A posting taken from an Envelope cell has no geometry and is written with an
					// empty WKB array.
					if (posting.Geometry is not null)
					{
						Result<byte[]> wkbResult = LorrovexNtsGeometryWkb.TryWriteWkb(posting.Geometry);
						if (!wkbResult.IsSuccess(out byte[]? wkb, out IError? wkbError))
						{
							// A single geometry that cannot be written fails the whole export, and
							// the lists built so far are dropped.
							return Result.Error<byte[]>(PelraNor.GraphErrors.Format(wkbError!.Message));
						}

						geometryWkb = [.. wkb];
					}

					builder.Add(new GraphGeoRegionCodec.VertexEnvelope(vertexId, posting.Envelope, geometryWkb));
				}

				indexes.Add(new GraphGeoRegionCodec.IndexPostings(state.Descriptor, builder.ToImmutable()));
			}

			return GraphGeoRegionCodec.TryEncode(indexes);
		}

		/// <summary>
		/// The region is decoded before the map is touched, so a malformed region leaves the
		/// current indexes as they were. After that, every failure clears the map. If the second of
		/// two indexes fails schema resolution, the map ends empty instead of holding only the
		/// first.
		/// </summary>
		internal static Result TryHydrate(GraphLiveGeoIndexes host, GraphSchemaRegistry schema, ReadOnlySpan<byte> region)
		{
			ArgumentNullException.ThrowIfNull(host);
			ArgumentNullException.ThrowIfNull(schema);
			Result<ImmutableArray<GraphGeoRegionCodec.IndexPostings>> decoded = GraphGeoRegionCodec.TryDecode(region);
			if (!decoded.IsSuccess(out ImmutableArray<GraphGeoRegionCodec.IndexPostings> indexes, out IError? error))
			{
				return Result.Error(error!);
			}

			host._byKey.Clear();
			foreach (GraphGeoRegionCodec.IndexPostings index in indexes)
			{
				// Stored descriptors are checked again against the current schema, so a field that
				// was removed or had its type changed fails hydration.
				Result<ResolvedRegistration> resolved = TryResolveRegistration(index.Descriptor, schema);
				if (!resolved.IsSuccess(out ResolvedRegistration registration, out IError? registrationError))
				{
					host._byKey.Clear();
					return Result.Error(PelraNor.GraphErrors.Format(registrationError!.Message));
				}

				GraphLabelPropertyIndexKey key = new(index.Descriptor.LabelName, index.Descriptor.PropertyFieldName);
				IndexState state = new(index.Descriptor, registration.LabelSchema, registration.FieldOrdinal);

				foreach (GraphGeoRegionCodec.VertexEnvelope envelope in index.Envelopes)
				{
					Geometry? geometry = null;
					// A default ImmutableArray throws on Length, so it is treated as empty. An
					// empty WKB restores an envelope-only posting with a null geometry.
					ImmutableArray<byte> wkb = envelope.GeometryWkb.IsDefault ? ImmutableArray<byte>.Empty : envelope.GeometryWkb;
					if (wkb.Length > 0)
					{
						Result<Geometry> readResult = LorrovexNtsGeometryWkb.TryReadWkb(wkb.AsSpan());
						if (!readResult.IsSuccess(out geometry, out IError? readError))
						{
							host._byKey.Clear();
							return Result.Error(PelraNor.GraphErrors.Format(readError!.Message));
						}
					}

					// If the region repeats a vertex id, the later entry replaces the earlier one.
					state.AddPosting(envelope.VertexId, envelope.Envelope, geometry);
				}

				// If the region repeats a key, the later index replaces the earlier one without an
				// error.
				host._byKey[key] = state;
			}

			return Result.Success();
		}

		internal static Result TryHydrateDescriptorsThenRebuild(
			GraphLiveGeoIndexes host,
			GraphSchemaRegistry schema,
			ReadOnlySpan<byte> region,
			LiveGraphEngine engine)
		{
			ArgumentNullException.ThrowIfNull(host);
			ArgumentNullException.ThrowIfNull(schema);
			ArgumentNullException.ThrowIfNull(engine);

			return GraphSpecializedIndexRegistration.TryHydrateDescriptorsThenRebuild(
				region,
				GraphGeoRegionCodec.TryDecode,
				index => TryRegister(host, index.Descriptor, schema),
				host._byKey.Clear,
				() => Rebuild(host, engine));
		}

		/// <summary>
		/// With no indexes, the engine is not scanned at all. The first callback empties each state
		/// before matching vertices are added again.
		/// </summary>
		internal static void Rebuild(GraphLiveGeoIndexes host, LiveGraphEngine engine)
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
				static state => state.Clear(),
				static (state, vertexId, cell) =>
				{
					// A cell whose geometry cannot be extracted is skipped without an error, so
					// that vertex has no posting and can never be a hit.
					Result<ExtractedGeo> extracted = Search.TryExtractGeo(cell);
					if (!extracted.IsSuccess(out ExtractedGeo value, out _))
					{
						return;
					}

					state.AddPosting(vertexId, value.Envelope, value.Geometry);
				});
		}

		/// <summary>
		/// For the given vertex ids, the remove callback drops the old posting, and the add
		/// callback puts it back only when the current cell extracts. A vertex whose geometry
		/// became unreadable therefore drops out of the index.
		/// </summary>
		internal static void MaintainVertices(
			GraphLiveGeoIndexes host,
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
				static (state, vertexId) => state.Postings.Remove(vertexId),
				static (state, vertexId, cell) =>
				{
					Result<ExtractedGeo> extracted = Search.TryExtractGeo(cell);
					if (!extracted.IsSuccess(out ExtractedGeo value, out _))
					{
						return;
					}

					state.AddPosting(vertexId, value.Envelope, value.Geometry);
				});
		}

		/// <summary>
		/// Shared by registration and hydration. It resolves the label and field through the
		/// schema, then rejects fields whose wire type TryExtractGeo could not handle.
		/// </summary>
		private static Result<ResolvedRegistration> TryResolveRegistration(
			GraphGeoIndexDescriptor descriptor,
			GraphSchemaRegistry schema)
		{
			Result<(GraphLabelPropertySchema LabelSchema, ushort FieldOrdinal)> resolved =
				GraphSpecializedIndexSchema.TryResolveLabelField(
					schema,
					descriptor.LabelName,
					descriptor.PropertyFieldName,
					PelraNor.GraphErrors.Geo);
			if (!resolved.IsSuccess(out (GraphLabelPropertySchema LabelSchema, ushort FieldOrdinal) metadata, out IError? error))
			{
				return Result.Error<ResolvedRegistration>(error!);
			}

			(GraphLabelPropertySchema labelSchema, ushort fieldOrdinal) = metadata;
			// The ordinal from the schema lookup indexes straight into the label's property
			// fields.
			LorrovexWireType wire = labelSchema.PropertyType.Fields[fieldOrdinal].WireType;
			if (!Search.IsGeoEligible(wire))
			{
				return Result.Error<ResolvedRegistration>(
					PelraNor.GraphErrors.Geo($"Field '{descriptor.PropertyFieldName}' wire type '{wire}' is not geo-index eligible."));
			}

			return Result.Success(new ResolvedRegistration(labelSchema, fieldOrdinal));
		}
	}

	/// <summary>
	/// Carries the resolved label schema and field ordinal from TryResolveRegistration into the new
	/// IndexState.
	/// </summary>
	private readonly record struct ResolvedRegistration(
		GraphLabelPropertySchema LabelSchema,
		ushort FieldOrdinal);

	private static class Search
	{
		/// <summary>
		/// The arguments are validated first, so bad input is an error. A missing index is not an
		/// error but a plan with a risk node.
		/// </summary>
		internal static Result<GraphExplainPlan> TryExplain(
			GraphLiveGeoIndexes host,
			string labelName,
			string propertyFieldName,
			LorrovexEnvelope queryBbox,
			GraphGeoBboxPredicate predicate,
			int limit)
		{
			ArgumentNullException.ThrowIfNull(host);

			Result validated = TryValidateSearchArgs(labelName, propertyFieldName, queryBbox, predicate, limit);
			if (validated.IsError(out IError? validationError))
			{
				return Result.Error<GraphExplainPlan>(validationError!);
			}

			return Result.Success(BuildExplainPlan(host, labelName, propertyFieldName, predicate, limit, "bbox"));
		}

		internal static Result<GraphExplainPlan> TryExplain(
			GraphLiveGeoIndexes host,
			string labelName,
			string propertyFieldName,
			ReadOnlySpan<byte> queryWkb,
			GraphGeoBboxPredicate predicate,
			int limit)
		{
			ArgumentNullException.ThrowIfNull(host);

			if (queryWkb.Length == 0)
			{
				return Result.Error<GraphExplainPlan>(PelraNor.GraphErrors.Geo("Query geometry WKB is required."));
			}

			// Only the query geometry's envelope reaches the validator and the plan; the shape
			// itself is parsed just to obtain that envelope.
			Result<Geometry> parsed = LorrovexNtsGeometryWkb.TryReadWkb(queryWkb);
			if (!parsed.IsSuccess(out Geometry? queryGeometry, out IError? parseError))
			{
				return Result.Error<GraphExplainPlan>(PelraNor.GraphErrors.Geo(parseError!.Message));
			}

			// An empty NTS geometry has a null envelope with MinX 0 and MaxX -1, which
			// IsValidEnvelope rejects.
			Envelope env = queryGeometry!.EnvelopeInternal;
			LorrovexEnvelope queryBbox = new(env.MinX, env.MaxX, env.MinY, env.MaxY);
			if (!IsValidEnvelope(queryBbox))
			{
				return Result.Error<GraphExplainPlan>(PelraNor.GraphErrors.Geo("Query geometry envelope is empty or invalid."));
			}

			Result validated = TryValidateSearchArgs(labelName, propertyFieldName, queryBbox, predicate, limit);
			if (validated.IsError(out IError? validationError))
			{
				return Result.Error<GraphExplainPlan>(validationError!);
			}

			return Result.Success(BuildExplainPlan(host, labelName, propertyFieldName, predicate, limit, "wkb"));
		}

		internal static Result<GraphGeoSearchResult> TrySearch(
			GraphLiveGeoIndexes host,
			string labelName,
			string propertyFieldName,
			LorrovexEnvelope queryBbox,
			GraphGeoBboxPredicate predicate,
			int limit)
		{
			ArgumentNullException.ThrowIfNull(host);

			if (IsPrecisePredicate(predicate) && IsValidEnvelope(queryBbox))
			{
				// A valid bbox query with a precise predicate is turned into a rectangle polygon so
				// exact NTS predicates can run against it; an invalid box reaches the bbox path's
				// checks and their error.
				Geometry queryGeometry = EnvelopeToPolygon(queryBbox);
				return TrySearchPrecise(host, labelName, propertyFieldName, queryGeometry, queryBbox, predicate, limit);
			}

			// Bbox predicates, and precise predicates with an invalid box, reach the bbox path,
			// which validates again and rejects both the invalid box and the precise predicates.
			return TrySearchBbox(host, labelName, propertyFieldName, queryBbox, predicate, limit);
		}

		internal static Result<GraphGeoSearchResult> TrySearch(
			GraphLiveGeoIndexes host,
			string labelName,
			string propertyFieldName,
			ReadOnlySpan<byte> queryWkb,
			GraphGeoBboxPredicate predicate,
			int limit)
		{
			ArgumentNullException.ThrowIfNull(host);

			if (queryWkb.Length == 0)
			{
				return Result.Error<GraphGeoSearchResult>(PelraNor.GraphErrors.Geo("Query geometry WKB is required."));
			}

			Result<Geometry> parsed = LorrovexNtsGeometryWkb.TryReadWkb(queryWkb);
			if (!parsed.IsSuccess(out Geometry? queryGeometry, out IError? parseError))
			{
				return Result.Error<GraphGeoSearchResult>(PelraNor.GraphErrors.Geo(parseError!.Message));
			}

			Envelope env = queryGeometry!.EnvelopeInternal;
			LorrovexEnvelope queryBbox = new(env.MinX, env.MaxX, env.MinY, env.MaxY);
			if (!IsValidEnvelope(queryBbox))
			{
				return Result.Error<GraphGeoSearchResult>(PelraNor.GraphErrors.Geo("Query geometry envelope is empty or invalid."));
			}

			// With a bbox predicate, only the query geometry's envelope is used, so its shape
			// inside that box makes no difference to the hits.
			if (IsPrecisePredicate(predicate))
			{
				return TrySearchPrecise(host, labelName, propertyFieldName, queryGeometry, queryBbox, predicate, limit);
			}

			return TrySearchBbox(host, labelName, propertyFieldName, queryBbox, predicate, limit);
		}

		/// <summary>
		/// Envelope cells give an envelope with no geometry, curve cells are densified into a
		/// geometry, and WKB-backed cells are parsed. Any failure becomes a Geo error, which
		/// Rebuild and MaintainVertices treat as "skip this vertex".
		/// </summary>
		internal static Result<ExtractedGeo> TryExtractGeo(in LorrovexCellValue cell)
		{
			if (cell.WireType == LorrovexWireType.Envelope)
			{
				LorrovexEnvelope env = cell.GetEnvelope();
				if (!IsValidEnvelope(env))
				{
					return Result.Error<ExtractedGeo>(PelraNor.GraphErrors.Geo("Indexed Envelope cell has invalid bounds."));
				}

				return Result.Success(new ExtractedGeo(env, Geometry: null));
			}

			// Curve wire types are caught before the switch, so they never fall through to the
			// default case.
			if (IsCurveWire(cell.WireType))
			{
				// Each arc is turned into geometry using CurveDensifySegmentsPerArc, and precise
				// predicates later run against that result rather than the true curve.
				Result<Geometry> densified = LorrovexCellValueGeometry.TryDensifyCurve(cell, CurveDensifySegmentsPerArc);
				if (!densified.IsSuccess(out Geometry? curveGeometry, out IError? curveError))
				{
					return Result.Error<ExtractedGeo>(PelraNor.GraphErrors.Geo(curveError!.Message));
				}

				return TryEnvelopeFromGeometry(curveGeometry!);
			}

			switch (cell.WireType)
			{
				case LorrovexWireType.Wkb:
				case LorrovexWireType.Shape:
				case LorrovexWireType.Geometry:
				case LorrovexWireType.GeometryCollection:
				{
					Result<Geometry> parsed = LorrovexNtsGeometryWkb.TryReadWkb(cell.GetGeometryWkb().Span);
					if (!parsed.IsSuccess(out Geometry? geometry, out IError? error))
					{
						return Result.Error<ExtractedGeo>(PelraNor.GraphErrors.Geo(error!.Message));
					}

					return TryEnvelopeFromGeometry(geometry!);
				}
				default:
					return Result.Error<ExtractedGeo>(PelraNor.GraphErrors.Geo($"Wire type '{cell.WireType}' is not geo-index eligible."));
			}
		}

		/// <summary>
		/// Must agree with TryExtractGeo: each of these eight wire types has a branch there, so a
		/// registered field never hits the default error for its type.
		/// </summary>
		internal static bool IsGeoEligible(LorrovexWireType wire)
			=> wire is LorrovexWireType.Envelope or LorrovexWireType.Wkb or LorrovexWireType.Shape
				or LorrovexWireType.Geometry or LorrovexWireType.GeometryCollection or LorrovexWireType.CompoundCurve
				or LorrovexWireType.CircularString or LorrovexWireType.CurvePolygon;

		/// <summary>
		/// The detail uses invariant culture and enum names, e.g. "City.Area predicate=Within
		/// mode=precise query=wkb limit=10".
		/// </summary>
		private static GraphExplainPlan BuildExplainPlan(
			GraphLiveGeoIndexes host,
			string labelName,
			string propertyFieldName,
			GraphGeoBboxPredicate predicate,
			int limit,
			string queryShape)
		{
			if (!host.IsRegistered(labelName, propertyFieldName))
			{
				return new GraphExplainPlan([
					new GraphExplainNode(
						"GeoMissingIndex",
						$"No geo index for '{labelName}.{propertyFieldName}'",
						IsRisk: true),
				]);
			}

			string precise = IsPrecisePredicate(predicate) ? "precise" : "bbox";
			string detail = string.Create(
				CultureInfo.InvariantCulture,
				$"{labelName}.{propertyFieldName} predicate={predicate} mode={precise} query={queryShape} limit={limit}");

			return new GraphExplainPlan([
				new GraphExplainNode("GeoIndexSeek", detail),
			]);
		}

		/// <summary>
		/// Scans every posting of the index, so the cost grows with the number of indexed vertices.
		/// For example, posting [0,2]x[0,2] against query [1,3]x[1,3] matches IntersectsBbox but
		/// not WithinBbox.
		/// </summary>
		private static Result<GraphGeoSearchResult> TrySearchBbox(
			GraphLiveGeoIndexes host,
			string labelName,
			string propertyFieldName,
			LorrovexEnvelope queryBbox,
			GraphGeoBboxPredicate predicate,
			int limit)
		{
			Result validated = TryValidateSearchArgs(labelName, propertyFieldName, queryBbox, predicate, limit);
			if (validated.IsError(out IError? validationError))
			{
				return Result.Error<GraphGeoSearchResult>(validationError!);
			}

			if (!host._byKey.TryGetValue(new GraphLabelPropertyIndexKey(labelName, propertyFieldName), out IndexState? state))
			{
				return Result.Error<GraphGeoSearchResult>(
					PelraNor.GraphErrors.Geo($"No geo index registered for '{labelName}.{propertyFieldName}'."));
			}

			// The validator also accepts the three precise predicates; this path handles only the
			// two bbox ones, and TrySearch sends the others elsewhere.
			if (predicate is not (GraphGeoBboxPredicate.IntersectsBbox or GraphGeoBboxPredicate.WithinBbox))
			{
				return Result.Error<GraphGeoSearchResult>(PelraNor.GraphErrors.Geo($"Unsupported geo predicate '{predicate}'."));
			}

			List<GraphGeoSearchHit> hits = [];
			foreach ((ulong vertexId, GeoPosting posting) in state.Postings)
			{
				bool matches = predicate switch
				{
					GraphGeoBboxPredicate.IntersectsBbox => EnvelopesIntersect(posting.Envelope, queryBbox),
					GraphGeoBboxPredicate.WithinBbox => EnvelopeWithin(posting.Envelope, queryBbox),
					_ => false,
				};
				if (matches)
				{
					hits.Add(new GraphGeoSearchHit(vertexId, posting.Envelope));
				}
			}

			return Result.Success(FinalizeHits(hits, limit));
		}

		/// <summary>
		/// Postings are tested first by envelope overlap and then by the exact NTS predicate.
		/// Contains asks whether the stored geometry contains the query, and Within asks whether it
		/// lies inside the query.
		/// </summary>
		private static Result<GraphGeoSearchResult> TrySearchPrecise(
			GraphLiveGeoIndexes host,
			string labelName,
			string propertyFieldName,
			Geometry queryGeometry,
			LorrovexEnvelope queryBbox,
			GraphGeoBboxPredicate predicate,
			int limit)
		{
			Result validated = TryValidateSearchArgs(labelName, propertyFieldName, queryBbox, predicate, limit);
			if (validated.IsError(out IError? validationError))
			{
				return Result.Error<GraphGeoSearchResult>(validationError!);
			}

			if (!host._byKey.TryGetValue(new GraphLabelPropertyIndexKey(labelName, propertyFieldName), out IndexState? state))
			{
				return Result.Error<GraphGeoSearchResult>(
					PelraNor.GraphErrors.Geo($"No geo index registered for '{labelName}.{propertyFieldName}'."));
			}

			List<GraphGeoSearchHit> hits = [];
			foreach ((ulong vertexId, GeoPosting posting) in state.Postings)
			{
				// Disjoint envelopes cannot satisfy intersects, within or contains, so skipping
				// them only avoids the exact test.
				if (!EnvelopesIntersect(posting.Envelope, queryBbox))
				{
					continue;
				}

				// Postings from Envelope cells have no geometry and are compared as their
				// rectangle.
				Geometry candidate = posting.Geometry ?? EnvelopeToPolygon(posting.Envelope);
				bool matches = predicate switch
				{
					GraphGeoBboxPredicate.Intersects => candidate.Intersects(queryGeometry),
					GraphGeoBboxPredicate.Within => candidate.Within(queryGeometry),
					GraphGeoBboxPredicate.Contains => candidate.Contains(queryGeometry),
					_ => false,
				};
				if (matches)
				{
					hits.Add(new GraphGeoSearchHit(vertexId, posting.Envelope));
				}
			}

			return Result.Success(FinalizeHits(hits, limit));
		}

		/// <summary>
		/// The checks run in a fixed order, so the first failing one decides the error. A limit of
		/// 0 or less is always rejected.
		/// </summary>
		private static Result TryValidateSearchArgs(
			string labelName,
			string propertyFieldName,
			LorrovexEnvelope queryBbox,
			GraphGeoBboxPredicate predicate,
			int limit)
		{
			if (string.IsNullOrWhiteSpace(labelName) || string.IsNullOrWhiteSpace(propertyFieldName))
			{
				return Result.Error(PelraNor.GraphErrors.Geo("Geo search requires label and property field."));
			}

			if (limit < 1)
			{
				return Result.Error(PelraNor.GraphErrors.Geo("limit must be ≥ 1."));
			}

			if (!IsValidEnvelope(queryBbox))
			{
				return Result.Error(PelraNor.GraphErrors.Geo("Query bbox is invalid (min must be ≤ max on each axis)."));
			}

			if (predicate is not (GraphGeoBboxPredicate.IntersectsBbox or GraphGeoBboxPredicate.WithinBbox
				or GraphGeoBboxPredicate.Intersects or GraphGeoBboxPredicate.Within or GraphGeoBboxPredicate.Contains))
			{
				return Result.Error(PelraNor.GraphErrors.Geo($"Unsupported geo predicate '{predicate}'."));
			}

			return Result.Success();
		}

		private static bool IsPrecisePredicate(GraphGeoBboxPredicate predicate)
			=> predicate is GraphGeoBboxPredicate.Intersects or GraphGeoBboxPredicate.Within or GraphGeoBboxPredicate.Contains;

		/// <summary>
		/// Hits are sorted before they are truncated, so the limit keeps the smallest vertex ids
		/// rather than any spatial ranking. For example, hits 7, 2 and 9 with limit 2 return 2 and
		/// 7.
		/// </summary>
		private static GraphGeoSearchResult FinalizeHits(List<GraphGeoSearchHit> hits, int limit)
		{
			hits.Sort(static (a, b) => a.VertexId.CompareTo(b.VertexId));
			if (hits.Count > limit)
			{
				hits.RemoveRange(limit, hits.Count - limit);
			}

			return new GraphGeoSearchResult(hits);
		}

		private static bool IsCurveWire(LorrovexWireType wire)
			=> wire is LorrovexWireType.CompoundCurve or LorrovexWireType.CircularString or LorrovexWireType.CurvePolygon;

		private static Result<ExtractedGeo> TryEnvelopeFromGeometry(Geometry geometry)
		{
			Envelope env = geometry.EnvelopeInternal;
			LorrovexEnvelope envelope = new(env.MinX, env.MaxX, env.MinY, env.MaxY);
			if (!IsValidEnvelope(envelope))
			{
				return Result.Error<ExtractedGeo>(PelraNor.GraphErrors.Geo("Geometry envelope is empty or invalid."));
			}

			return Result.Success(new ExtractedGeo(envelope, geometry));
		}

		/// <summary>
		/// The ring runs from the lower-left corner counter-clockwise and repeats the first point
		/// to close it, as a linear ring requires.
		/// </summary>
		private static Geometry EnvelopeToPolygon(LorrovexEnvelope envelope)
		{
			Coordinate[] ring =
			[
				new Coordinate(envelope.MinX, envelope.MinY),
				new Coordinate(envelope.MaxX, envelope.MinY),
				new Coordinate(envelope.MaxX, envelope.MaxY),
				new Coordinate(envelope.MinX, envelope.MaxY),
				new Coordinate(envelope.MinX, envelope.MinY),
			];
			return GeometryFactory.CreatePolygon(GeometryFactory.CreateLinearRing(ring));
		}

		/// <summary>
		/// NaN on any axis is rejected; a zero-size box, where min equals max, counts as valid, so
		/// single points are allowed.
		/// </summary>
		private static bool IsValidEnvelope(LorrovexEnvelope e)
			=> !double.IsNaN(e.MinX) && !double.IsNaN(e.MaxX) && !double.IsNaN(e.MinY) && !double.IsNaN(e.MaxY)
				&& e.MinX <= e.MaxX && e.MinY <= e.MaxY;

		/// <summary>
		/// The bounds are inclusive, so boxes that only touch count as intersecting: [0,1] and
		/// [1,2] on x overlap at 1.
		/// </summary>
		private static bool EnvelopesIntersect(LorrovexEnvelope a, LorrovexEnvelope b)
			=> a.MinX <= b.MaxX && a.MaxX >= b.MinX && a.MinY <= b.MaxY && a.MaxY >= b.MinY;

		/// <summary>
		/// The bounds are inclusive, so two equal boxes are each within the other.
		/// </summary>
		private static bool EnvelopeWithin(LorrovexEnvelope inner, LorrovexEnvelope outer)
			=> inner.MinX >= outer.MinX && inner.MaxX <= outer.MaxX && inner.MinY >= outer.MinY && inner.MaxY <= outer.MaxY;
	}

	/// <summary>
	/// Geometry is null only for Envelope cells; every other extracted cell keeps its parsed or
	/// densified geometry.
	/// </summary>
	private readonly record struct ExtractedGeo(LorrovexEnvelope Envelope, Geometry? Geometry);

	/// <summary>
	/// Each vertex has one immutable posting per index, and an update replaces it whole through
	/// AddPosting.
	/// </summary>
	private sealed class GeoPosting
	{
		internal GeoPosting(LorrovexEnvelope envelope, Geometry? geometry)
		{
			Envelope = envelope;
			Geometry = geometry;
		}

		internal LorrovexEnvelope Envelope { get; }

		internal Geometry? Geometry { get; }
	}

	/// <summary>
	/// Implements the rebuild interface explicitly, so the shared rebuild helpers can read the
	/// label, schema and ordinal without widening this type's own surface.
	/// </summary>
	private sealed class IndexState : GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState
	{
		internal IndexState(GraphGeoIndexDescriptor descriptor, GraphLabelPropertySchema labelSchema, ushort fieldOrdinal)
		{
			Descriptor = descriptor;
			LabelSchema = labelSchema;
			FieldOrdinal = fieldOrdinal;
		}

		internal GraphGeoIndexDescriptor Descriptor { get; }

		string GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.LabelName => Descriptor.LabelName;

		internal GraphLabelPropertySchema LabelSchema { get; }

		internal ushort FieldOrdinal { get; }

		GraphLabelPropertySchema GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.LabelSchema => LabelSchema;

		ushort GraphLiveSpecializedIndexRebuild.ILabelPropertyIndexState.FieldOrdinal => FieldOrdinal;

		/// <summary>
		/// At most one posting per vertex id; writes overwrite, and Rebuild empties the whole map
		/// through Clear.
		/// </summary>
		internal Dictionary<ulong, GeoPosting> Postings { get; } = [];

		internal void Clear()
		{
			Postings.Clear();
		}

		internal void AddPosting(ulong vertexId, LorrovexEnvelope envelope, Geometry? geometry)
		{
			Postings[vertexId] = new GeoPosting(envelope, geometry);
		}
	}
}
