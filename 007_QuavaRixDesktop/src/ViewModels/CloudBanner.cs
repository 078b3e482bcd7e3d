using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Sync;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// The notice QuavaRix shows while a machine has Cloud on and its plan is
/// on the way to running out (decision .ADR-153). Mirrors
/// <see cref="TrialBanner"/>: a machine that is fine gets none, one whose
/// plan is due soon gets a warning, one whose plan has lapsed gets a
/// countdown, and one whose plan has ended is told it works as Offline.
/// </summary>
public sealed record CloudBanner(
    CloudPlanBanner Kind,
    string Tone,
    string Icon,
    string Message,
    string RenewUrl)
{
    public static CloudBanner? For(CloudPlanState plan)
    {
        // A plan with no renew address of its own falls back to the general plans page.
        var url = plan.RenewUrl ?? PlansUrl;
        var paidUntil = Date(plan.PaidUntil);
        // This phrase is used mid-sentence and, when due today, with its first letter raised:
        // "QuavaRix locks today."
        var stops = plan.LocksLicence ? "QuavaRix locks" : "cloud sync and the web panel stop";

        return plan.Banner switch
        {
            CloudPlanBanner.DueSoon => new CloudBanner(
                plan.Banner,
                "warning",
                "calendar-clock",
                "Your Cloud plan is due on " + paidUntil + ".",
                RenewUrl: url),

            CloudPlanBanner.Grace => new CloudBanner(
                plan.Banner,
                "danger",
                "circle-alert",
                "Your Cloud plan was due on " + paidUntil + ". " + plan.DaysLeft switch
                {
                    <= 0 => $"{char.ToUpperInvariant(stops[0])}{stops.Substring(1)} today.",
                    1 => "1 day left before " + stops + ".",
                    _ => $"{plan.DaysLeft} days left before {stops}.",
                },
                url),

            CloudPlanBanner.BackToOffline => new CloudBanner(
                plan.Banner,
                "neutral",
                "cloud-off",
                "Your Cloud plan has ended. QuavaRix works as Offline; renew to turn cloud sync and the web panel back on.",
                RenewUrl: url),

            _ => null,
        };
    }

    /// Where a plan is paid for — the page a renew button opens.
    public static readonly string PlansUrl = CloudAddress.Page("/portal/plans");

    /// <summary>
    /// A missing date shows a dash; otherwise the instant is shown as a calendar date at
    /// LegacyDates.PakistanOffset, so the day does not shift with the PC's own time zone.
    /// </summary>
    private static string Date(DateTimeOffset? at)
        => at is not { } when
            ? "—"
            : when.ToOffset(LegacyDates.PakistanOffset).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}
