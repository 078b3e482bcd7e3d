/*
 * Describes one purchased line, and Cost builds a fresh LineCost from its quantity, price,
 * discount and taxes on every read.
 */
namespace QuavaRix.Domain.Purchases;

/// <summary>
/// The item discount defaults to a fixed amount, but both taxes default to percentages, so a caller
/// who sets only a value gets these readings.
/// </summary>
public sealed record NewPurchaseItem(
    long ProductId,
    string ProductName,
    string? BatchNumber,
    DateOnly? ExpiryDate,
    decimal Quantity,
    string? UnitType,
    string? PackSize,
    decimal PurchasePrice,
    decimal Total,
    decimal ItemDiscount = 0,
    bool ItemDiscountIsPercent = false,
    decimal ItemSaleTax = 0,
    bool ItemSaleTaxIsPercent = true,
    decimal ItemIncomeTax = 0,
    bool ItemIncomeTaxIsPercent = true)
{
    /// <summary>Costing view of this line, built from its quantity,
    /// price, discount and tax rates.</summary>
    public LineCost Cost => new(
        Quantity, PurchasePrice,
        ItemDiscount, ItemDiscountIsPercent,
        ItemSaleTax, ItemSaleTaxIsPercent,
        ItemIncomeTax, ItemIncomeTaxIsPercent);
}
