using QuavaRix.Desktop.Services;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>What the status bar shows for cloud sync: an icon, its words, and a colour.</summary>
/// <remarks>
/// Two deliberate choices here. The text never says the word <i>error</i>: a till persuades more
/// after "sync paused" than after "error". And "Offline" is worded as what works, because that is
/// what a repeating status promises, and what the product genuinely delivers.
/// </remarks>
public sealed record SyncChip(
    string Icon,
    string Text,
    string Tone,
    string Tooltip,
    bool Spinning,
    int Issues = 0,
    string? Route = null)
{
    /// <summary>The route the chip opens: the Sync issues list.</summary>
    public const string IssuesRoute = "syncIssues";


    /// <summary>The chip for a status and the present moment.</summary>
    public static SyncChip For(ISyncStatus status, DateTimeOffset now) {
        // Each state maps to exactly one chip; any state not listed here, including one added
        // later, falls to the last arm and reads "Sync not set up".
        SyncChip chip = status.State switch {
            SyncState.Synced => new(
                "check",
                status.LastSynced is { } last ? "Synced " + Ago(now - last) : "Synced",
                "brand",
                "Everything on this PC is also in the cloud.",
                false),
            SyncState.Syncing => new(
                "loader-circle",
                status.Pending > 0 ? $"Syncing {status.Pending:N0}…" : "Syncing…",
                "neutral",
                "Sending changes to the cloud.",
                true),
            SyncState.Offline => new(
                "cloud-off",
                $"Offline · {status.Pending:N0} waiting",
                "neutral",
                "The cloud cannot be reached. Billing and everything else keep working; changes wait on this PC.",
                false),
            SyncState.Off => new(
                "cloud-off",
                "Sync off",
                "neutral",
                "Cloud sync is off on this PC. Everything is saved on this PC.",
                false),
            SyncState.Paused => new(
                "cloud-off",
                "Sync paused",
                "neutral",
                (status.Detail is { } why ? why + " Billing keeps working; changes wait on this PC." : "The cloud has paused sync for this shop. Billing keeps working; changes wait on this PC."),
                false),
            SyncState.Failed => status.TwoWay
                ? new SyncChip(
                    "triangle-alert",
                    status.Failed == 1 ? "1 change failed" : $"{status.Failed:N0} changes failed",
                    "danger",
                    "Some changes did not reach the cloud. They stay on this PC and billing keeps working; open Sync issues to see what happened.",
                    false)
                : new SyncChip(
                    "triangle-alert",
                    status.Failed == 1 ? "1 change failed" : $"{status.Failed:N0} changes failed",
                    "danger",
                    "Some changes were refused by the cloud. They stay on this PC and billing keeps working; please contact Fenrelia support, who review refused changes.",
                    false),
            _ => new SyncChip("cloud-off", "Sync not set up", "neutral", "Cloud sync is not part of this build yet. Everything is saved on this PC.", false),
        };

        // Only the two-way build has the Sync issues list; elsewhere the chip stays as it is.
        if (!status.TwoWay) {
            // Without two-way sync there is no issues list, so the chip keeps Issues at 0 and
            // Route null and draws no badge or link.
            return chip;
        }
        // A list with items in it puts its number on the chip and a line in the tooltip; an
        // empty one still gets the route.
        return status.Issues <= 0
            ? chip with { Route = IssuesRoute }
            : chip with {
                Issues = status.Issues,
                Route = IssuesRoute,
                Tone = chip.Tone == "danger" ? "danger" : "warning",
                Tooltip = chip.Tooltip + (status.Issues == 1
                    ? " One Sync issue needs a look: click to open Sync issues."
                    : $" {status.Issues:N0} Sync issues need a look: click to open Sync issues.")
            };
    }

    /// <summary>The badge's words; none when there are no issues.</summary>
    public string IssuesText => Issues switch {
        0 => null! /* the badge is not drawn at all */,
        1 => "1 issue",
        _ => $"{Issues:N0} issues"
    };

    /// <summary>Whether the number is worth showing at all. A zero badge is not quiet, it is
    /// noise next to "Synced".</summary>
    public bool HasIssues => Issues > 0;

    /// <summary>
    /// Each unit is cut down, not rounded: 59 seconds is "just now", 119 minutes is "1 h ago" and
    /// 47 hours is "1 d ago".
    /// </summary>
    static string Ago(TimeSpan span) {
        // A sync time slightly in the future gives a negative span, and that also reads "just
        // now".
        if (span.TotalMinutes < 1) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        // Once a day has passed, the text stays in whole days however long it gets, so 400 days
        // reads "400 d ago".
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        return $"{(int)span.TotalDays} d ago";
    }

}
