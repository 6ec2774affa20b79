namespace PelraNor.Vector;

/// <summary>IVF list count (Nlist) and lists probed per search (Nprobe).</summary>
public sealed record GraphIvfParameters(int Nlist = 16, int Nprobe = 8)
{
    public static GraphIvfParameters Default { get; } = new();
}
