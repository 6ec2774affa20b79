namespace PelraNor.Text;

/// <summary>BM25 term-frequency saturation (K1) and length normalisation (B).</summary>
public sealed record GraphBm25Parameters(float K1, float B)
{
    public static GraphBm25Parameters Default { get; } = new(1.2f, 0.75f);
}
