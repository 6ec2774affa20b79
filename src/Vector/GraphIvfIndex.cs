/*
 * Builds and queries an inverted-file index over handle/vector postings. Build stores the
 * postings, seeds centroids from evenly spaced postings, then runs a fixed number of k-means
 * rounds: each round assigns every posting to its highest-scoring centroid and moves each
 * non-empty list's centroid to its members' mean. Search ranks all centroids against the query,
 * scans only the members of the top Nprobe lists, scores them exactly or through a product
 * quantizer, and keeps the best k. CaptureLists and TryLoad copy lists out and back in, and
 * TryLoad checks that every posting index lands in exactly one list. BuildResidualPostings reads
 * the membership left by Build or TryLoad.
 */
using System.Runtime.InteropServices;
using PelraNor;
using Robotico.Result;
using Robotico.Result.Errors;

namespace PelraNor.Vector;

/// <summary>
/// IVF coarse quantizer + posting lists (FORMAT.md §4.2.3). K‑means uses the stream
/// <see cref="GraphVectorMetric"/> (Cosine vectors are already unit norm).
/// </summary>
internal sealed class GraphIvfIndex
{
    /// <summary>
    /// Each Build runs all rounds; there is no convergence test.
    /// </summary>
    private const int TrainIterations = 12;

    private readonly GraphVectorMetric _metric;
    private readonly GraphIvfParameters _parameters;
    /// <summary>
    /// List members are indexes into this list, so its order must stay as given. The tuples are
    /// stored as passed, so the vector arrays are shared with the caller rather than copied.
    /// </summary>
    private readonly List<(ulong Handle, float[] Vector)> _postings = new();
    private readonly List<ListState> _lists = new();

    internal GraphIvfIndex(GraphVectorMetric metric, GraphIvfParameters parameters)
    {
        _metric = metric;
        _parameters = parameters;
    }

    internal void Clear()
    {
        _postings.Clear();
        _lists.Clear();
    }

    internal void Build(IReadOnlyList<(ulong Handle, float[] Vector)> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);

        // Clearing first means an empty input leaves the index empty instead of keeping older
        // lists.
        Clear();
        if (postings.Count == 0)
        {
            return;
        }

        foreach (var entry in postings)
        {
            _postings.Add(entry);
        }

        // All postings are treated as having the first posting's length.
        var dimensions = _postings[0].Vector.Length;
        // The list count is capped by the posting count so each seed is a distinct posting, e.g.
        // Nlist 8 with 5 postings gives 5 lists.
        var targetLists = Math.Min(_parameters.Nlist, _postings.Count);
        for (var index = 0; index < targetLists; index++)
        {
            // Seeds are spread evenly across stream order, e.g. 10 postings and 4 lists pick
            // indexes 0, 2, 5 and 7. The clone keeps centroid updates from overwriting the
            // posting's vector.
            var seedIndex = index * _postings.Count / targetLists;
            var seed = (float[])_postings[seedIndex].Vector.Clone();
            _lists.Add(new ListState(seed));
        }

        for (var iteration = 0; iteration < TrainIterations; iteration++)
        {
            foreach (var list in _lists)
            {
                // Membership is rebuilt each round, so after the last round Members reflect the
                // assignment made just before the final centroid update.
                list.Members.Clear();
            }

            for (var postingIndex = 0; postingIndex < _postings.Count; postingIndex++)
            {
                var bestList = 0;
                var bestScore = float.NegativeInfinity;
                ReadOnlySpan<float> vector = _postings[postingIndex].Vector;
                for (var listIndex = 0; listIndex < _lists.Count; listIndex++)
                {
                    var score = GraphExactKnn.Score(_metric, vector, _lists[listIndex].Centroid);
                    // A higher score wins, and the strict comparison keeps the earliest list when
                    // scores tie.
                    if (score > bestScore ||
                        (score.Equals(bestScore) && listIndex < bestList))
                    {
                        bestScore = score;
                        bestList = listIndex;
                    }
                }

                _lists[bestList].Members.Add(postingIndex);
            }

            foreach (var list in _lists)
            {
                // An empty list keeps its previous centroid instead of being reset to zero.
                if (list.Members.Count == 0)
                {
                    continue;
                }

                Array.Clear(list.Centroid);
                foreach (var memberIndex in list.Members)
                {
                    var source = _postings[memberIndex].Vector;
                    for (var dimension = 0; dimension < dimensions; dimension++)
                    {
                        list.Centroid[dimension] += source[dimension];
                    }
                }

                // The mean is taken by multiplying with the reciprocal, e.g. members (1,3) and
                // (3,5) sum to (4,8), and scaling by 0.5 gives (2,4).
                var inverse = 1f / list.Members.Count;
                for (var dimension = 0; dimension < dimensions; dimension++)
                {
                    list.Centroid[dimension] *= inverse;
                }
            }
        }
    }

    /// <summary>
    /// Residual vectors <c>v_handle − c_{L(handle)}</c> in stream order (FORMAT.md §4.2.6).
    /// </summary>
    internal List<(ulong Handle, float[] Vector)> BuildResidualPostings()
    {
        if (_postings.Count == 0)
        {
            return new List<(ulong Handle, float[] Vector)>();
        }

        // A -1 marks a posting that no list claims, which the loop below rejects.
        var assignment = new int[_postings.Count];
        Array.Fill(assignment, -1);
        for (var listIndex = 0; listIndex < _lists.Count; listIndex++)
        {
            foreach (var memberIndex in _lists[listIndex].Members)
            {
                assignment[memberIndex] = listIndex;
            }
        }

        var residuals = new List<(ulong Handle, float[] Vector)>(_postings.Count);
        for (var postingIndex = 0; postingIndex < _postings.Count; postingIndex++)
        {
            var listIndex = assignment[postingIndex];
            if (listIndex < 0)
            {
                throw new InvalidOperationException("IVF posting missing list assignment.");
            }

            var vector = _postings[postingIndex].Vector;
            var centroid = _lists[listIndex].Centroid;
            // A new array per posting, e.g. vector (2,4) minus centroid (1,1) gives residual
            // (1,3).
            var residual = new float[vector.Length];
            for (var dimension = 0; dimension < vector.Length; dimension++)
            {
                residual[dimension] = vector[dimension] - centroid[dimension];
            }

            residuals.Add((_postings[postingIndex].Handle, residual));
        }

        return residuals;
    }

    /// <summary>
    /// Scans the inverted lists nearest <c>query</c>, optionally via PQ LUT (FORMAT.md §4.2.4) or RQ
    /// residual LUT (§4.2.6; <paramref name="residualPq"/> requires <paramref name="pq"/> built on residuals).
    /// Candidate scores use the IVF metric (§4.2.3).
    /// </summary>
    internal List<GraphVectorSearchHit> Search(
        ReadOnlySpan<float> query,
        int k,
        GraphProductQuantizer? pq = null,
        bool residualPq = false)
    {
        if (_postings.Count == 0 || k < 1)
        {
            return new List<GraphVectorSearchHit>();
        }

        // Probing is capped by the list count, so an Nprobe larger than the list count scans every
        // list.
        var probe = Math.Min(_parameters.Nprobe, _lists.Count);
        var ranked = new List<(int Index, float Score)>(_lists.Count);
        for (var listIndex = 0; listIndex < _lists.Count; listIndex++)
        {
            ranked.Add((listIndex, GraphExactKnn.Score(_metric, query, _lists[listIndex].Centroid)));
        }

        // Sorts lists by descending centroid score, breaking ties by lower list index so the probe
        // order is deterministic.
        ranked.Sort(static (left, right) =>
        {
            var compared = right.Score.CompareTo(left.Score);
            return compared != 0 ? compared : left.Index.CompareTo(right.Index);
        });

        var dimensions = _postings[0].Vector.Length;
        var candidates = new List<(ulong Handle, float Score)>();
        // Scratch buffers are allocated once per search and reused for every scored member.
        var reconScratch = pq is null ? null : new float[dimensions];
        var residualScratch = pq is not null && residualPq ? new float[dimensions] : null;
        for (var listOrder = 0; listOrder < probe; listOrder++)
        {
            var listIndex = ranked[listOrder].Index;
            var centroid = _lists[listIndex].Centroid;
            foreach (var memberIndex in _lists[listIndex].Members)
            {
                var (handle, vector) = _postings[memberIndex];
                // The quantizer receives the posting index rather than the vector, so its codes
                // must follow the same order as the postings. In residual mode the member's list
                // centroid is also passed.
                var score = pq is not null && residualPq
                    ? pq.ScoreResidualCoded(query, centroid, memberIndex, reconScratch!, residualScratch!)
                    : pq is not null
                        ? pq.ScoreCoded(query, memberIndex, reconScratch!)
                        : GraphExactKnn.Score(_metric, query, vector);
                candidates.Add((handle, score));
            }
        }

        // Only members of probed lists become candidates, so postings in other lists are never
        // scored and fewer than k candidates may exist.
        return GraphExactKnn.SelectTopK(candidates, k);
    }

    internal GraphIvfInvertedListsSnapshot CaptureLists()
    {
        if (_lists.Count == 0)
        {
            return new GraphIvfInvertedListsSnapshot(
                System.Collections.Immutable.ImmutableArray<GraphIvfListSnapshot>.Empty);
        }

        // Centroids are cloned and member indexes copied into new arrays, so later Build or Clear
        // calls do not change the snapshot.
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<GraphIvfListSnapshot>(_lists.Count);
        foreach (var list in _lists)
        {
            builder.Add(new GraphIvfListSnapshot(
                (float[])list.Centroid.Clone(),
                ImmutableCollectionsMarshal.AsImmutableArray(list.Members.ToArray())));
        }

        return new GraphIvfInvertedListsSnapshot(builder.ToImmutable());
    }

    internal Result TryLoad(
        IReadOnlyList<(ulong Handle, float[] Vector)> postings,
        GraphIvfInvertedListsSnapshot lists)
    {
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(lists);

        // Existing state is dropped before any validation, whether or not the load then succeeds.
        Clear();

        // Empty postings are accepted only with no lists; non-empty postings need at least one
        // list.
        if (postings.Count == 0)
        {
            if (lists.Lists.Length != 0)
            {
                return Result.Error(GraphErrors.Format("Empty IVF postings cannot carry inverted lists."));
            }

            return Result.Success();
        }

        if (lists.Lists.Length == 0)
        {
            return Result.Error(GraphErrors.Format("IVF inverted lists are required when postings are present."));
        }

        // Every posting must match the first posting's length.
        var dimensions = postings[0].Vector.Length;
        foreach (var (handle, vector) in postings)
        {
            if (vector.Length != dimensions)
            {
                return Result.Error(GraphErrors.Format("IVF posting dimension mismatch during load."));
            }

            _postings.Add((handle, vector));
        }

        // Flags each posting index once it is claimed, to reject a second claim here and any
        // unclaimed index after the loop.
        var assigned = new bool[postings.Count];
        foreach (var stored in lists.Lists)
        {
            if (stored.Centroid.Length != dimensions)
            {
                return Result.Error(GraphErrors.Format(
                    $"IVF centroid length {stored.Centroid.Length} ≠ dimensions {dimensions}."));
            }

            // The stored centroid is cloned so this index owns its own copy.
            var list = new ListState((float[])stored.Centroid.Clone());
            foreach (var memberIndex in stored.MemberIndices)
            {
                if (memberIndex < 0 || memberIndex >= postings.Count)
                {
                    return Result.Error(GraphErrors.Format(
                        $"IVF member index {memberIndex} out of range."));
                }

                if (assigned[memberIndex])
                {
                    return Result.Error(GraphErrors.Format(
                        $"IVF member index {memberIndex} assigned more than once."));
                }

                assigned[memberIndex] = true;
                list.Members.Add(memberIndex);
            }

            _lists.Add(list);
        }

        // A posting left out of every list would later make BuildResidualPostings throw, so it is
        // rejected here.
        for (var index = 0; index < assigned.Length; index++)
        {
            if (!assigned[index])
            {
                return Result.Error(GraphErrors.Format(
                    $"IVF posting index {index} is not assigned to any list."));
            }
        }

        return Result.Success();
    }

    /// <summary>
    /// Pairs a centroid array with the indexes of the postings assigned to it; Build changes the
    /// centroid in place.
    /// </summary>
    private sealed class ListState
    {
        internal ListState(float[] centroid)
        {
            Centroid = centroid;
        }

        internal float[] Centroid { get; }

        internal List<int> Members { get; } = new();
    }
}
