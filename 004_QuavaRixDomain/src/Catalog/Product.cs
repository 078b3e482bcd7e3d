/*
 * Holds one catalog item's data as built from a database row by FromRow, and derives stock status,
 * expiry checks, profit margin and stock value from those fields. Expiry is stored as text and
 * parsed through LegacyDates on every check. The parsed date and the caller's clock are both cut
 * to DateOnly before ExpiryRule compares them, so the time of day never matters.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Catalog;

/// <summary>
/// Immutable product record. The expiry helpers funnel through
/// <see cref="ExpiryRule"/> so the wording cannot drift between call sites.
/// </summary>
public sealed record Product
{
    public long    Id                 { get; init; }
    public string  Name               { get; init; } = string.Empty;
    public string? NameUrdu           { get; init; }
    public string? Company            { get; init; }
    public long?   CategoryId         { get; init; }
    public string? CategoryName       { get; init; }
    public string? PackSize           { get; init; }
    public string? ProductType        { get; init; }
    public string? RegistrationNo     { get; init; }
    public string? TechnicalName      { get; init; }
    public string? FormulationType    { get; init; }
    public string? Barcode            { get; init; }
    /// <summary>
    /// FromRow also falls back to "Nos" when the column is null, so rows and fresh instances agree.
    /// </summary>
    public string? UnitType           { get; init; } = "Nos";
    public decimal Quantity           { get; init; }
    /// <summary>
    /// FromRow substitutes the same 10 when min_quantity is null, keeping the low-stock threshold
    /// consistent.
    /// </summary>
    public decimal MinQuantity        { get; init; } = 10m;
    public decimal SalePrice          { get; init; }
    /// <summary>
    /// Filled from the dealer_price column in FromRow, not a column of the same name.
    /// </summary>
    public decimal CreditPrice        { get; init; }
    public decimal WholesalePrice     { get; init; }
    public decimal ParchoonPrice      { get; init; }
    public decimal BagWeightKg        { get; init; }
    public string? BatchNumber        { get; init; }
    public string? ExpiryDate         { get; init; }
    public decimal PurchasePrice      { get; init; }
    public string? ImagePath          { get; init; }
    public string? Description        { get; init; }
    public bool    IsActive           { get; init; } = true;
    public string  CreatedAt          { get; init; } = string.Empty;
    public string? UpdatedAt          { get; init; }

    /// <summary>
    /// Only a positive quantity can count as low, so this never overlaps IsOutOfStock; with
    /// MinQuantity 10, a quantity of 10 is low and 0 is out of stock.
    /// </summary>
    public bool IsLowStock => Quantity > 0 && Quantity <= MinQuantity;
    public bool IsOutOfStock => Quantity <= 0;

    /// <summary>
    /// An expiry text that LegacyDates cannot parse makes the pattern fail, so the product counts
    /// as not expired.
    /// </summary>
    public bool IsExpired(DateTime now)
        => LegacyDates.TryParse(ExpiryDate) is { } expiry && ExpiryRule.IsExpired(DateOnly.FromDateTime(expiry), DateOnly.FromDateTime(now));

    /// <summary>
    /// As with IsExpired, an unparseable expiry date yields false rather than an error.
    /// </summary>
    public bool IsExpiringSoon(DateTime now, int days)
        => LegacyDates.TryParse(ExpiryDate) is { } expiry && ExpiryRule.IsWithinWarning(DateOnly.FromDateTime(expiry), DateOnly.FromDateTime(now), days);

    /// <summary>
    /// Margin is measured against the sale price: sale 200, purchase 150 gives 50 / 200 * 100 = 25.
    /// A sale price of zero or less returns 0 instead of dividing.
    /// </summary>
    public decimal ProfitMargin => SalePrice > 0 ? (SalePrice - PurchasePrice) / SalePrice * 100 : 0;

    /// <summary>
    /// Valued at purchase cost, so a negative quantity produces a negative value.
    /// </summary>
    public decimal StockValue => Quantity * PurchasePrice;

    /// <summary>
    /// Only category_name and pack_size are checked with Has, so rows from queries lacking those
    /// columns still map.
    /// </summary>
    internal static Product FromRow(DbRow r) => new()
    {
        Id               = r.Long("id"),
        Name             = r.TextOrEmpty("name"),
        NameUrdu         = r.Text("name_urdu"),
        Company          = r.Text("company"),
        CategoryId       = r.NullableLong("category_id"),
        CategoryName     = r.Has("category_name") ? r.Text("category_name") : null,
        PackSize         = r.Has("pack_size") ? r.Text("pack_size") : null,
        ProductType      = r.Text("product_type"),
        RegistrationNo   = r.Text("registration_no"),
        TechnicalName    = r.Text("technical_name"),
        FormulationType  = r.Text("formulation_type"),
        Barcode          = r.Text("barcode"),
        UnitType         = r.Text("unit_type") ?? "Nos",
        Quantity         = r.Dec("quantity"),
        MinQuantity      = r.NullableDec("min_quantity") ?? 10m,
        SalePrice        = r.Dec("sale_price"),
        CreditPrice      = r.Dec("dealer_price"),
        WholesalePrice   = r.Dec("wholesale_price"),
        ParchoonPrice    = r.Dec("parchoon_price"),
        BagWeightKg      = r.Dec("bag_weight_kg"),
        BatchNumber      = r.Text("batch_number"),
        ExpiryDate       = r.Text("expiry_date"),
        PurchasePrice    = r.Dec("purchase_price"),
        ImagePath        = r.Text("image_path"),
        Description      = r.Text("description"),
        IsActive         = r.Bool("is_active", true),
        CreatedAt        = r.TextOrEmpty("created_at"),
        UpdatedAt        = r.Text("updated_at"),
    };
}
