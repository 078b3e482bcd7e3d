using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// One collapsible section of the navigation menu.
/// </summary>
public sealed partial class NavSectionViewModel : ObservableObject
{
    public NavSectionViewModel(string? label, IReadOnlyList<NavItemViewModel> items, bool isFirst, bool expanded,
        Action<NavSectionViewModel> toggled)
    {
        _toggled = toggled;

        // The unlabelled group is always expanded; the others start as the caller says.
        _isExpanded = label is null || expanded;
        Label = label;
        Items = items;
        IsFirst = isFirst;
    }

    private readonly Action<NavSectionViewModel> _toggled;

    /// <summary>Null for the unlabelled group.</summary>
    public string? Label { get; }

    public IReadOnlyList<NavItemViewModel> Items { get; }

    /// <summary>Whether this is the first group.</summary>
    public bool IsFirst { get; }

    public bool HasLabel => Label is not null;

    /// <summary>
    /// A gap only separates an unlabelled group that follows others; the first one needs none.
    /// </summary>
    public bool NeedsGap => Label is null && !IsFirst;

    public bool ShowItems => IsExpanded;

    /// <summary>The page count shown beside the label.</summary>
    public string CountText => Items.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>Whether one of this group's pages is open right now.</summary>
    public bool HasActive => Items.Any(i => i.IsActive);

    // The toggle's name: the group, the action a click takes, and the page count.
    public string ToggleName => $"{Label}: {(IsExpanded ? "close" : "open")} ({Items.Count} pages)";

    /// <summary>
    /// Opens or closes the group and tells the owner. The unlabelled group can't be closed.
    /// </summary>
    [RelayCommand]
    private void Toggle()
    {
        if (Label is null)
        {
            return;
        }

        IsExpanded = !IsExpanded;
        // ToggleName reads IsExpanded but is not in the generated notify list, so it is raised by
        // hand after each change.
        OnPropertyChanged(nameof(ToggleName));
        // The owner hears only user toggles, not Reveal, so it can keep the user's choice apart
        // from automatic opening.
        _toggled(this);
    }

    /// <summary>Opens the group if it is closed, without telling the owner.</summary>
    internal void Reveal()
    {
        // Guarded so an already open group raises no change notifications.
        if (!IsExpanded)
        {
            IsExpanded = true;
            OnPropertyChanged(nameof(ToggleName));
        }
    }

    /// <summary>
    /// Call after any item's IsActive changes; nothing else raises HasActive.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(nameof(HasActive));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowItems))]
    private bool _isExpanded;
}
