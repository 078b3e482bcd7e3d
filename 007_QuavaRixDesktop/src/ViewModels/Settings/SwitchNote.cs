namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// One consequence line after the On/Off switches on Settings. <c>Tone</c> and <c>Icon</c> pick the colour
/// and the icon.
/// </summary>
public sealed record SwitchNote(string Text, string Tone, string Icon);
