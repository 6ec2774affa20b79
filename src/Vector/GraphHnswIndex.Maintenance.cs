/*
 * Changes an existing HNSW graph in place. Removing a vertex unlinks its node and marks it
 * deleted, inserting descends the levels and wires the new node to its nearest neighbours, and
 * compaction drops deleted nodes and renumbers the links. Nodes refer to each other by position in
 * _nodes, so deleted nodes keep their slot until CompactDeleted rewrites every list. Removing the
 * entry point picks a new one from the highest-level live node. Level sampling uses a Random
 * seeded from the vertex id and M, so the same vertex always draws the same level.
 */
namespace PelraNor.Vector;

/// <summary>Incremental HNSW maintenance operations.</summary>
internal sealed partial class GraphHnswIndex
{
    private static class MaintainOps
    {
        public static bool TryRemove(GraphHnswIndex index, ulong vertexId)
        {
            // Linear scan; only live nodes match, so a vertex that was already removed returns
            // false.
            var nodeIndex = FindAliveNodeIndex(index, vertexId);
            if (nodeIndex < 0)
            {
                return false;
            }

            var node = index._nodes[nodeIndex];
            for (var level = 0; level < node.Neighbors.Length; level++)
            {
                foreach (var neighbor in node.Neighbors[level])
                {
                    // Back-links are removed only where the neighbour is live and has this level;
                    // the removed node's own lists are then cleared.
                    if (neighbor < 0 || neighbor >= index._nodes.Count || index._nodes[neighbor].IsDeleted)
                    {
                        continue;
                    }

                    if (level >= index._nodes[neighbor].Neighbors.Length)
                    {
                        continue;
                    }

                    index._nodes[neighbor].Neighbors[level].Remove(nodeIndex);
                }

                node.Neighbors[level].Clear();
            }

            node.IsDeleted = true;
            if (index._entryPoint == nodeIndex)
            {
                RecomputeEntryPoint(index);
            }

            return true;
        }

        public static void TryInsert(GraphHnswIndex index, ulong vertexId, float[] embedding)
        {
            ArgumentNullException.ThrowIfNull(embedding);
            // Re-inserting a vertex leaves its old node deleted rather than adding a second live
            // copy.
            TryRemove(index, vertexId);
            Insert(index, vertexId, embedding, CreateVertexRng(index, vertexId));
        }

        public static void Insert(GraphHnswIndex index, ulong vertexId, float[] embedding, Random rng)
        {
            var level = index.SampleLevel(rng);
            var node = new Node(vertexId, embedding, level);
            var newIndex = index._nodes.Count;
            index._nodes.Add(node);

            // With no live entry point, the new node becomes the entry point and top level and
            // gets no links.
            if (index._entryPoint < 0 || index._nodes[index._entryPoint].IsDeleted)
            {
                index._entryPoint = newIndex;
                index._maxLevel = level;
                return;
            }

            var entry = index._entryPoint;
            // Above the new node's level, one greedy walk per level is enough, since only the
            // landing point is needed.
            for (var build = index._maxLevel; build > level; build--)
            {
                entry = index.GreedySearchLayer(embedding, entry, build, null, null);
            }

            // Levels above the current maximum hold no other nodes, so they stay empty.
            for (var build = Math.Min(level, index._maxLevel); build >= 0; build--)
            {
                var candidates = index.SearchLayer(embedding, entry, index._parameters.EfConstruction, build, null, null);
                // Level 0 allows twice as many links; with M 16 that is 32 there and 16 on higher
                // levels.
                var mMax = build == 0 ? index._parameters.M * 2 : index._parameters.M;
                var neighbors = index.SelectNeighbors(candidates, mMax);
                node.Neighbors[build].AddRange(neighbors);
                foreach (var neighbor in neighbors)
                {
                    var list = index._nodes[neighbor].Neighbors[build];
                    if (!list.Contains(newIndex))
                    {
                        list.Add(newIndex);
                    }

                    // Pruning keeps the mMax closest by exact distance, which can drop the new
                    // node again while the new node's own link to this neighbour stays.
                    if (list.Count > mMax)
                    {
                        index.PruneNeighbors(neighbor, build, mMax);
                    }
                }

                if (candidates.Count > 0)
                {
                    // SearchLayer returns ascending distance, so the nearest candidate seeds the
                    // next lower level.
                    entry = candidates[0].index;
                }
            }

            if (level > index._maxLevel)
            {
                index._entryPoint = newIndex;
                index._maxLevel = level;
            }
        }

        public static void CompactDeleted(GraphHnswIndex index)
        {
            if (index._nodes.TrueForAll(n => !n.IsDeleted))
            {
                return;
            }

            // Example: live, deleted, live gives remap 0, -1, 1; a link to 2 becomes 1 and a link
            // to 1 is dropped. Links are walked backwards so RemoveAt does not skip slots.
            var remap = new int[index._nodes.Count];
            var alive = new List<Node>();
            for (var nodeIndex = 0; nodeIndex < index._nodes.Count; nodeIndex++)
            {
                if (index._nodes[nodeIndex].IsDeleted)
                {
                    remap[nodeIndex] = -1;
                    continue;
                }

                remap[nodeIndex] = alive.Count;
                alive.Add(index._nodes[nodeIndex]);
            }

            foreach (var node in alive)
            {
                for (var level = 0; level < node.Neighbors.Length; level++)
                {
                    var neighbors = node.Neighbors[level];
                    for (var slot = neighbors.Count - 1; slot >= 0; slot--)
                    {
                        var mapped = neighbors[slot] < remap.Length ? remap[neighbors[slot]] : -1;
                        if (mapped < 0)
                        {
                            neighbors.RemoveAt(slot);
                            continue;
                        }

                        neighbors[slot] = mapped;
                    }
                }
            }

            index._nodes.Clear();
            index._nodes.AddRange(alive);
            if (index._entryPoint >= 0 && index._entryPoint < remap.Length)
            {
                index._entryPoint = remap[index._entryPoint];
            }

            if (index._entryPoint < 0)
            {
                RecomputeEntryPoint(index);
            }
        }

        public static Random CreateVertexRng(GraphHnswIndex index, ulong vertexId)
            => new(unchecked((int)vertexId * 397) ^ index._parameters.M);

        private static int FindAliveNodeIndex(GraphHnswIndex index, ulong vertexId)
        {
            for (var nodeIndex = 0; nodeIndex < index._nodes.Count; nodeIndex++)
            {
                if (!index._nodes[nodeIndex].IsDeleted && index._nodes[nodeIndex].VertexId == vertexId)
                {
                    return nodeIndex;
                }
            }

            return -1;
        }

        private static void RecomputeEntryPoint(GraphHnswIndex index)
        {
            index._entryPoint = -1;
            index._maxLevel = 0;
            for (var nodeIndex = 0; nodeIndex < index._nodes.Count; nodeIndex++)
            {
                if (index._nodes[nodeIndex].IsDeleted)
                {
                    continue;
                }

                // A node's level is its neighbour-array length minus one. The first live node at
                // the highest level wins ties, and with no live node the entry stays -1.
                var level = index._nodes[nodeIndex].Neighbors.Length - 1;
                if (index._entryPoint < 0 || level > index._maxLevel)
                {
                    index._entryPoint = nodeIndex;
                    index._maxLevel = level;
                }
            }
        }
    }
}
