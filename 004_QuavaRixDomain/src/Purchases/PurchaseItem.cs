using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Purchases;

/// <summary>One line — legacy PURCHASE_ITEMS typed.</summary>
/// <remarks>
/// <para>The fields keep the legacy names; <see cref="EffectiveLineTotal"/> is
/// computed from the line's price, discount and taxes, independently of the
/// stored <see cref="Total"/>.</para>
/// </remarks>
public sealed record PurchaseItem(
    long Id,
    long PurchaseId,
    long ProductId,
    string? ProductName,
    string? BatchNumber,
    string? ExpiryDateText,
    decimal Quantity,
    string? UnitType,
    string? PackSize,
    decimal PurchasePrice,
    decimal Total,
    long? BatchId,
    decimal ItemDiscount,
    bool ItemDiscountIsPercent,
    decimal ItemSaleTax,
    bool ItemSaleTaxIsPercent,
    decimal ItemIncomeTax,
    bool ItemIncomeTaxIsPercent)
{
    /// <summary>The legacy expiry text parsed, or null when it does not parse.</summary>
    public DateOnly? ExpiryDate =>
        LegacyDates.TryParse(ExpiryDateText) is { } d ? DateOnly.FromDateTime(d) : null;

    /// <summary>The shared commercial model over the row's columns.</summary>
    public LineCost Cost => new(
        Quantity,
        PurchasePrice,
        ItemDiscount,
        ItemDiscountIsPercent,
        ItemSaleTax,
        ItemSaleTaxIsPercent,
        ItemIncomeTax,
        ItemIncomeTaxIsPercent);

    /// <summary>Per-unit effective price (incl. tax, after discount).</summary>
    public decimal EffectivePricePerUnit => Cost.EffectivePricePerUnit;

    /// <summary>Effective line total.</summary>
    public decimal EffectiveLineTotal => Cost.EffectiveLineTotal;

    /// <summary>
    /// A missing unit_type falls back to "Nos", so UnitType is never null for rows read here, even
    /// though the record type allows null.
    /// </summary>
    public static PurchaseItem FromRow(DbRow r) => new(
        Id: r.Long("id"),
        PurchaseId: r.Long("purchase_id"),
        ProductId: r.Long("product_id"),
        ProductName: r.Text("product_name"),
        BatchNumber: r.Text("batch_number"),
        ExpiryDateText: r.Text("expiry_date"),
        Quantity: r.Dec("quantity"),
        UnitType: r.Text("unit_type") ?? "Nos",
        PackSize: r.Text("pack_size"),
        PurchasePrice: r.Dec("purchase_price"),
        Total: r.Dec("total"),
        BatchId: r.NullableLong("batch_id"),
        ItemDiscount: r.Dec("item_discount"),
        ItemDiscountIsPercent: r.Bool("item_discount_is_percent"),
        ItemSaleTax: r.Dec("item_sale_tax"),
        ItemSaleTaxIsPercent: r.Bool("item_sale_tax_is_percent"),
        ItemIncomeTax: r.Dec("item_income_tax"),
        ItemIncomeTaxIsPercent: r.Bool("item_income_tax_is_percent"));
}
