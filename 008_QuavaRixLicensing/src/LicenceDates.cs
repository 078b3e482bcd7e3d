using System;
using System.Globalization;

namespace QuavaRix.Licensing;

/// <summary>
/// Parsing + day arithmetic for the licence clock.
/// </summary>
public static class LicenceDates
{
    /// <summary>
    /// Parse a licence instant. Invariant culture + permissive white-space
    /// styles + <see cref="DateTimeStyles.AssumeLocal"/>; unparseable → null.
    /// </summary>
    public static DateTimeOffset? TryParseInstant(string text)
    {
        // Blank or white-space text is treated the same as unparseable text, so callers see a
        // single null for "no usable instant".
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Text without an offset is read as machine-local time under AssumeLocal, so the same
        // string can give different instants on tills set to different time zones.
        return DateTimeOffset.TryParse(
            text.Trim(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowLeadingWhite
                | DateTimeStyles.AllowTrailingWhite
                | DateTimeStyles.AllowInnerWhite
                | DateTimeStyles.AssumeLocal,
            out DateTimeOffset instant)
            ? instant
            : null;
    }

    /// <summary>
    /// Whole days from <paramref name="now"/> to <paramref name="expiry"/>,
    /// truncated toward zero.
    /// </summary>
    public static int DaysRemaining(DateTimeOffset expiry, DateTimeOffset now)
        => unchecked((int)((expiry - now).Ticks / TimeSpan.TicksPerDay));
}
