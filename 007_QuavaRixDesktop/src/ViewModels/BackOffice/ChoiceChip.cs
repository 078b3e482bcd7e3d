using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.BackOffice;

/// <summary>One selectable chip: a key, the label shown, an optional icon and an optional count.</summary>
public sealed partial class ChoiceChip : ObservableObject
{
    /// <summary>
    /// The key identifies the chip, and the label is what is shown.
    /// </summary>
    public ChoiceChip(string key, string label, string? icon = null)
    {
        Key = key;
        Label = label;
        Icon = icon;
    }

    public string Key { get; }
    public string Label { get; }
    public string? Icon { get; }

    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Count is held as text, so it is shown exactly as given. Null means no count is shown.
    /// </summary>
    [ObservableProperty] private string? _count;
}
