using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// One stock lot: a product, a batch number, its expiry, the quantity on
/// hand, and the purchase price paid for it.
/// </summary>
/// <remarks>
/// <para>
/// Expiry is legacy date text. <see cref="Expiry"/> parses it and
/// <see cref="ExpiryLabel"/> shows it, so no caller repeats that parse.
/// </para>
/// <para>
/// An unparseable expiry reads as not expired and not soon, the same as a
/// null.
/// </para>
/// </remarks>
public sealed record ProductBatch
{
    /// <summary>Row id.</summary>
    public long Id { get; init; }

    /// <summary>Owning product id.</summary>
    public long ProductId { get; init; }

    /// <summary>Joined product name.</summary>
    public string? ProductName { get; init; }

    /// <summary>Joined product company.</summary>
    public string? Company { get; init; }

    /// <summary>Joined category name.</summary>
    public string? CategoryName { get; init; }

    /// <summary>Joined registration number.</summary>
    public string? RegistrationNo { get; init; }

    /// <summary>Joined technical name.</summary>
    public string? TechnicalName { get; init; }

    /// <summary>Batch number string.</summary>
    public string BatchNumber { get; init; } = "DEFAULT";

    /// <summary>Legacy date text; parseable through <see cref="Expiry"/>.</summary>
    public string? ExpiryDate { get; init; }

    /// <summary>Quantity on hand.</summary>
    public decimal Quantity { get; init; }

    /// <summary>Purchase price.</summary>
    public decimal PurchasePrice { get; init; }

    /// <summary>Unit type.</summary>
    public string UnitType { get; init; } = "Nos";

    /// <summary>Pack size label.</summary>
    public string? PackSize { get; init; }

    /// <summary>Source supplier id.</summary>
    public long? SupplierId { get; init; }

    /// <summary>Joined supplier name; null when absent.</summary>
    public string? SupplierName { get; init; }

    /// <summary>Source purchase id.</summary>
    public long? PurchaseId { get; init; }

    /// <summary>Notes.</summary>
    public string? Notes { get; init; }

    /// <summary>Active flag, truthy 0/1.</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>Legacy timestamp as stored. Defaulted empty.</summary>
    public string CreatedAt { get; init; } = string.Empty;

    /// <summary>Legacy timestamp; null where absent.</summary>
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// The expiry as a calendar day: the date part of the parsed
    /// <see cref="ExpiryDate"/>. Null where the text does not parse, so an
    /// unparseable date reads as never expiring rather than as expired.
    /// </summary>
    public DateOnly? Expiry =>
        LegacyDates.TryParse(ExpiryDate) is { } instant ? DateOnly.FromDateTime(instant) : null;

    /// <summary>The expiry against today: true at or before it, as ExpiryRule reads.</summary>
    public bool IsExpired(DateOnly today) => Expiry is { } e && ExpiryRule.IsExpired(e, today);

    /// <summary>
    /// The expiring-soon verdict against the warning window, on its own rule:
    /// within the warning days, today included. Expired does not leave the
    /// set: a lapsed batch is both, and a caller that means one asks
    /// <see cref="IsExpired(DateOnly)"/>. A date text that never parses is
    /// neither: <see cref="Expiry"/> is null, so no rule reads it.
    /// </summary>
    public bool IsExpiringSoon(DateTime now, int days)
        => Expiry is { } e && ExpiryRule.IsWithinWarning(e, DateOnly.FromDateTime(now), days);

    /// <summary>The batch's value at cost: quantity times purchase price.</summary>
    public decimal StockValue => Quantity * PurchasePrice;

    /// <summary>The display date: the expiry as year, month, day, and an absent expiry as a dash.</summary>
    public string ExpiryLabel => Expiry is { } e ? LegacyDates.ToDateOnly(e) : "—";


    /// <summary>
    /// Missing batch number and unit type fall back to the same defaults as the property
    /// initialisers, so a row and a new record agree.
    /// </summary>
    internal static ProductBatch FromRow(DbRow r) => new()
    {
        Id = r.Long("id"), ProductId = r.Long("product_id"),
        ProductName = r.Text("product_name"), Company = r.Text("company"),
        CategoryName = r.Text("category_name"), RegistrationNo = r.Text("registration_no"),
        TechnicalName = r.Text("technical_name"),
        BatchNumber = r.Text("batch_number") ?? "DEFAULT", ExpiryDate = r.Text("expiry_date"),
        Quantity = r.Dec("quantity"), PurchasePrice = r.Dec("purchase_price"),
        UnitType = r.Text("unit_type") ?? "Nos", PackSize = r.Text("pack_size"),
        SupplierId = r.NullableLong("supplier_id"), SupplierName = r.Text("supplier_name"),
        PurchaseId = r.NullableLong("purchase_id"), Notes = r.Text("notes"),
        IsActive = r.Bool("is_active", true),
        CreatedAt = r.TextOrEmpty("created_at"), UpdatedAt = r.Text("updated_at"),
    };
}
