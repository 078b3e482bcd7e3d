/*
 * Holds one product's sales totals as an immutable record, whose last three values are optional
 * and default to zero or null.
 */
namespace QuavaRix.Domain.Catalog
{
    public sealed record TopSellingProduct(
        long ProductId,
        string ProductName,
        decimal TotalQty,
        decimal TotalAmount,
        decimal FullQty = 0m,
        decimal LooseKg = 0m,
        string? UnitType = null);
}
