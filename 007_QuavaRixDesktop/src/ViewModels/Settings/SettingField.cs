using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// A settings value as the screen edits it — as text.
/// </summary>
public sealed partial class SettingField : ObservableObject
{
	public SettingField(string key, string text)
	{
		_text = text;
		Key = key;
	}

	public string Key { get; }

	/// <summary>True when the value is the switch "true" — for the toggle boxes.</summary>
	public bool IsOn => Text == "true";

	[ObservableProperty]
	private string _text;

	/// <summary>
	/// IsOn is derived from Text, so every change of Text must also raise a change for IsOn.
	/// </summary>
	partial void OnTextChanged(string value)
	{
		OnPropertyChanged(nameof(IsOn));
	}
}
