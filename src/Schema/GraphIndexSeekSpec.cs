using System.Collections.Immutable;

namespace PelraNor.Schema;

/// <summary>A secondary-index seek: equality bindings, an optional trailing range and an optional row limit.</summary>
public sealed record GraphIndexSeekSpec(ImmutableArray<GraphIndexEqualityBinding> EqualityPrefix, GraphIndexRangeBound? TrailingRange = null, int? MaxRows = null);
