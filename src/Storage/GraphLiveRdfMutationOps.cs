/*
 * Changes RDF quads log-first: each method appends WAL frames and adds quads to the in-memory
 * store only after the append succeeds. A failed append therefore leaves the store unchanged.
 * TryMaterializeLpg derives quads from every vertex's labels, decodable properties and out-edges
 * to live vertices. It keeps only quads the store and the batch do not already hold, then logs
 * them in one append.
 */
using LorrovexWire;
using PelraNor.Rdf;
using PelraNor.Schema;
using PelraNor.Wal;
using Robotico.Result;

namespace PelraNor.Storage;

/// <summary>
/// RDF changes outside any transaction: each is logged first and then applied, as WAL replay
/// expects RDF frames between transactions.
/// </summary>
internal static class GraphLiveRdfMutationOps
{
    /// <summary>
    /// The standard RDF type predicate, used for one quad per vertex label.
    /// </summary>
    private const string TypePredicate = "http://www.w3.org/1999/02/22-rdf-syntax-ns#type";

    /// <summary>Adds quads for the live graph's labels, properties and edges; returns how many were new.</summary>
    internal static Result<int> TryMaterializeLpg(LiveGraphEngine engine, GraphSchemaRegistry schema, RdfQuadStore rdf, GraphWalAppender wal)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(rdf);
        ArgumentNullException.ThrowIfNull(wal);
        var quads = new List<RdfQuad>();
        // A vertex 7 with an edge to live vertex 9 yields a subject of "urn:pelranor:vertex:7",
        // one type quad per label, and an edge quad whose object is "urn:pelranor:vertex:9".
        engine.ForEachVertex((vertex, labels, row) =>
        {
            var subject = $"urn:pelranor:vertex:{vertex}";
            foreach (var label in labels)
            {
                quads.Add(new RdfQuad(subject, TypePredicate, $"urn:pelranor:label:{engine.Labels[(int)label]}"));
            }

            // Rows are decoded with the first label's schema; rows that do not decode are skipped.
            if (row.Length > 0 && schema.TryGetLabelSchema(engine.Labels[(int)labels[0]], out var labelSchema) &&
                LorrovexSlabV2Codec.TryDecodeRowBody(labelSchema!.PropertyType, row).IsSuccess(out var cells, out _))
            {
                // Cell i pairs with field i of the property type to name the property. Null cells
                // produce no quad.
                for (var i = 0; i < cells.Length; i++)
                {
                    if (!cells[i].IsNull)
                    {
                        quads.Add(new RdfQuad(subject, $"urn:pelranor:property:{labelSchema.PropertyType.Fields[i].NameUtf8}", cells[i].ToString()));
                    }
                }
            }

            foreach (var (target, edgeType) in engine.GetOutEdgesView(vertex))
            {
                // Edges to vertices that are no longer alive produce no quad.
                if (engine.IsVertexAlive(target))
                {
                    quads.Add(new RdfQuad(subject, $"urn:pelranor:edge:{engine.EdgeTypes[(int)edgeType]}", $"urn:pelranor:vertex:{target}"));
                }
            }
        });

        // The set starts as the store's snapshot. Where(held.Add) keeps a quad only the first time
        // it is seen, so a quad already stored, or repeated within this batch, is added once at
        // most.
        var held = rdf.Snapshot().ToHashSet();
        var added = quads.Where(held.Add).ToList();
        // When nothing is new, no WAL frame is written.
        if (added.Count == 0)
        {
            return Result.Success(0);
        }

        // All new quads go into a single AppendFrames call, so the log receives them as one batch.
        var logged = wal.AppendFrames([.. added.Select(q => (GraphWalPayloadKind.UpsertRdfQuad, GraphWalPayloadCodec.BuildUpsertQuadPayload(q)))]);
        if (logged.IsError(out var error))
        {
            return Result.Error<int>(error);
        }

        // The quads reach the store only after the log append succeeded.
        foreach (var quad in added)
        {
            rdf.Add(quad);
        }

        return Result.Success(added.Count);
    }

    internal static Result TryUpsertQuad(RdfQuadStore rdf, GraphWalAppender wal, RdfQuad quad)
    {
        ArgumentNullException.ThrowIfNull(rdf);
        ArgumentNullException.ThrowIfNull(wal);
        ArgumentNullException.ThrowIfNull(quad);
        // Logs the quad even if the store already holds it, because this path does no
        // deduplication.
        var logged = wal.AppendFrame(GraphWalPayloadKind.UpsertRdfQuad, GraphWalPayloadCodec.BuildUpsertQuadPayload(quad));
        if (logged.IsError(out _))
        {
            return logged;
        }

        rdf.Add(quad);
        return Result.Success();
    }
}
