using System.Collections.Concurrent;

namespace QuavaRix.Counters.Host;

/// <summary>
/// Caches a completed mutation's response under its replay key so a retry of the same request
/// returns the original result instead of mutating twice. Entries older than the window are
/// removed by <see cref="Prune"/>.
/// </summary>
internal sealed class ReplayCache(TimeSpan window)
{
    private readonly ConcurrentDictionary<string, (object Result, DateTimeOffset At)> _done = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.Ordinal);

    public bool TryGet(string key, out object? result)
    {
        // Only completed keys are hits. A key that is still in flight returns false here; TryStart
        // is what blocks the duplicate.
        if (_done.TryGetValue(key, out var entry))
        {
            result = entry.Result;
            return true;
        }
        result = null;
        return false;
    }

    /// <summary>True when the caller may run the mutation; false when an identical request is
    /// already in flight.</summary>
    public bool TryStart(string key) => _inFlight.TryAdd(key, 0);

    public void Complete(string key, object? result, DateTimeOffset now)
    {
        // The result is stored before the in-flight mark is cleared. In the other order, a retry
        // arriving between the two steps could start the mutation again. A null result is stored
        // as-is, so TryGet reports a hit with null.
        _done[key] = (result!, now);
        _inFlight.TryRemove(key, out _);
    }

    public void Fail(string key) => _inFlight.TryRemove(key, out _);

    public void Prune(DateTimeOffset now)
    {
        // ConcurrentDictionary allows removing entries while it is being enumerated. Entries added
        // during the loop may or may not be checked on this pass.
        foreach (var (key, entry) in _done)
            if (now - entry.At > window) _done.TryRemove(key, out _);
    }
}
