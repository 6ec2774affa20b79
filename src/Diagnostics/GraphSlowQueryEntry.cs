namespace PelraNor.Diagnostics;

/// <summary>
/// One recorded query execution that exceeded the configured slow-query threshold.
/// </summary>
/// <param name="Language">Query language used.</param>
/// <param name="QueryText">Outer query text or plan identifier.</param>
/// <param name="Duration">Wall-clock compile + execute time.</param>
/// <param name="RecordedAtUtc">UTC capture time.</param>
public sealed record GraphSlowQueryEntry(
    GraphQueryLanguage Language,
    string QueryText,
    TimeSpan Duration,
    DateTimeOffset RecordedAtUtc);
