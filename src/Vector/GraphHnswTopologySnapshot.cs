using System.Collections.Immutable;

namespace PelraNor.Vector;

/// <summary>A saved HNSW graph: entry point, top level and nodes in embedding order.</summary>
public sealed record GraphHnswTopologySnapshot(int EntryPoint, int MaxLevel, ImmutableArray<GraphHnswNodeTopology> Nodes);
