/*
 * Holds one side-menu entry: a fixed key, label, blurb and icon, plus an observable selection
 * flag. SettingsViewModel.OpenAsync sets that flag true on at most one entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>One entry in the Settings side menu.</summary>
public sealed partial class SettingsSectionItem : ObservableObject
{
    /// <summary>
    /// The generated IsSelected property raises change notifications, so the menu highlight follows
    /// OpenAsync.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public SettingsSectionItem(string key, string label, string blurb, string icon)
    {
        Key = key;
        Label = label;
        Blurb = blurb;
        Icon = icon;
    }

    public string Key { get; }
    public string Label { get; }
    public string Blurb { get; }
    public string Icon { get; }
}
