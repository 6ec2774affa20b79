using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Threading;

namespace PelraNor.Diagnostics;

/// <summary>
/// Bounded in-memory ring of queries that crossed the configured latency threshold.
/// Thread-safe; oldest entries are evicted when <see cref="GraphSlowQueryLogOptions.Capacity"/> is reached.
/// </summary>
internal sealed class GraphSlowQueryLog
{
    private readonly Lock _gate = new();
    private readonly Queue<GraphSlowQueryEntry> _entries = new();
    private readonly GraphSlowQueryLogOptions _options;

    /// <summary>Creates a log with the given options.</summary>
    public GraphSlowQueryLog(GraphSlowQueryLogOptions options)
    {
        _options = options;
    }

    internal GraphSlowQueryLogOptions Options => _options;

    /// <summary>Records <paramref name="duration"/> when it meets <see cref="GraphSlowQueryLogOptions.Threshold"/>.</summary>
    internal void TryRecord(GraphQueryLanguage language, string queryText, TimeSpan duration)
    {
        // The cheap checks run before argument validation, so a null or blank text on a fast query
        // is dropped without throwing; only entries that would be stored are validated.
        if (!_options.Enabled || duration < _options.Threshold)
        {
            return;
        }

        // Validation sits outside the lock so a bad argument never throws while the gate is held.
        ArgumentException.ThrowIfNullOrWhiteSpace(queryText);

        var entry = new GraphSlowQueryEntry(language, queryText, duration, DateTimeOffset.UtcNow);
        // Enqueue and trim happen under one lock so readers never see the queue above capacity.
        using (_gate.EnterScope())
        {
            _entries.Enqueue(entry);
            // A loop rather than a single dequeue keeps the bound even if capacity were ever
            // smaller than the current count; with capacity 64, the 65th entry evicts the oldest.
            while (_entries.Count > _options.Capacity)
            {
                _entries.Dequeue();
            }
        }
    }

    /// <summary>Returns a snapshot in insertion order (oldest first).</summary>
    internal ImmutableArray<GraphSlowQueryEntry> Snapshot()
    {
        // Copying under the lock gives callers a stable array that later records or clears cannot
        // change.
        using (_gate.EnterScope())
        {
            var materialized = new GraphSlowQueryEntry[_entries.Count];
            var index = 0;
            foreach (var entry in _entries)
            {
                materialized[index] = entry;
                index++;
            }

            // The array is fresh and never escapes except through this wrapper, so wrapping
            // without a copy keeps the result immutable.
            return ImmutableCollectionsMarshal.AsImmutableArray(materialized);
        }
    }

    /// <summary>Removes every recorded entry.</summary>
    internal void Clear()
    {
        using (_gate.EnterScope())
        {
            _entries.Clear();
        }
    }
}
