namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>Where a promise stands against today: already slipped, due today, or still to come.</summary>
public enum PromiseSection
{
    Late,
    Today,
    Upcoming,
}
