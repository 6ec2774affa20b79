namespace PelraNor.Diagnostics;

/// <summary>
/// Tuning for <see cref="GraphQueryDiagnostics"/> slow-query capture.
/// Capacity is a ring size (oldest entries drop first once full).
/// </summary>
public sealed class GraphSlowQueryLogOptions
{
    /// <summary>Default production-quiet log (50 ms threshold, 64 entries).</summary>
    public static GraphSlowQueryLogOptions Default { get; } = new();

    /// <summary>When false, <see cref="GraphQueryDiagnostics.TryRecordSlowQuery"/> is a no-op.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Minimum wall-clock duration to capture.</summary>
    public TimeSpan Threshold { get; init; } = TimeSpan.FromMilliseconds(50);

    /// <summary>Maximum retained entries (must be ≥ 1).</summary>
    public int Capacity { get; init; } = 64;

    /// <summary>Validates the options.</summary>
    /// <exception cref="ArgumentOutOfRangeException">Invalid threshold or capacity.</exception>
    public void Validate()
    {
        // Capacity below 1 would make the trim loop discard every entry, including the one just
        // added.
        ArgumentOutOfRangeException.ThrowIfLessThan(Capacity, 1, nameof(Capacity));
        // A zero threshold is allowed and captures every query, since a duration is only skipped
        // when it is strictly below the threshold.
        ArgumentOutOfRangeException.ThrowIfLessThan(Threshold, TimeSpan.Zero, nameof(Threshold));
    }
}
