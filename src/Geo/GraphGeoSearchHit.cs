/*
 * Immutable record pairing a ulong vertex id with a LorrovexEnvelope value.
 */
namespace PelraNor.Geo;

public sealed record GraphGeoSearchHit(ulong VertexId, LorrovexWire.LorrovexEnvelope Envelope);
