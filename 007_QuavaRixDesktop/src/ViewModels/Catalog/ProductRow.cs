/*
 * Wraps a product as one list row: the constructor computes stock text, stock tone, expiry text
 * and expiry tone once from the product and a supplied clock. All other properties read through to
 * the product on each access. Tones are plain strings ("danger", "warning", "success", "muted",
 * "neutral").
 */
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>
/// One display row in the products list — a <see cref="Product"/> plus the
/// values the screen computes for it once (stock text, expiry, tones), so the
/// UI row doesn't recompute or null-check them.
/// </summary>
public sealed class ProductRow
{
    /// <summary>
    /// The now and expiryDays values feed only the expiry tone; expiryDays is the look-ahead window
    /// passed to IsExpiringSoon.
    /// </summary>
    public ProductRow(Product product, int index, DateTime now, int expiryDays = 30)
    {
        Product = product;
        Index = index;
        StockText = Domain.Stock.StockText.Stock(product.Quantity, product.UnitType, product.PackSize);
        StockTone = ProductListFilter.StockLevel(product) switch
        {
            StockLevel.Out => "danger",
            StockLevel.Low => "warning",
            _              => "success",
        };

        // An expiry date that fails to parse gives null here, so the row shows "—".
        var expiry = LegacyDates.TryParse(product.ExpiryDate);
        ExpiryText = expiry is { } d ? Fmt.Date(d) : "—";
        // Expired is tested before expiring-soon, so a product that is both shows "danger".
        ExpiryTone = product.IsExpired(now) ? "danger"
                   : product.IsExpiringSoon(now, expiryDays) ? "warning"
                   : "muted";
    }

    public Product Product { get; }
    public long Id => Product.Id;
    public int Index { get; }

    public string Name => Product.Name;
    public string Barcode => Product.Barcode;
    /// <summary>
    /// A whitespace-only Urdu name counts as absent, so UrduSuffix is empty and NameTip omits it.
    /// </summary>
    public string? UrduName => string.IsNullOrWhiteSpace(Product.NameUrdu) ? null : Product.NameUrdu;
    public string UrduSuffix => UrduName is null ? string.Empty : "   " + UrduName;
    /// <summary>
    /// Blank parts are skipped: for name "X", no Urdu name and technical name "Y", the tip is
    /// "X\nY".
    /// </summary>
    public string NameTip => string.Join("\n", new[] { Product.Name, UrduName, Product.TechnicalName }
                                                   .Where(s => !string.IsNullOrWhiteSpace(s)));
    public string? Details
    {
        get
        {
            var d = string.Join("  ·  ", new[] { Product.Barcode, Product.TechnicalName }
                                        .Where(s => !string.IsNullOrWhiteSpace(s)));
            // Null when both barcode and technical name are blank.
            return d.Length > 0 ? d : null;
        }
    }
    public string Company => Product.Company ?? "—";
    public string Category => Product.CategoryName ?? "—";
    public string StockText { get; }
    public string StockTone { get; }
    public string SalePriceText => Fmt.Money(Product.SalePrice);
    public string PurchasePriceText => Fmt.Money(Product.PurchasePrice);
    public string ExpiryText { get; }
    public string ExpiryTone { get; }
    /// <summary>True when there's a real expiry date.</summary>
    public bool HasExpiry => ExpiryText != "—";
    public bool IsActive => Product.IsActive;
    public string StatusText => Product.IsActive ? "Active" : "Inactive";
    public string StatusTone => Product.IsActive ? "success" : "neutral";
    public string EditTip => "Edit " + Product.Name;
    public string DeleteTip => "Delete " + Product.Name;
}
