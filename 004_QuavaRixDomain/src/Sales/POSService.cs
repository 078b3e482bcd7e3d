using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parchoon;

namespace QuavaRix.Domain.Sales;

/// <summary>One row of the in-progress sale: the product, the batch it pulls from, what it costs, and how much stock is
/// left. When a batch line is an unopened loose bag the sale carries <see cref="LooseKgPerBag"/> (its kg), so the
/// line bills by weight. Immutable, <c>record with</c> for edits.</summary>
public sealed record CartLine(
    Product Product, long? BatchId, string? BatchNumber, string? PackSize, string? UnitType,
    decimal AvailableStock, decimal Quantity, decimal SalePrice, decimal Discount, decimal? LooseKgPerBag)
{
    /// <summary>
    /// Mirrors the product's id so callers can group lines without reaching into the product.
    /// </summary>
    public long ProductId => Product.Id;

    /// <summary>True when this line is an unopened loose bag, sold by kg rather than as a whole pack.</summary>
    public bool IsLoose => LooseLine.IsLoose(LooseKgPerBag);

    /// <summary>The kg this line stocks the product for, from its bag kg.</summary>
    public decimal LooseKg => LooseLine.LooseKg(Quantity, LooseKgPerBag);

    /// <summary>The line's bill: loose lines are billed by kg, every other line per pack.</summary>
    public decimal Total => LooseLine.Total(Quantity, SalePrice, Discount, LooseKgPerBag);

    /// <summary>Net cost of one unit — the sale price less the discount.</summary>
    public decimal UnitTotal => SalePrice - Discount;

    /// <summary>The pack label shown beside the quantity: the cart line's own pack, else nothing.</summary>
    public string SizeLabel
    {
        get
        {
            // An empty or null pack yields an empty label, never null, so the view can bind it
            // directly.
            if (!string.IsNullOrEmpty(PackSize)) return PackSize;
            return string.Empty;
        }
    }

    /// <summary>Bridge into the sale service's line shape. A loose line is sent with "Kg" as its unit and its
    /// bag kg in <see cref="SaleLineDraft.LooseKgPerBag"/>.</summary>
    public SaleLineDraft ToSaleLine() => new(
        Product.Id, Product.Name, Quantity, IsLoose ? "Kg" : UnitType, SalePrice, Product.PurchasePrice,
        Discount, Total, BatchId, BatchNumber, PackSize, LooseKgPerBag);
}
