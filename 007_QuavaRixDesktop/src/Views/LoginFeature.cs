namespace QuavaRix.Desktop.Views;

/// <summary>
/// One item of the feature list under the wordmark: an icon key and its text.
/// </summary>
public sealed record LoginFeature(string Icon, string Text);
