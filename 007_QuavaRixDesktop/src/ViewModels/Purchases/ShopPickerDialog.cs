using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// Ask which of the supplier's shops a purchase is for: Up/Down to move, Enter to pick.
/// The first shop starts highlighted.
/// </summary>
public sealed partial class ShopPickerDialog : PageDialog<Shop>
{
    private readonly IReadOnlyList<ShopOption> _rows;
    private int _highlight;

    public ShopPickerDialog(IReadOnlyList<Shop> shops)
    {
        // The rows are built once from the list passed in; later changes to that list are not
        // picked up.
        _rows = shops.Select((s, i) => new ShopOption(s, i)).ToList();
        // With no shops, index 0 matches no row, but _highlight stays 0, so the range check on
        // Enter is what stops an out-of-range pick.
        Highlight(0);
    }

    public override string Title => "Buy from which shop?";
    public override string Icon  => "store";
    public override double Width => 440;

    public IReadOnlyList<ShopOption> Rows => _rows;

    [RelayCommand]
    public void Pick(ShopOption row)
    {
        if (row is not null)
        {
            Complete(row.Shop);
        }
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (modifiers != ModifierKeys.None)
        {
            return false;
        }

        // Move is given the row count, so stepping stays within the list.
        if (key is Key.Down or Key.Up)
        {
            Highlight(PageDialog.Move(_highlight, _rows.Count, key));
            return true;
        }

        // Enter needs a highlighted index inside the list; otherwise the key is left unhandled.
        if (key == Key.Enter && _highlight >= 0 && _highlight < _rows.Count)
        {
            Pick(_rows[_highlight]);
            return true;
        }

        return false;
    }

    private void Highlight(int index)
    {
        _highlight = index;

        foreach (ShopOption row in _rows)
        {
            row.IsHighlighted = row.Index == index;
        }
    }
}

/// <summary>One of the supplier's shops in the picker.</summary>
public sealed partial class ShopOption(Shop shop, int index) : ObservableObject
{
    public Shop Shop { get; } = shop;
    public int  Index { get; } = index;

    public string Name => Shop.ShopName;

    /// <summary>
    /// The proprietor, then the area, then whether the shop is already linked;
    /// blank parts are left out.
    /// </summary>
    public string Details => string.Join("  ·  ", new[]
    {
        DartText.IsBlank(Shop.ProprietorName) ? null : Shop.ProprietorName,
        DartText.IsBlank(Shop.Area) ? null : Shop.Area,
        Shop.LinkedSupplierId is > 0 ? "already linked" : null,
    }.OfType<string>());

    [ObservableProperty]
    private bool _isHighlighted;
}
