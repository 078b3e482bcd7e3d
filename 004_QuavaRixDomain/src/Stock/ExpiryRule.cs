using QuavaRix.Core;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// The expiry verdict: a batch expiring today or earlier is expired, and one
/// expiring within the warning days is soon. Two reads of one date, never
/// collapsed.
/// </summary>
public static class ExpiryRule
{
    /// <summary>Expired at or before today.</summary>
    public static bool IsExpired(DateOnly expiry, DateOnly today) => expiry <= today;

    /// <summary>Expiring within the warning window, inclusive of the last warning day.</summary>
    public static bool IsWithinWarning(DateOnly expiry, DateOnly today, int days)
        => expiry <= today.AddDays(Days(days));

    /// <summary>
    /// How the warning window reads from its setting. Non-positive days fall
    /// back to thirty: a zero or garbled setting does not turn the warning off.
    /// </summary>
    public static int Days(int days) => days <= 0 ? 30 : days;

    /// <summary>
    /// The expired cut's lexical bound, for the SQL tier: every stored date is
    /// date-only text, which orders by the day, so a compare against the day
    /// after now's day selects the expired and no other.
    /// </summary>
    public static string ExpiredBelow(DateTime now)
        => LegacyDates.ToDateOnly(now.Date.AddDays(1));

    /// <summary>
    /// The warning cut's lexical bound: a day beyond the window's last day,
    /// matching <see cref="IsWithinWarning"/>.
    /// </summary>
    public static string WarningBelow(DateTime now, int days)
        => LegacyDates.ToDateOnly(now.Date.AddDays(Days(days) + 1));
}
