namespace PelraNor.Vector;

/// <summary>
/// A vector index over one embedding field of a label. A null <c>Hnsw</c> or <c>Ivf</c> block means
/// its defaults; a null <c>Pq</c> means no product quantization.
/// </summary>
public sealed record GraphVectorIndexDescriptor(
    string LabelName,
    string PropertyFieldName,
    int Dimensions,
    GraphVectorMetric Metric = GraphVectorMetric.Cosine,
    GraphVectorIndexKind Kind = GraphVectorIndexKind.Exact,
    GraphHnswParameters? Hnsw = null,
    GraphIvfParameters? Ivf = null,
    GraphPqParameters? Pq = null);
