namespace QuavaRix.Domain.Purchases;

// One row of the purchase form, as the staff last saw it. Carries no identity of its own.
public sealed record PurchaseFormLine(
    long? ProductId,
    string? ProductName = null,
    string? SearchText = null,
    string? BatchNumber = null,
    DateOnly? ExpiryDate = null,
    decimal Quantity = 1m,
    string UnitType = "Nos",
    string? PackSize = null,
    decimal Price = 0m,
    decimal Discount = 0m,
    bool DiscountIsPercent = false,
    decimal SaleTax = 0m,
    bool SaleTaxIsPercent = true,
    decimal IncomeTax = 0m,
    bool IncomeTaxIsPercent = true
)
{
    // The line's cost, from quantity, price, discount and the two taxes.
    public LineCost Cost => new(Quantity, Price, Discount, DiscountIsPercent,
        SaleTax, SaleTaxIsPercent, IncomeTax, IncomeTaxIsPercent);

    // Worth saving: a product is chosen and the quantity is positive.
    public bool IsSaved => ProductId is not null && Quantity > 0m;
}
