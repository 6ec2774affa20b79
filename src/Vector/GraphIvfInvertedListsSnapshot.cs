using System.Collections.Immutable;

namespace PelraNor.Vector;

/// <summary>The saved IVF lists of an index.</summary>
public sealed record GraphIvfInvertedListsSnapshot(ImmutableArray<GraphIvfListSnapshot> Lists);
