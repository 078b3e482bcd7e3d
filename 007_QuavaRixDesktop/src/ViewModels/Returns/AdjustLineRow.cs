using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Adjustments;
using QuavaRix.Domain.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>One line of a rate adjustment — the sold rate beside an editable new one, with the
/// line's own effect (signed, so a rate cut shows minus and a rise plus).</summary>
public sealed partial class AdjustLineRow : ObservableObject
{
    private readonly BillAdjustmentDialog _owner;

    [ObservableProperty]
    private string _newRateText;

    internal AdjustLineRow(BillAdjustmentDialog owner, SaleItem item)
    {
        _owner = owner;
        Item = item;
        // The field starts at the sold rate, so an untouched line is unchanged and shows no
        // difference.
        _newRateText = Num.Text(item.SalePrice);
    }

    public SaleItem Item { get; }
    public string Product => Item.ProductName;

    /// <summary>The line's quantity and unit, joined — one field for the view to show.</summary>
    public string QtyText => (Num.Text(Item.Quantity) + " " + Item.UnitType).Trim();

    public string OldRateText => Fmt.Money(Item.SalePrice);

    /// <summary>The new rate as read from the field; an empty or unreadable field falls back to the
    /// old rate, so a half-typed value never silently zeroes a line.</summary>
    public decimal NewRate { get => Num.Parse(NewRateText) is { } v && v >= 0 ? v : Item.SalePrice; }

    /// <summary>True once the new rate differs from the old — decides whether the difference
    /// figure is shown at all.</summary>
    public bool IsChanged => NewRate != Item.SalePrice;

    /// <summary>This line as an adjustment line, for the preview to total.</summary>
    public AdjustmentLine ToLine()
        => new(Item.Id, Item.ProductName, Item.Quantity, Item.UnitType, Item.SalePrice, NewRate);

    /// <summary>The signed effect of the new rate on this line, shown against it.</summary>
    public string? DifferenceText => IsChanged ? Signed(ToLine().Difference) : null;

    /// <summary>
    /// A zero amount takes the plus sign; a cut of 2.50 reads as "− " with the money text for 2.50.
    /// </summary>
    internal static string Signed(decimal amount) => (amount < 0 ? "− " : "+ ") + Fmt.Money(Math.Abs(amount));

    partial void OnNewRateTextChanged(string value)
    {
        // DifferenceText and IsChanged are derived from NewRateText, so they are raised by hand on
        // each edit.
        OnPropertyChanged(nameof(DifferenceText));
        OnPropertyChanged(nameof(IsChanged));
        // The owner totals every row again after each keystroke.
        _owner.Recalculate();
    }
}
