namespace QuavaRix.Sync;

/// <summary>
/// The delay before attempt <i>n</i> stretches exponentially — <c>base · 2^(n-1)</c> — bounded by
/// a <b>cap</b> it never exceeds, plus up to ¼ extra as <b>jitter</b>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why cap it.</b> A site that falls offline for a night would otherwise come back owing a
/// wait of minutes or hours.
/// </para>
/// <para>
/// <b>Why jitter it.</b> Sites that lose the cloud together would otherwise retry together; without
/// jitter their next attempts would land on the cloud within the same second of each other — the
/// same shape as a thundering herd on every attempt, just smaller.
/// </para>
/// </remarks>
public sealed class Backoff
{
    private readonly Func<double> _random;

    public Backoff(TimeSpan baseDelay, TimeSpan cap, Func<double>? random = null)
    {
        if (baseDelay <= TimeSpan.Zero || cap < baseDelay)
        {
            throw new ArgumentOutOfRangeException(nameof(baseDelay), "Backoff needs 0 < base <= cap.");
        }
        Base = baseDelay;
        Cap = cap;
        _random = random ?? Random.Shared.NextDouble;
    }

    public static Backoff From(SyncOptions options, Func<double>? random = null) =>
        new(options.BackoffBase, options.BackoffCap, random);

    public TimeSpan Base { get; }
    public TimeSpan Cap { get; }

    /// <summary>The pause after a failed attempt; <paramref name="attempt"/> starts at 1.</summary>
    public TimeSpan Delay(int attempt)
    {
        // Attempts at or below 1 get the plain base, and growth stops after 2^30 so the product
        // stays finite before the cap applies.
        var exponent = Math.Clamp(attempt - 1, 0, 30);
        var grown = Base.TotalMilliseconds * Math.Pow(2, exponent);
        // Jitter adds 0 to 25% even if the random source strays outside 0..1. For example, base 2
        // s, attempt 3 and random 0.4 give 8 s × 1.1 = 8.8 s.
        var jitter = Math.Clamp(_random(), 0, 1) * 0.25;
        // The cap is applied after jitter, so a delay never exceeds it, and near the cap the
        // jitter disappears.
        return TimeSpan.FromMilliseconds(
            Math.Round(Math.Min(Cap.TotalMilliseconds, grown * (1 + jitter))));
    }
}
