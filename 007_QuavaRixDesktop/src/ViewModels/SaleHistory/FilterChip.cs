/*
 * Selectable chip with a fixed label, value and tone, where the tone defaults to "brand". Only
 * IsSelected can change after construction, and it raises a change notice when it does.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.SaleHistory;

/// <summary>A history filter chip.</summary>
public sealed partial class FilterChip : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public FilterChip(string label, string value, string tone = "brand") {
        Label = label;
        Value = value;
        Tone = tone;
    }

    public string Label { get; }
    public string Value { get; }
    public string Tone { get; }
}
