/*
 * Holds embeddings in a layered proximity graph and answers approximate nearest-neighbour queries
 * by descending it from a single entry node. Each level maps node positions to neighbour
 * positions; upper levels are sparse and level 0 holds every node. Search walks greedily down each
 * upper level to the closest node, then runs a bounded best-first search on level 0 and returns
 * the k closest as scores. The graph is built by repeated insertion, or restored from a topology
 * snapshot that CaptureTopology produces after compacting away deleted nodes. Internally
 * everything works on distances, the negated metric score, so smaller is closer.
 */
using System.Collections.Immutable;

using System.Runtime.InteropServices;
using PelraNor;
using Robotico.Result;

namespace PelraNor.Vector;

/// <summary>In-memory HNSW graph for ANN search over f32 embeddings.</summary>
internal sealed partial class GraphHnswIndex
{
    private readonly GraphVectorMetric _metric;
    private readonly GraphHnswParameters _parameters;
    /// <summary>
    /// Nodes are addressed by list position; neighbour lists, the entry point and snapshots all
    /// store these positions, so reordering the list requires remapping them.
    /// </summary>
    private readonly List<Node> _nodes = new();
    /// <summary>
    /// -1 means there is no entry node, and Search returns nothing in that state; _maxLevel is the
    /// level search starts from.
    /// </summary>
    private int _entryPoint = -1;
    private int _maxLevel;

    internal GraphHnswIndex(GraphVectorMetric metric, GraphHnswParameters parameters)
    {
        _metric = metric;
        _parameters = parameters;
    }

    internal void Clear()
    {
        _nodes.Clear();
        _entryPoint = -1;
        _maxLevel = 0;
    }

    /// <summary>
    /// Each posting is inserted in list order with its own vertex-seeded Random, so the same
    /// postings draw the same levels on every build.
    /// </summary>
    internal void Build(IReadOnlyList<(ulong vertexId, float[] embedding)> postings)
    {
        Clear();
        if (postings.Count == 0)
        {
            return;
        }

        foreach (var item in postings)
        {
            MaintainOps.Insert(this, item.vertexId, item.embedding, MaintainOps.CreateVertexRng(this, item.vertexId));
        }
    }

    internal bool TryRemove(ulong vertexId)
        => MaintainOps.TryRemove(this, vertexId);

    internal void TryInsert(ulong vertexId, float[] embedding)
        => MaintainOps.TryInsert(this, vertexId, embedding);

    internal GraphHnswTopologySnapshot CaptureTopology()
    {
        // Compaction runs first and changes the live index, so node positions after a capture can
        // differ from those before it and match the snapshot.
        MaintainOps.CompactDeleted(this);
        if (_nodes.Count == 0)
        {
            return new GraphHnswTopologySnapshot(-1, 0, ImmutableArray<GraphHnswNodeTopology>.Empty);
        }

        var nodes = ImmutableArray.CreateBuilder<GraphHnswNodeTopology>(_nodes.Count);
        foreach (var node in _nodes)
        {
            var maxLevel = node.Neighbors.Length - 1;
            var byLevel = ImmutableArray.CreateBuilder<ImmutableArray<int>>(maxLevel + 1);
            for (var level = 0; level <= maxLevel; level++)
            {
                // Each level's list is copied to an array that is wrapped without a further copy,
                // so later edits to the graph do not reach the snapshot.
                byLevel.Add(ImmutableCollectionsMarshal.AsImmutableArray(node.Neighbors[level].ToArray()));
            }

            nodes.Add(new GraphHnswNodeTopology(maxLevel, byLevel.ToImmutable()));
        }

        return new GraphHnswTopologySnapshot(_entryPoint, _maxLevel, nodes.ToImmutable());
    }

    internal Result TryLoad(IReadOnlyList<(ulong vertexId, float[] embedding)> postings, GraphHnswTopologySnapshot topology)
    {
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(topology);

        // Clearing first means a failure partway keeps the nodes already added but leaves the
        // entry point at -1, so Search returns nothing until a later load or build succeeds.
        Clear();
        if (postings.Count != topology.Nodes.Length)
        {
            return Result.Error(GraphErrors.Format($"HNSW topology node count {topology.Nodes.Length} ≠ postings {postings.Count}."));
        }

        if (postings.Count == 0)
        {
            if (topology.EntryPoint != -1)
            {
                return Result.Error(GraphErrors.Format("Empty HNSW topology must use entry point -1."));
            }

            return Result.Success();
        }

        if (topology.EntryPoint < 0 || topology.EntryPoint >= postings.Count)
        {
            return Result.Error(GraphErrors.Format($"HNSW entry point {topology.EntryPoint} out of range."));
        }

        if (topology.MaxLevel < 0)
        {
            return Result.Error(GraphErrors.Format("HNSW max level must be ≥ 0."));
        }

        // Search starts at the entry node on the top level, so the entry node must reach it.
        if (topology.MaxLevel > topology.Nodes[topology.EntryPoint].Level)
        {
            return Result.Error(GraphErrors.Format($"HNSW max level {topology.MaxLevel} is above the entry node's level."));
        }

        // Posting i pairs with topology node i; levels above 16 are refused, matching the cap in
        // SampleLevel.
        for (var index = 0; index < postings.Count; index++)
        {
            var nodeTopology = topology.Nodes[index];
            if (nodeTopology.Level < 0 || nodeTopology.Level > 16)
            {
                return Result.Error(GraphErrors.Format($"HNSW node level {nodeTopology.Level} out of range."));
            }

            if (nodeTopology.NeighborsByLevel.Length != nodeTopology.Level + 1)
            {
                return Result.Error(GraphErrors.Format("HNSW neighbors-by-level length must be Level + 1."));
            }

            var node = new Node(postings[index].vertexId, postings[index].embedding, nodeTopology.Level);
            for (var level = 0; level <= nodeTopology.Level; level++)
            {
                var neighbors = nodeTopology.NeighborsByLevel[level];
                foreach (var neighbor in neighbors)
                {
                    // A link on a level must point to a node that has that level too.
                    if (neighbor < 0 || neighbor >= postings.Count || topology.Nodes[neighbor].Level < level)
                    {
                        return Result.Error(GraphErrors.Format($"HNSW neighbor index {neighbor} out of range on level {level}."));
                    }

                    node.Neighbors[level].Add(neighbor);
                }
            }

            _nodes.Add(node);
        }

        // Example: entry node 0 at level 2 with MaxLevel 2 is accepted, while MaxLevel 3 would
        // have been refused above.
        _entryPoint = topology.EntryPoint;
        _maxLevel = topology.MaxLevel;
        return Result.Success();
    }

    internal List<GraphVectorSearchHit> Search(ReadOnlySpan<float> query, int k, GraphProductQuantizer? pq = null)
    {
        if (_nodes.Count == 0 || _entryPoint < 0)
        {
            return new List<GraphVectorSearchHit>();
        }

        // With a quantizer, one buffer the size of the first node's embedding is passed to every
        // coded score in this search.
        var reconstruction = pq is null ? null : new float[_nodes[0].Embedding.Length];
        // ef is never below k, so level 0 can yield up to k hits.
        var efSearch = Math.Max(k, _parameters.EfSearch);
        var entry = _entryPoint;
        for (var level = _maxLevel; level > 0; level--)
        {
            entry = GreedySearchLayer(query, entry, level, pq, reconstruction);
        }

        var candidates = SearchLayer(query, entry, efSearch, 0, pq, reconstruction);
        // Ties in distance are broken by vertex id, so equal scores come back in a fixed order.
        candidates.Sort((a, b) =>
        {
            var compare = a.distance.CompareTo(b.distance);
            return compare != 0 ? compare : _nodes[a.index].VertexId.CompareTo(_nodes[b.index].VertexId);
        });

        var take = Math.Min(k, candidates.Count);
        var hits = new List<GraphVectorSearchHit>(take);
        for (var index = 0; index < take; index++)
        {
            var (nodeIndex, distance) = candidates[index];
            // Negating the distance restores the score: cosine similarity, negative L2 distance,
            // or the quantizer's coded score.
            hits.Add(new GraphVectorSearchHit(_nodes[nodeIndex].VertexId, -distance));
        }

        return hits;
    }

    /// <summary>
    /// Hill-climbs by moving to any strictly closer live neighbour as soon as it sees one,
    /// repeating until a full pass finds none, so ties never move it and the loop ends.
    /// </summary>
    private int GreedySearchLayer(ReadOnlySpan<float> query, int entry, int level, GraphProductQuantizer? pq, float[]? recon)
    {
        var current = entry;
        var best = QueryDistance(query, current, pq, recon);
        var improved = true;
        while (improved)
        {
            improved = false;
            foreach (var neighbor in _nodes[current].Neighbors[level])
            {
                if (neighbor < 0 || neighbor >= _nodes.Count || _nodes[neighbor].IsDeleted)
                {
                    continue;
                }

                var distance = QueryDistance(query, neighbor, pq, recon);
                if (distance < best)
                {
                    best = distance;
                    current = neighbor;
                    improved = true;
                }
            }
        }

        return current;
    }

    private List<(int index, float distance)> SearchLayer(
        ReadOnlySpan<float> query, int entry, int ef, int level, GraphProductQuantizer? pq, float[]? recon)
    {
        // The frontier is a min-heap by distance; found keeps at most ef of the closest nodes seen
        // so far.
        var visited = new HashSet<int> { entry };
        var entryDistance = QueryDistance(query, entry, pq, recon);
        var candidates = new PriorityQueue<int, float>();
        candidates.Enqueue(entry, entryDistance);
        var found = new List<(int index, float distance)> { (entry, entryDistance) };

        while (candidates.Count > 0)
        {
            candidates.TryDequeue(out var current, out var currentDistance);
            var worst = found.Count == 0 ? float.PositiveInfinity : MaxDistance(found);
            // Stops once the closest pending node is farther than the worst kept one and ef
            // results are already held.
            if (currentDistance > worst && found.Count >= ef)
            {
                break;
            }

            foreach (var neighbor in _nodes[current].Neighbors[level])
            {
                if (neighbor < 0 || neighbor >= _nodes.Count || _nodes[neighbor].IsDeleted || !visited.Add(neighbor))
                {
                    continue;
                }

                var distance = QueryDistance(query, neighbor, pq, recon);
                worst = found.Count == 0 ? float.PositiveInfinity : MaxDistance(found);
                // A neighbour is kept while there is room, or when it beats the current worst,
                // which is then evicted.
                if (distance < worst || found.Count < ef)
                {
                    candidates.Enqueue(neighbor, distance);
                    found.Add((neighbor, distance));
                    if (found.Count > ef)
                    {
                        RemoveFarthest(found);
                    }
                }
            }
        }

        // Sorted ascending, so callers take index 0 as the nearest.
        found.Sort((a, b) => a.distance.CompareTo(b.distance));
        return found;
    }

    /// <summary>
    /// Plain nearest-first selection of the mMax closest candidates, with no diversity heuristic;
    /// the input list is sorted in place.
    /// </summary>
    private List<int> SelectNeighbors(List<(int index, float distance)> nearest, int mMax)
    {
        nearest.Sort((a, b) => a.distance.CompareTo(b.distance));
        var take = Math.Min(mMax, nearest.Count);
        var result = new List<int>(take);
        for (var index = 0; index < take; index++)
        {
            result.Add(nearest[index].index);
        }

        return result;
    }

    /// <summary>
    /// Distances here are between stored embeddings, never quantized ones, and the list is rebuilt
    /// in place with the mMax closest.
    /// </summary>
    private void PruneNeighbors(int nodeIndex, int level, int mMax)
    {
        var neighbors = _nodes[nodeIndex].Neighbors[level];
        var scored = new List<(int index, float distance)>(neighbors.Count);
        var embedding = _nodes[nodeIndex].Embedding;
        foreach (var neighbor in neighbors)
        {
            scored.Add((neighbor, Distance(embedding, _nodes[neighbor].Embedding)));
        }

        scored.Sort((a, b) => a.distance.CompareTo(b.distance));
        neighbors.Clear();
        for (var index = 0; index < Math.Min(mMax, scored.Count); index++)
        {
            neighbors.Add(scored[index].index);
        }
    }

    /// <summary>
    /// Without a quantizer this is exact; with one, the coded score for the node's position is
    /// negated into a distance.
    /// </summary>
    private float QueryDistance(ReadOnlySpan<float> query, int nodeIndex, GraphProductQuantizer? pq, float[]? recon)
    {
        if (pq is null)
        {
            return Distance(query, _nodes[nodeIndex].Embedding);
        }

        var score = pq.ScoreCoded(query, nodeIndex, recon!);
        return -score;
    }

    /// <summary>
    /// Cosine gives distance as minus the similarity, L2 gives the plain Euclidean distance, and an
    /// unknown metric gives positive infinity.
    /// </summary>
    private float Distance(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
        => -GraphExactKnn.Score(_metric, a, b);

    private int SampleLevel(Random rng)
    {
        var levelMultiplier = 1d / Math.Log(Math.Max(2, _parameters.M));
        // Level is floor(-ln u / ln M). With M 16, u 0.5 gives 0.25 and level 0, while u 0.01
        // gives about 1.66 and level 1; Max(2, M) keeps the log positive, and Epsilon avoids ln 0.
        var level = (int)Math.Floor(-Math.Log(Math.Max(double.Epsilon, rng.NextDouble())) * levelMultiplier);
        return Math.Clamp(level, 0, 16);
    }

    /// <summary>
    /// Linear scan; an empty list gives negative infinity, though callers check for empty first.
    /// </summary>
    private static float MaxDistance(List<(int index, float distance)> found)
    {
        var max = float.NegativeInfinity;
        foreach (var (_, distance) in found)
        {
            if (distance > max)
            {
                max = distance;
            }
        }

        return max;
    }

    /// <summary>
    /// Removes the first entry with the largest distance; the list must not be empty.
    /// </summary>
    private static void RemoveFarthest(List<(int index, float distance)> found)
    {
        var worstIndex = 0;
        for (var index = 1; index < found.Count; index++)
        {
            if (found[index].distance > found[worstIndex].distance)
            {
                worstIndex = index;
            }
        }

        found.RemoveAt(worstIndex);
    }

    /// <summary>
    /// Neighbors has one list per level from 0 to the node's level, holding positions in _nodes;
    /// IsDeleted marks a removed node whose slot stays until compaction.
    /// </summary>
    private sealed class Node
    {
        internal Node(ulong vertexId, float[] embedding, int level)
        {
            VertexId = vertexId;
            Embedding = embedding;
            Neighbors = new List<int>[level + 1];
            for (var index = 0; index <= level; index++)
            {
                Neighbors[index] = new List<int>();
            }
        }

        internal ulong VertexId { get; }
        internal float[] Embedding { get; }
        internal List<int>[] Neighbors { get; }
        internal bool IsDeleted { get; set; }
    }
}
