using System.Collections.Immutable;
using PelraNor.Model;

namespace PelraNor.Algorithms;

/// <summary>A shortest path: its vertices from source to target and its total weight; <c>Found</c> is false when none exists.</summary>
public sealed record GraphShortestPathResult(ImmutableArray<GraphVertexId> Path, double TotalWeight, bool Found);
