using System;
using QuavaRix.Counters;

namespace QuavaRix.Counters.Host;

/// <summary>
/// Decides whether a till may pair with this main counter: the compatibility levels are compared
/// first, the app versions only when those are equal.
/// </summary>
public static class VersionCheck
{
    /// <summary>Null when the till may pair; otherwise the refusal, whose code tells which side must update.</summary>
    public static PairingRefusal? Refusal(
        string? theirAppVersion, int theirCompat, string ourAppVersion, int ourCompat)
    {
        // A missing or unreadable version parses as 0.0, so it sorts below any real release, e.g.
        // null against "2.1.0" asks this PC to update.
        var them = Parse(theirAppVersion);
        var us = Parse(ourAppVersion);
        // The compatibility level outranks the app version: a till on compat 3 with app 1.0 still
        // sorts above a counter on compat 2 with app 5.0.
        var ours = theirCompat.CompareTo(ourCompat);
        var order = ours != 0 ? ours : them.CompareTo(us);

        // Only an exact tie on both compat level and parsed version may pair; "2.1" and "2.1.0"
        // differ, since Version counts the missing build as lower.
        if (order == 0) return null;

        // Negative order means the till is behind, so the till updates; positive means the main
        // counter is behind.
        return order < 0
            ? new PairingRefusal(
                LanErrors.UpdateThisPc,
                $"This PC runs QuavaRix {theirAppVersion ?? "(unknown)"}; the main counter runs {ourAppVersion}."
                    + $" Update this PC to QuavaRix {ourAppVersion}, then open QuavaRix again.")
            : new PairingRefusal(
                LanErrors.UpdateMainCounter,
                $"The main counter runs QuavaRix {ourAppVersion}, older than this PC's {theirAppVersion}."
                    + $" Update the main counter first, then open QuavaRix here again.");
    }

    // Pre-release and build suffixes are dropped; missing or unreadable text counts as 0.0.
    private static Version Parse(string? text) =>
        Version.TryParse((text ?? string.Empty).Split('-', '+')[0], out var v)
            ? v
            : new Version(0, 0);
}
