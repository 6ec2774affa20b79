using System.Collections.Immutable;
using PelraNor.Model;

namespace PelraNor.Schema;

/// <summary>The vertices a seek found, how it found them, and the signature of the index used (null for a scan).</summary>
public sealed record GraphVertexSeekResult(ImmutableArray<GraphVertexId> VertexIds, GraphAccessPathKind AccessPath, string? IndexSignature);
