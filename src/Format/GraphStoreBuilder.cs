/*
 * Assembles a complete store file in memory. TryBuild encodes the catalog, adjacency and property
 * regions itself and takes the other regions as ready-made bytes, or as quads for RDF. It places
 * every non-null region after the header in slot order and writes the header table to match.
 * TryBuildEmpty checks the names and calls TryBuild with no vertices, adding an edge-property
 * region only when the registry declares edge schemas.
 */
using PelraNor.Rdf;
using PelraNor.Schema;
using Robotico.Result;

namespace PelraNor.Format;

/// <summary>
/// Writes a whole store file: the 512-byte header, then the regions back to back in table order.
/// Catalog, adjacency and property (layout 1: per slot u32 length + row body) are always present.
/// </summary>
internal static class GraphStoreBuilder
{
    internal static Result<byte[]> TryBuildEmpty(IReadOnlyList<string> labels, IReadOnlyList<string> edgeTypes, GraphSchemaRegistry schema)
    {
        if (labels is null || edgeTypes is null || schema is null)
        {
            return Result.Error<byte[]>(GraphErrors.Schema("Labels, edge types and schema are required."));
        }

        // Labels and edge types are checked separately with ordinal comparison, so one name may be
        // both a label and an edge type, while "A" and "a" count as different names.
        foreach (var names in new[] { labels, edgeTypes })
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(name))
                {
                    return Result.Error<byte[]>(GraphErrors.Schema($"Name '{name}' is blank or repeated."));
                }
            }
        }

        // Edge schemas declared at create go into the edge-property region, so they survive a
        // reopen without a host schema.
        var edgePropertiesRegion = schema.EdgeSchemas.Count > 0 ? GraphEdgePropertyRegionCodec.Encode(schema.EdgeSchemas, []) : null;
        // No vertices means empty per-vertex lists, and null RDF quads leave the RDF slot absent
        // instead of storing an empty quad list.
        return TryBuild(labels, edgeTypes, [], [], [], schema, null, null, null, null, null, edgePropertiesRegion);
    }

    internal static Result<byte[]> TryBuild(
        IReadOnlyList<string> labels,
        IReadOnlyList<string> edgeTypes,
        IReadOnlyList<IReadOnlyList<(ulong Target, uint EdgeTypeId)>> outEdges,
        IReadOnlyList<IReadOnlyList<uint>> vertexLabels,
        IReadOnlyList<byte[]> propertyRows,
        GraphSchemaRegistry? schemaRegistry,
        IReadOnlyList<RdfQuad>? rdfQuads,
        byte[]? indexPostingsRegion,
        byte[]? vectorRegion,
        byte[]? fullTextRegion,
        byte[]? geoRegion,
        byte[]? edgePropertiesRegion)
    {
        // All three per-vertex lists are indexed by vertex slot, so their counts must agree; that
        // count becomes the header's vertex slot count.
        if (outEdges.Count != vertexLabels.Count || propertyRows.Count != vertexLabels.Count)
        {
            return Result.Error<byte[]>(GraphErrors.Format("Per-vertex lists differ in length."));
        }

        var property = new GraphBinaryWriter();
        foreach (var row in propertyRows)
        {
            // Each vertex slot gets a u32 length and then its body, in slot order; a null row is
            // stored as length 0.
            property.WriteBlob(row ?? []);
        }

        var regions = new byte[]?[GraphFileHeader.RegionCount];
        regions[GraphFileHeader.CatalogSlot] = GraphCatalogCodec.Encode(labels, edgeTypes);
        regions[GraphFileHeader.AdjacencySlot] = GraphAdjacencyCodec.Encode(vertexLabels, outEdges);
        regions[GraphFileHeader.PropertySlot] = property.ToArray();
        regions[GraphFileHeader.RdfSlot] = rdfQuads is null ? null : GraphRdfRegionCodec.Encode(rdfQuads);
        regions[GraphFileHeader.IndexPostingsSlot] = indexPostingsRegion;
        regions[GraphFileHeader.VectorSlot] = vectorRegion;
        regions[GraphFileHeader.FullTextSlot] = fullTextRegion;
        regions[GraphFileHeader.GeoSlot] = geoRegion;
        regions[GraphFileHeader.EdgePropertySlot] = edgePropertiesRegion;

        // The total is summed as a long so it cannot overflow int; above int.MaxValue the file
        // could not fit in one byte array.
        long total = GraphFileHeader.ByteLength + regions.Sum(r => (long)(r?.Length ?? 0));
        if (total > int.MaxValue)
        {
            return Result.Error<byte[]>(GraphErrors.Format("Graph store would exceed 2 GiB."));
        }

        var table = new (ulong Offset, ulong Length)?[GraphFileHeader.RegionCount];
        var offset = (ulong)GraphFileHeader.ByteLength;
        // Offsets run back to back from 512 in slot order, and a null region takes no space. For
        // example, catalog 20, adjacency 30 and property 12 bytes give offsets 512, 532 and 562.
        // An empty but non-null array still gets a table entry and is flagged present.
        for (var i = 0; i < regions.Length; i++)
        {
            if (regions[i] is { } region)
            {
                table[i] = (offset, (ulong)region.Length);
                offset += (ulong)region.Length;
            }
        }

        var edgeCount = outEdges.Sum(e => (long)e.Count);
        var file = new byte[total];
        GraphFileHeader.Build((ulong)vertexLabels.Count, (ulong)edgeCount, table).CopyTo(file, 0);
        for (var i = 0; i < regions.Length; i++)
        {
            if (regions[i] is { } region && table[i] is { } entry)
            {
                region.CopyTo(file, (int)entry.Offset);
            }
        }

        return Result.Success(file);
    }
}
