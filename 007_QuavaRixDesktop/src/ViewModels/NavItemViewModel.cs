using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// One row in the navigation menu.
/// </summary>
public sealed partial class NavItemViewModel : ObservableObject
{
    public NavItemViewModel(NavEntry entry, bool ported, ICommand go)
    {
        Entry = entry;
        IsPorted = ported;
        GoCommand = go;
    }

    public NavEntry Entry { get; }

    /// <summary>
    /// MenuLabel overrides only the row text, so a host row like "Users &amp; Roles" can name its
    /// tabs while the tab keeps Label.
    /// </summary>
    public string Label => Entry.MenuLabel ?? Entry.Label;

    public string Icon => Entry.Icon;

    // The highlighted row.
    public bool Accent => Entry.Accent;

    // Whether the page behind this row is ported.
    public bool IsPorted { get; }

    /// <summary>
    /// Generates IsActive with change notification; the section's HasActive does not follow it and
    /// needs Refresh.
    /// </summary>
    [ObservableProperty]
    private bool _isActive;

    public ICommand GoCommand { get; }
}
