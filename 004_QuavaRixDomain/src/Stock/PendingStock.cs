using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Stock;

/// <summary>"No margin" detection for badging products whose purchase and sale prices are
/// equal.</summary>
public static class PendingStock
{
    /// <summary>
    /// Zero or unset purchase prices never count; a sale price within half a paisa-sized unit
    /// (0.005) of cost is treated as equal.
    /// </summary>
    public static bool HasNoMargin(Product product) =>
        product.PurchasePrice > 0m
        && Math.Abs(product.SalePrice - product.PurchasePrice) < 0.005m;
}
