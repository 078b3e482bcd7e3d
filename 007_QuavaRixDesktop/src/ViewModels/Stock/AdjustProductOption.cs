using QuavaRix.Domain.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>
/// One clickable product of the list — index, name, and the live stock so the
/// operator sees the running total change with each correction.
/// </summary>
public sealed partial class AdjustProductOption : ObservableObject
{
    /// <summary>
    /// The index is fixed when the option is built, so reordering the list requires building new
    /// options.
    /// </summary>
    public AdjustProductOption(Product product, int index)
    {
        Product = product;
        Index = index;
    }

    public Product Product { get; }

    /// <summary>Panel row number ("1-", "2-" …).</summary>
    public int Index { get; }

    public string Name => Product.Name;

    /// <summary>"Total: 50 Bags + Kg (50.000 kg)" — the stock in units and kg.</summary>
    public string TotalText => "Total: " + StockAdjustmentDialog.StockOf(Product);

    /// <summary>Lit while highlighted as the item being edited.</summary>
    [ObservableProperty]
    private bool _isHighlighted;
}
