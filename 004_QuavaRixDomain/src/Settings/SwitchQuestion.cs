namespace QuavaRix.Domain.Settings;

/// <summary>
/// The confirmation shown when a module is switched, naming the consequence
/// rather than the setting.
/// </summary>
/// <param name="Title">The confirmation's title.</param>
/// <param name="Lead">The headline consequence.</param>
/// <param name="Paragraphs">Each reason to think again, one at a time.</param>
/// <param name="Confirm">The call to action — what following through will do.</param>
/// <param name="Cancel">The text of the button that backs out.</param>
public sealed record SwitchQuestion(
    string Title,
    string Lead,
    IReadOnlyList<string> Paragraphs,
    string Confirm,
    string Cancel = "Cancel");
