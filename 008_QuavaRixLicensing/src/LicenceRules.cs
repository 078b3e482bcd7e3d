using System;
namespace QuavaRix.Licensing;

/// <summary>
/// The expiry rules, as pure functions over a stored <see cref="LicenceState"/> and
/// a trusted clock. No I/O, no clock of its own, no server involved.
/// </summary>
public static class LicenceRules
{
    /// <summary>
    /// Decides whether the app may run, using the clock the caller supplies as
    /// trusted rather than the local one.
    /// </summary>
    public static LicenceCheck Check(LicenceState state, DateTimeOffset trustedNow)
    {
        ArgumentNullException.ThrowIfNull(state);

        if (!state.IsActivated)
        {
            return new(LicenceStatus.NotActivated, trustedNow, null, null, false, null);
        }

        if (state.ExpiryInstant is not { } expiry)
        {
            // A licence without an expiry never lapses.
            return new(LicenceStatus.Activated, trustedNow, null, null, false, null);
        }

        var days = LicenceDates.DaysRemaining(expiry, trustedNow);

        // Expiry is exclusive: at exactly the expiry instant the licence counts as lapsed and
        // falls through to the grace check.
        if (trustedNow < expiry)
        {
            return new(LicenceStatus.Activated,
                trustedNow,
                expiry,
                days,
                InOfflineGrace: false,
                GraceEndsAt: null);
        }

        // The licence has lapsed. Inside the offline grace window it still runs;
        // past it, the status tells a lapsed trial apart from a lapsed licence.
        var graceDays = Math.Max(0, state.OfflineGraceDays);
        // A negative grace from the stored state is clamped to zero above, so it grants no grace
        // rather than shortening the licence.
        if (graceDays > 0)
        {
            var graceEnds = expiry.AddDays(graceDays);
            // Grace is measured from expiry, not from now. With expiry on 1 March and 7 grace
            // days, the app runs until just before 8 March.
            if (trustedNow < graceEnds)
            {
                return new(LicenceStatus.Activated, trustedNow, expiry, days,
                    InOfflineGrace: true, GraceEndsAt: graceEnds);
            }
        }

        // Past grace, DaysRemaining is still reported (negative), so callers can show how long ago
        // it lapsed.
        return new(state.IsTrial ? LicenceStatus.TrialExpired : LicenceStatus.Expired, trustedNow, expiry, days, InOfflineGrace: false, GraceEndsAt: null);
    }
}
