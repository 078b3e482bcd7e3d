using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>One selectable filter pill above a credit list (Completed, Recovery …).</summary>
public sealed partial class FilterChip : ObservableObject
{
    public FilterChip(string label) => Label = label;

    public string Label { get; }
    /// <summary>True for the "Recovery" pill.</summary>
    public bool IsRecovery => Label == "Recovery";
    [ObservableProperty] private bool _isSelected;
}
