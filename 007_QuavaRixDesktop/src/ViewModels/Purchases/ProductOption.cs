/*
 * Wraps a catalog Product with its list index for display and adds an observable highlight flag.
 * Title and Caption are read from the Product each time they are accessed.
 */
using System;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Purchases;

public sealed partial class ProductOption : ObservableObject
{
    [ObservableProperty] private bool _isHighlighted;

    public ProductOption(Product product, int index)
    {
        Product = product;
        Index = index;
    }

    public Product Product { get; }
    public int Index { get; }
    public string Title => Product.Name;
    /// <summary>
    /// Recomputed from Product on every read, but this class sends no change notice for it, so a
    /// bound view refreshes only when it reads the value again.
    /// </summary>
    public string Caption => "Stock: " + StockText.Stock(Product.Quantity, Product.UnitType, Product.PackSize)
                             + "  ·  Last Price: " + Rs.Tight(Product.PurchasePrice);
}
