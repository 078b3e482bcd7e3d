using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// A product the cashier can add, shaped for the list. <see cref="Index"/> is its place in
/// the list, so arrow keys can move the highlight one row at a time.
/// </summary>
public sealed partial class PosProductRow(QuavaRix.Domain.Catalog.Product product, string saleType, int index) : ObservableObject
{
    public QuavaRix.Domain.Catalog.Product Product { get; } = product;

    public int Index { get; } = index;

    public string Name => Product.Name;

    /// <summary>
    /// The product's Urdu name, when it has one. <c>null</c> when it has not.
    /// </summary>
    public string? NameUrdu => string.IsNullOrWhiteSpace(Product.NameUrdu) ? null : Product.NameUrdu;

    /// <summary>The first letter of the product's name.</summary>
    public string Initial => Product.Name.Length > 0
        ? Product.Name[..1].ToUpperInvariant()
        : "?";

    /// <summary>
    /// Company and technical name are left out when blank, but the stock part is always present. A
    /// full row reads company · technical name · Stock: …, and a bare one reads just Stock: ….
    /// </summary>
    public string Details
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Product.Company))
                parts.Add(Product.Company);
            if (!string.IsNullOrWhiteSpace(Product.TechnicalName))
                parts.Add(Product.TechnicalName);
            parts.Add($"Stock: {StockText.Stock(Product.Quantity, Product.UnitType, Product.PackSize, Product.BagWeightKg)}");
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>
    /// The price is worked out again on every read, from the sale type given when the row was
    /// built. A row therefore keeps its sale type, and a change of sale type needs new rows.
    /// </summary>
    public decimal Price => PosCart.PriceFor(Product, saleType, CartScope.Calculator);

    public string PriceText => Support.Fmt.Money(Price);

    /// <summary>
    /// A non-cash sale is labelled "credit price" only when the product has a credit price above
    /// zero, and "sale price" otherwise. The sale type is compared to "Cash" with exact case.
    /// </summary>
    public string PriceNote => saleType != "Cash" && Product.CreditPrice > 0 ? "credit price"
        : saleType == "Cash" ? "cash price" : "sale price";

    public bool IsOut => Product.IsOutOfStock;

    public bool IsLow => Product.IsLowStock;

    /// <summary>
    /// The highlight raises change notices, so the list redraws as arrow keys move it from row to
    /// row. Index says which row gets it.
    /// </summary>
    [ObservableProperty]
    private bool _isHighlighted;
}
