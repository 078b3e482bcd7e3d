namespace QuavaRix.Update.PrintHelper;

/// <summary>
/// How many requests in the last minute, one count for the whole helper. That is enough
/// against a page that wants to spin the shop printer forever, and it needs no per-token
/// bookkeeping that could grow.
/// </summary>
public sealed class MinuteLimiter(int perMinute, IUpdateClock clock)
{
    private readonly int _perMinute = perMinute;
    private readonly object _gate = new();
    /// <summary>
    /// MinValue as start makes the first call always open a new window.
    /// </summary>
    private DateTimeOffset _windowStart = DateTimeOffset.MinValue;
    private int _taken;
    private IUpdateClock _clock = clock;

    /// <summary>True when this request is within the limit.</summary>
    public bool TryTake()
    {
        lock (_gate)
        {
            var now = _clock.Now;
            // A clock that moved backwards also opens a new window, otherwise the limit could stay
            // closed until the clock caught up.
            if (now - _windowStart >= TimeSpan.FromMinutes(1) || now < _windowStart)
            {
                _windowStart = now;
                _taken = 0;
            }
            // Refused requests are not counted, so a burst after the limit does not extend the
            // block past the minute.
            if (_taken >= _perMinute)
            {
                return false;
            }
            _taken++;
            return true;
        }
    }
}
