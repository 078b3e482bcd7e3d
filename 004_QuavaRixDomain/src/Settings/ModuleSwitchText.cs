namespace QuavaRix.Domain.Settings;

/// <summary>
/// What switching one module means, said in a single paragraph for each state.
/// </summary>
/// <param name="Key">The setting key.</param>
/// <param name="Title">The switch as the shopkeeper sees it.</param>
/// <param name="OnText">What switching ON means.</param>
/// <param name="OffText">What switching OFF would take away, or null to reuse <paramref name="OnText"/>.</param>
public sealed record ModuleSwitchText(string? Key, string Title, string OnText, string? OffText = null)
{
    /// <summary>
    /// The paragraph for the state being asked about.
    /// </summary>
    public string Text(bool on) => on ? OnText : OffText ?? OnText;
}
