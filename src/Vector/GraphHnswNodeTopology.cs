using System.Collections.Immutable;

namespace PelraNor.Vector;

/// <summary>One HNSW node: its top level and its neighbours on each level.</summary>
public sealed record GraphHnswNodeTopology(int Level, ImmutableArray<ImmutableArray<int>> NeighborsByLevel);
