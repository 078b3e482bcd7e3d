using QuavaRix.Core;

namespace QuavaRix.Licensing;

/// <summary>
///   The licence time source: derives "now" from one persistent high-water mark, so a
///   system clock set backwards cannot move trusted now back.
///
///   <para>The mark advances only on a forward move of the injected clock; a backwards move
///   (or none) yields the stored mark.</para>
/// </summary>
///
/// <param name="clock">The injected clock the whole product dates from.</param>
/// <param name="store">The durable slot for the one licence date of truth.</param>
public sealed class TrustedClock(IClock clock, ILicenceStore store)
{
    /// <summary>
    ///   Advances the high-water mark on a forward real-world move and returns the trusted
    ///   "now" plus the possibly re-marked state: a forward system-clock move is real
    ///   elapsed time and let through whole; a backwards move (or none) holds the stored
    ///   value.
    /// </summary>
    ///
    /// <param name="state">The current durable record.</param>
    /// <param name="systemNow">The bare system clock read at the moment of the call.</param>
    /// <returns>The trusted "now" and the record, a new one when the mark moved.</returns>
    public static (DateTimeOffset Now, LicenceState State) Advance(LicenceState state, DateTimeOffset systemNow)
    {
        ArgumentNullException.ThrowIfNull(state);
        DateTimeOffset now;
        // A missing mark on first run falls to the else branch and seeds it with the system time.
        // An equal time counts as no move, so the record is not rewritten. For example, with a
        // mark of 10:00 and a system time of 09:30, now is 10:00. A system time of 10:05 gives
        // 10:05 and moves the mark to it.
        if (state.SeenMaxDate is { } mark && systemNow <= mark)
        {
            now = mark;
        }
        else
        {
            now = systemNow;
            // The with expression builds a new record and leaves the loaded one untouched, which
            // the reference check in NowAsync depends on.
            state = state with { SeenMaxDate = now };
        }

        return (now, state);
    }

    private IClock clock = clock;

    private ILicenceStore store = store;

    /// <summary>
    ///   Reads the trusted "now" and stores the record again when the mark moved.
    /// </summary>
    ///
    /// <param name="ct">Cancels the request.</param>
    /// <returns>The trusted current instant.</returns>
    public async ValueTask<DateTimeOffset> NowAsync(CancellationToken ct = default)
    {
        LicenceState loaded = await store.LoadAsync(ct).ConfigureAwait(false);
        (DateTimeOffset now, LicenceState state) = Advance(loaded, clock.Now);
        // Advance returns the same instance when the mark held, so only a forward move costs a
        // write.
        if (!ReferenceEquals(state, loaded))
        {
            await store.SaveAsync(state, ct).ConfigureAwait(false);
        }

        return now;
    }
}
