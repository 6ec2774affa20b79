/*
 * Compresses posting vectors by product quantization. Build cuts each vector into Subspaces equal
 * slices, runs k-means per slice to fill a codebook, and stores one byte per slice naming its
 * nearest centroid. Search, ScoreCoded and ScoreResidualCoded rebuild approximate vectors from
 * those bytes and score them with GraphExactKnn. Capture copies codebooks and codes into a
 * GraphPqSnapshot, and TryLoad restores them against the same postings after checking every size
 * and code, without retraining. Build and TryLoad both start with Clear, so all fields describe
 * one posting set, and posting indices refer to positions in it.
 */
using System.Collections.Immutable;
using Robotico.Result;

namespace PelraNor.Vector;

/// <summary>
/// Product-quantization codes over posting vectors.
/// </summary>
internal sealed class GraphProductQuantizer
{
    private const int TrainIterations = 10;
    private readonly GraphVectorMetric _metric;
    private readonly GraphPqParameters _parameters;
    /// <summary>
    /// Holds the caller's tuples; the vector arrays are referenced, not copied.
    /// </summary>
    private readonly List<(ulong VertexId, float[] Vector)> _postings = [];
    private int _dimensions;
    private int _subDim;
    private int _codebookSize;
    /// <summary>
    /// Flat layout [subspace][centroid][dimension], length Subspaces × _codebookSize × _subDim.
    /// </summary>
    private float[] _codebooks = [];
    /// <summary>
    /// Flat layout [posting][subspace], one centroid index per byte.
    /// </summary>
    private byte[] _codes = [];

    internal GraphProductQuantizer(GraphVectorMetric metric, GraphPqParameters parameters)
    {
        _metric = metric;
        _parameters = parameters;
    }

    internal void Clear()
    {
        _postings.Clear();
        _dimensions = 0;
        _subDim = 0;
        _codebookSize = 0;
        _codebooks = [];
        _codes = [];
    }

    internal void Build(IReadOnlyList<(ulong VertexId, float[] Vector)> postings)
    {
        ArgumentNullException.ThrowIfNull(postings);
        Clear();
        if (postings.Count == 0)
            return;

        // The dimension is taken from the first posting.
        _dimensions = postings[0].Vector.Length;
        if ((_dimensions % _parameters.Subspaces) != 0)
            throw new InvalidOperationException("PQ build requires dimensions divisible by subspaces (validated at register).");

        _subDim = _dimensions / _parameters.Subspaces;
        foreach (var posting in postings)
            _postings.Add(posting);

        // Capping at the posting count lets each centroid be seeded from a distinct posting; with
        // 256 requested and 40 postings, 40 centroids are trained.
        _codebookSize = Math.Min(_parameters.CodebookSize, _postings.Count);
        _codebooks = new float[_parameters.Subspaces * _codebookSize * _subDim];
        _codes = new byte[_postings.Count * _parameters.Subspaces];

        // Every codebook must be trained before any posting is encoded against it.
        for (var subspace = 0; subspace < _parameters.Subspaces; subspace++)
            TrainSubspace(subspace);

        for (var posting = 0; posting < _postings.Count; posting++)
            EncodePosting(posting);
    }

    /// <summary>
    /// Scans every posting linearly, rebuilding each into one shared buffer before scoring it.
    /// </summary>
    internal List<GraphVectorSearchHit> Search(ReadOnlySpan<float> query, int k)
    {
        if (_postings.Count == 0 || k < 1)
            return [];

        var scored = new List<(ulong VertexId, float Score)>(_postings.Count);
        var recon = new float[_dimensions];
        for (var i = 0; i < _postings.Count; i++)
        {
            Reconstruct(i, recon);
            var score = GraphExactKnn.Score(_metric, query, recon);
            scored.Add((_postings[i].VertexId, score));
        }

        return GraphExactKnn.SelectTopK(scored, k);
    }

    /// <summary>
    /// reconScratch needs room for the full dimension count, because Reconstruct writes every
    /// subspace slice into it.
    /// </summary>
    internal float ScoreCoded(ReadOnlySpan<float> query, int postingIndex, Span<float> reconScratch)
    {
        Reconstruct(postingIndex, reconScratch);
        return GraphExactKnn.Score(_metric, query, reconScratch);
    }

    internal GraphPqSnapshot Capture()
    {
        // An empty quantizer reports the configured codebook size, not the effective size of zero.
        if (_postings.Count == 0)
            return new GraphPqSnapshot(_parameters.Subspaces, _parameters.CodebookSize, [], [], _parameters.Residual);

        return new GraphPqSnapshot(
            _parameters.Subspaces,
            _codebookSize,
            _codebooks.ToArray().ToImmutableArray(),
            _codes.ToArray().ToImmutableArray(),
            _parameters.Residual);
    }

    /// <summary>
    /// The codes here stand for the residual from centroid, so the centroid is added back before
    /// scoring; fullScratch's length sets how many elements are summed.
    /// </summary>
    internal float ScoreResidualCoded(
        ReadOnlySpan<float> query,
        ReadOnlySpan<float> centroid,
        int postingIndex,
        Span<float> residualScratch,
        Span<float> fullScratch)
    {
        Reconstruct(postingIndex, residualScratch);
        for (var i = 0; i < fullScratch.Length; i++)
            fullScratch[i] = centroid[i] + residualScratch[i];

        return GraphExactKnn.Score(_metric, query, fullScratch);
    }

    internal Result TryLoad(IReadOnlyList<(ulong VertexId, float[] Vector)> postings, GraphPqSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(postings);
        ArgumentNullException.ThrowIfNull(snapshot);
        Clear();
        // Empty postings accept only a snapshot that has neither codes nor codebooks.
        if (postings.Count == 0)
        {
            if (snapshot.Codes.Length != 0 || snapshot.Codebooks.Length != 0)
                return Result.Error(GraphErrors.Format("Empty PQ postings cannot carry codes."));
            return Result.Success();
        }

        if (snapshot.Subspaces != _parameters.Subspaces)
            return Result.Error(GraphErrors.Format($"PQ snapshot subspaces {snapshot.Subspaces} ≠ parameters {_parameters.Subspaces}."));
        // Codes are stored as bytes, so a codebook cannot hold more than 256 centroids.
        if (snapshot.CodebookSize is < 1 or > 256)
            return Result.Error(GraphErrors.Format("PQ codebook size out of range."));

        _dimensions = postings[0].Vector.Length;
        if ((_dimensions % snapshot.Subspaces) != 0)
            return Result.Error(GraphErrors.Format("PQ dimensions must be divisible by subspaces."));

        _subDim = _dimensions / snapshot.Subspaces;
        _codebookSize = snapshot.CodebookSize;
        var expectedCodebooks = snapshot.Subspaces * snapshot.CodebookSize * _subDim;
        if (snapshot.Codebooks.Length != expectedCodebooks)
            return Result.Error(GraphErrors.Format($"PQ codebook length {snapshot.Codebooks.Length} ≠ expected {expectedCodebooks}."));
        if (snapshot.Codes.Length != postings.Count * snapshot.Subspaces)
            return Result.Error(GraphErrors.Format($"PQ codes length {snapshot.Codes.Length} ≠ postings×subspaces."));

        // On an error return, the fields and postings set so far stay as they are until the next
        // Clear.
        foreach (var posting in postings)
        {
            if (posting.Vector.Length != _dimensions)
                return Result.Error(GraphErrors.Format("PQ posting dimension mismatch during load."));
            _postings.Add(posting);
        }

        _codebooks = snapshot.Codebooks.AsSpan().ToArray();
        _codes = snapshot.Codes.AsSpan().ToArray();

        // Checking every code keeps Reconstruct's centroid slices inside the codebook array.
        for (var i = 0; i < _codes.Length; i++)
        {
            if (_codes[i] >= _codebookSize)
                return Result.Error(GraphErrors.Format($"PQ code {_codes[i]} out of range for codebook."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Lloyd's k-means on one slice for a fixed TrainIterations rounds, with no convergence test.
    /// </summary>
    private void TrainSubspace(int subspace)
    {
        var k = _codebookSize;
        for (var centroid = 0; centroid < k; centroid++)
        {
            // Seeds are spread evenly over the postings: 100 postings with k=4 seed from postings
            // 0, 25, 50 and 75.
            var sourcePosting = (centroid * _postings.Count) / k;
            CopySubvector(_postings[sourcePosting].Vector, subspace, CodebookCentroid(subspace, centroid));
        }

        var assignments = new int[_postings.Count];
        for (var iter = 0; iter < TrainIterations; iter++)
        {
            for (var posting = 0; posting < _postings.Count; posting++)
            {
                var best = 0;
                var bestDist = float.PositiveInfinity;
                var sub = Subvector(_postings[posting].Vector, subspace);
                for (var centroid = 0; centroid < k; centroid++)
                {
                    var dist = L2Squared(sub, CodebookCentroid(subspace, centroid));
                    // Scanning centroids in ascending order means the lowest-index nearest
                    // centroid wins a tie.
                    if (dist < bestDist || (dist.Equals(bestDist) && centroid < best))
                    {
                        bestDist = dist;
                        best = centroid;
                    }
                }

                assignments[posting] = best;
            }

            var sums = new float[k * _subDim];
            var counts = new int[k];
            for (var posting = 0; posting < _postings.Count; posting++)
            {
                var centroid = assignments[posting];
                counts[centroid]++;
                var sub = Subvector(_postings[posting].Vector, subspace);
                var offset = centroid * _subDim;
                for (var d = 0; d < _subDim; d++)
                    sums[offset + d] += sub[d];
            }

            for (var centroid = 0; centroid < k; centroid++)
            {
                // A centroid that receives no postings keeps its previous value.
                if (counts[centroid] == 0)
                    continue;
                var span = CodebookCentroid(subspace, centroid);
                var inv = 1f / counts[centroid];
                var offset = centroid * _subDim;
                for (var d = 0; d < _subDim; d++)
                    span[d] = sums[offset + d] * inv;
            }
        }
    }

    /// <summary>
    /// Picks the nearest centroid in each subspace using the same tie rule as training.
    /// </summary>
    private void EncodePosting(int postingIndex)
    {
        for (var subspace = 0; subspace < _parameters.Subspaces; subspace++)
        {
            var best = 0;
            var bestDist = float.PositiveInfinity;
            var sub = Subvector(_postings[postingIndex].Vector, subspace);
            for (var centroid = 0; centroid < _codebookSize; centroid++)
            {
                var dist = L2Squared(sub, CodebookCentroid(subspace, centroid));
                if (dist < bestDist || (dist.Equals(bestDist) && centroid < best))
                {
                    bestDist = dist;
                    best = centroid;
                }
            }

            _codes[postingIndex * _parameters.Subspaces + subspace] = (byte)best;
        }
    }

    /// <summary>
    /// Concatenates the centroids chosen for each subspace, giving an approximation of the posting
    /// vector.
    /// </summary>
    private void Reconstruct(int postingIndex, Span<float> destination)
    {
        for (var subspace = 0; subspace < _parameters.Subspaces; subspace++)
        {
            var code = _codes[postingIndex * _parameters.Subspaces + subspace];
            CodebookCentroid(subspace, code).CopyTo(destination[(subspace * _subDim)..((subspace + 1) * _subDim)]);
        }
    }

    /// <summary>
    /// Example: subspace 2, centroid 5, codebook size 16 and _subDim 4 start at (2×16+5)×4 = 148.
    /// </summary>
    private Span<float> CodebookCentroid(int subspace, int centroid) =>
        _codebooks.AsSpan((subspace * _codebookSize + centroid) * _subDim, _subDim);

    private ReadOnlySpan<float> Subvector(float[] embedding, int subspace) =>
        embedding.AsSpan(subspace * _subDim, _subDim);

    /// <summary>
    /// The slice width is taken from destination's length, so this method needs no instance state.
    /// </summary>
    private static void CopySubvector(float[] embedding, int subspace, Span<float> destination)
    {
        var subDim = destination.Length;
        embedding.AsSpan(subspace * subDim, subDim).CopyTo(destination);
    }

    /// <summary>
    /// Squared distance without a square root, which is enough to compare distances; the loop uses
    /// a's length.
    /// </summary>
    private static float L2Squared(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        var sum = 0f;
        for (var i = 0; i < a.Length; i++)
        {
            var d = a[i] - b[i];
            sum += d * d;
        }

        return sum;
    }
}
