using QuavaRix.Domain.Parchoon;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// A retail bill *before* it is saved: the customer (none for a walk-in), the figures the cart
/// worked out, how it was paid, and its lines; a null <see cref="SaleDate"/> dates the bill when it
/// is saved. <see cref="SaleRepository.InsertWithin"/> writes it.
/// </summary>
public sealed record SaleDraft(
    long? CustomerId = null, string? CustomerName = null, string? CustomerPhone = null, string? CustomerAddress = null,
    DateTime? SaleDate = null, decimal Subtotal = 0m, decimal Discount = 0m, decimal Tax = 0m, decimal Total = 0m,
    decimal PaidAmount = 0m, decimal Balance = 0m, string PaymentMode = "Cash", long? AccountId = null,
    string SaleType = "Cash", string? Notes = null, IReadOnlyList<SaleLineDraft>? Items = null)
{
    public IReadOnlyList<SaleLineDraft> Items { get; init; } = Items ?? [];
}

/// <summary>
/// One line of a bill before it is saved. <see cref="Quantity"/> is in stock units (bags on a
/// loose line, whose kg per bag is <see cref="LooseKgPerBag"/>).
/// </summary>
public sealed record SaleLineDraft(
    long ProductId, string ProductName, decimal Quantity, string? UnitType, decimal SalePrice, decimal PurchasePrice,
    decimal Discount, decimal Total, long? BatchId = null, string? BatchNumber = null, string? PackSize = null,
    decimal? LooseKgPerBag = null)
{
    /// <summary>True when the line is a loose (per-kg) sale.</summary>
    public bool IsLoose => LooseLine.IsLoose(LooseKgPerBag);

    /// <summary>What a bill shows as the quantity: kg on a loose line, the quantity otherwise.</summary>
    public decimal DisplayQuantity => LooseLine.DisplayQuantity(Quantity, LooseKgPerBag);
}
