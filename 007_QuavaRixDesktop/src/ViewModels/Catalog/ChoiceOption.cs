/*
 * Holds one row of a choice list: a value, an optional description, whether it is the current
 * choice, its position, and a highlight flag that can change.
 */
using QuavaRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>
/// One row of the choice list.
/// </summary>
public sealed partial class ChoiceOption : ObservableObject
{
    public ChoiceOption(string value, string? description, bool isCurrent, int index)
    {
        Value = value;
        Description = description;
        IsCurrent = isCurrent;
        Index = index;
    }

    public string Value { get; }
    public string? Description { get; }

    public bool HasDescription => Description is not null;
    /// <summary>
    /// The value "Other" shows a dash as its code instead of its own text.
    /// </summary>
    public string Code => Value == "Other" ? "—" : Value;
    public string Text => Description ?? Value;

    public bool IsCurrent { get; }
    public bool IsOther => Value == "Other";
    public int Index { get; }

    [ObservableProperty]
    private bool _isHighlighted;
}
