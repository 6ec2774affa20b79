using System.Collections.Immutable;

namespace PelraNor.Vector;

/// <summary>One saved IVF list: its centroid and the embedding indices it holds.</summary>
public sealed record GraphIvfListSnapshot(float[] Centroid, ImmutableArray<int> MemberIndices);
