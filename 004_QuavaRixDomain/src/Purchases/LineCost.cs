namespace QuavaRix.Domain.Purchases;

/// <summary>
/// What a line of a supplier bill actually costs once discount and tax
/// have been applied, beside what was asked.
///
/// <see cref="Price"/> is the rate the buyer chose; the effective per-unit
/// cost is its own number, derived here and never written back over the rate.
/// </summary>
public sealed record LineCost(
    decimal Quantity,
    decimal Price,
    decimal Discount = 0m,
    bool DiscountIsPercent = false,
    decimal SaleTax = 0m,
    bool SaleTaxIsPercent = true,
    decimal IncomeTax = 0m,
    bool IncomeTaxIsPercent = true)
{
    /// <summary>A figure over the line, apportioned per unit.</summary>
    public decimal PerUnit(decimal value) => Quantity > 0 ? value / Quantity : value;

    /// <summary>
    /// A percentage applies to the unit price. A flat amount is for the whole line and is spread
    /// over the quantity. For example, 10 units with a flat 50 discount takes 5 off each.
    /// </summary>
    public decimal DiscountPerUnit => DiscountIsPercent
        ? Price * Discount / 100m
        : PerUnit(Discount);

    /// <summary>
    /// The discount is capped at the price, so taxes are never charged on a negative base.
    /// </summary>
    public decimal AfterDiscount => Math.Max(0m, Price - DiscountPerUnit);

    /// <summary>
    /// Percentage taxes are charged on the discounted price, not the asked rate. For example, price
    /// 100, 10% discount and 17% sale tax gives 90 + 15.30.
    /// </summary>
    public decimal SaleTaxPerUnit => SaleTaxIsPercent
        ? AfterDiscount * SaleTax / 100m
        : PerUnit(SaleTax);

    public decimal IncomeTaxPerUnit => IncomeTaxIsPercent
        ? AfterDiscount * IncomeTax / 100m
        : PerUnit(IncomeTax);

    /// <summary>Rate less discount, plus every tax.</summary>
    public decimal EffectivePricePerUnit =>
        Math.Max(0m, AfterDiscount + SaleTaxPerUnit + IncomeTaxPerUnit);

    public decimal EffectiveLineTotal => Quantity * EffectivePricePerUnit;

    /// <summary>The line's value at the asked rate.</summary>
    public decimal RawLineTotal => Quantity * Price;

    /// <summary>Whether any discount or tax was entered on the line.</summary>
    public bool HasAdjustments =>
        Discount != 0 || SaleTax != 0 || IncomeTax != 0;

    /// <summary>
    /// Whether the landed per-unit cost differs from the rate by more than
    /// half a paisa.
    /// </summary>
    public bool LandedDiffersFromRate =>
        Math.Abs(EffectivePricePerUnit - Price) > 0.005m;
}
