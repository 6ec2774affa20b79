/*
 * Immutable record that holds a read-only list of GraphGeoSearchHit entries.
 */
namespace PelraNor.Geo;

public sealed record GraphGeoSearchResult(IReadOnlyList<GraphGeoSearchHit> Hits);
