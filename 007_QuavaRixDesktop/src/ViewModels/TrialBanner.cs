namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// The notice QuavaRix shows in its unlicensed state (decision .ADR-028):
/// the free trial's countdown, changing tone as it runs out. A licensed
/// machine shows none.
/// </summary>
public sealed record TrialBanner(bool Urgent, string Message)
{
    public string Tone => Urgent ? "danger" : "warning";

    public string Icon => Urgent ? "circle-alert" : "timer";

    /// Null when there is nothing to say: licensed, or no trial on record.
    public static TrialBanner? For(int? daysLeft) => daysLeft switch
    {
        < 0 => null,
        0 => new(true, "Your free trial ends today. Buy a licence to keep using QuavaRix."),
        1 => new(true, "Your free trial ends tomorrow — 1 day left."),
        int days when days <= 2 => new(true, $"Free trial — {days} days left."),
        int days => new(false, $"Free trial — {days} days left."),
        null => null,
    };
}
