using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using QuavaRix.Domain.Wholesale;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// One row of the search list: a product and the two lines the owner reads it by. The detail
/// line is company · technical name · stock. The price is the till's search price.
///
/// <para><c>IsHighlighted</c> is set by the list for the row it marks.</para>
/// </summary>
public sealed partial class WholesaleProductRow : ObservableObject
{
    public WholesaleProductRow(Product product, int index)
    {
        Product = product;
        Index = index;
    }

    public Product Product { get; }

    /// <summary>The row's zero-based position in the list.</summary>
    public int Index { get; }

    public string Name => Product.Name;

    /// <summary>The Urdu name line, null when the product has none — the row hides it then.</summary>
    public string? NameUrdu =>
        string.IsNullOrWhiteSpace(Product.NameUrdu) ? null : Product.NameUrdu;

    /// <summary>The avatar's letter: the name's first letter, uppercased.</summary>
    public string Initial =>
        Product.Name.Length > 0 ? Product.Name[..1].ToUpperInvariant() : "?";

    /// <summary>company · technical name · stock, joined part by part, so a blank field does not
    /// leave stray separators behind.</summary>
    public string Details
    {
        get
        {
            var parts = new List<string>();
            // Blank or whitespace-only company and technical name are skipped; stock is always
            // last and always present.
            if (!string.IsNullOrWhiteSpace(Product.Company)) parts.Add(Product.Company!);
            if (!string.IsNullOrWhiteSpace(Product.TechnicalName)) parts.Add(Product.TechnicalName!);
            parts.Add($"Stock: {StockText.Stock(Product.Quantity, Product.UnitType,
                Product.PackSize, Product.BagWeightKg)}");
            // With both text fields blank the line is only the stock part, with no separator.
            return string.Join("  ·  ", parts);
        }
    }

    public string PriceText => Fmt.Money(WholesaleTill.SearchPrice(Product));

    /// <summary>The loose-units factor's one-line note ("1 dozen = 12 pcs @ Rs 5200/dz"), or
    /// null for every product that declares none — the row stays untouched then.</summary>
    public string? PriceNote => WholesaleTill.SearchNote(Product);

    public bool IsOut => Product.IsOutOfStock;

    /// <summary>
    /// A product with a loose-units note never shows the low-stock flag, even when its stock is
    /// low; out-of-stock still shows.
    /// </summary>
    public bool IsLow => PriceNote is null && Product.IsLowStock;

    [ObservableProperty]
    private bool _isHighlighted;
}
