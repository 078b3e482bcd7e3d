using CommunityToolkit.Mvvm.ComponentModel;
using QuavaRix.Domain.Stock;
using QuavaRix.Desktop.Support;

namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>One row of the grouped Inventory table (group / child / standalone).</summary>
public sealed partial class InventoryRow : ObservableObject
{
    // ---- static columns (shared by group and single rows) -------------------

    public string ProductName { get; private init; } = "—";
    public string BatchText { get; private init; } = string.Empty;
    public string UnitText { get; private init; } = string.Empty;
    public string QtyText { get; private init; } = string.Empty;
    public string QtyTone { get; private init; } = "success";
    public string PriceText { get; private init; } = "—";
    public string ValueText { get; private init; } = string.Empty;
    public string ExpiryText { get; private init; } = "—";
    public string ExpiryTone { get; private init; } = "muted";
    public string RegistrationNo { get; private init; } = "—";

    private InventoryRow(InventoryRowKind kind, long productId, IReadOnlyList<ProductBatch> batches)
    {
        Kind = kind;
        ProductId = productId;
        Batches = batches;
    }

    // ---- identity (used to wire row-scoped commands) ------------------------

    public InventoryRowKind Kind { get; }
    public long ProductId { get; }

    /// <summary>All batches in this row: one for a single/child row, every
    /// batch of the product for a group.</summary>
    public IReadOnlyList<ProductBatch> Batches { get; }

    /// <summary>First/only batch — history tooltip, edit target, dispose source.</summary>
    public ProductBatch First => Batches[0];

    /// <summary>True for a per-product aggregate row (expandable).</summary>
    public bool IsGroup => Kind == InventoryRowKind.Group;

    /// <summary>True for a batch row nested under an expanded group.</summary>
    public bool IsChild => Kind == InventoryRowKind.Child;

    /// <summary>True for a standalone single-batch product (no expand affordance).</summary>
    public bool IsFlat => Kind == InventoryRowKind.Flat;

    /// <summary>True for a per-batch row (child or single) — the kinds that
    /// carry batch actions (Edit/Dispose/History/Fill).</summary>
    public bool IsBatch => Kind is not InventoryRowKind.Group;

    /// <summary>
    /// The generated property raises a change for Chevron as well, so the icon updates when a group
    /// is toggled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Chevron))]
    public partial bool IsExpanded { get; set; }

    /// <summary>Lucide icon name for the expander column (groups only).</summary>
    public string Chevron => IsExpanded ? "chevron-up" : "chevron-down";

    public string TechnicalName { get; private init; }
    public string Company { get; private init; }

    /// <summary>e.g. "5 batches" badge under a group's batch column; null when single.</summary>
    public string BatchCountBadge { get; private init; }

    /// <summary>True when <see cref="BatchText"/> is a "5 batches" count rather
    /// than a literal batch number (drawn muted/italic, non-selectable).</summary>
    public bool BatchTextIsCount { get; private init; }
    public bool ValueMasked { get; private init; }

    /// <summary>Expiry tag of a per-batch row ("EXPIRED", "Soon", ...).</summary>
    public string ExpiryTag { get; private init; }

    /// <summary>Light-red / amber row tint key — null = no tint.</summary>
    public string Tint { get; private init; }

    /// <summary>Raw line value (Qty × Purchase price) — the Products-page
    /// summary band totals this per category; present on every row kind.</summary>
    public decimal StockValue { get; private init; }

    /// <summary>"Stock movements of {name}" tooltip on the ⓘ icon.</summary>
    public string HistoryTip => $"Stock movements of {ProductName}";

    // ---- factories ----------------------------------------------------------

    /// <summary>The per-product aggregate row.</summary>
    public static InventoryRow Group(IReadOnlyList<ProductBatch> batches, decimal? bagWeightKg, DateTime now,
        bool masked, int expiryDays = 30, decimal reorderLevel = 0m)
    {
        // Precondition: batches must be non-empty, because an empty list throws here. Every batch
        // is taken to belong to one product, since name, registration and unit come only from this
        // first batch.
        ProductBatch first = batches[0];
        // Expired is judged by calendar day (today), but expiring-soon is given the full
        // timestamp. Both views of the same instant have to come from this one now.
        var today = DateOnly.FromDateTime(now);
        decimal totalQty = batches.Sum(b => b.Quantity);
        decimal totalValue = batches.Sum(b => b.StockValue);
        bool anyExpired = batches.Any(b => b.IsExpired(today));
        // Expired batches are left out of the warning count, so one group can carry an expired
        // batch and a warning batch at once. The tint then prefers danger.
        bool anyWarning = batches.Any(b => b.IsExpiringSoon(now, expiryDays) && !b.IsExpired(today));
        // Batches with no expiry never become soonest. If none has a date, soonest is null, the
        // text shows "—" and the tone is muted.
        ProductBatch soonest = batches.Where(b => b.Expiry is not null).OrderBy(b => b.Expiry).FirstOrDefault();

        return new InventoryRow(InventoryRowKind.Group, first.ProductId, batches)
        {
            ProductName = first.ProductName ?? "—",
            TechnicalName = first.TechnicalName,
            Company = first.Company,
            BatchCountBadge = batches.Count > 1 ? $"{batches.Count} batches" : null,
            BatchText = batches.Count == 1 ? first.BatchNumber : $"{batches.Count} batches",
            BatchTextIsCount = batches.Count > 1,
            UnitText = string.Join('/', batches.Select(b => b.UnitType).Distinct(StringComparer.Ordinal)),
            QtyText = StockText.StockTotal(
                          batches.Select(b => new StockText.BatchQuantity(b.Quantity, b.PackSize)),
                          first.UnitType, bagWeightKg)
                      ?? StockText.Stock(totalQty, first.UnitType),
            QtyTone = Tone(StockAlerts.InventoryChipLevel(totalQty, reorderLevel)),
            PriceText = batches.Count == 1 ? Fmt.Money(first.PurchasePrice) : "—",
            StockValue = totalValue,
            ValueText = Fmt.MoneyOr(totalValue, masked),
            ValueMasked = masked,
            ExpiryText = soonest?.Expiry is { } d ? Fmt.Date(d) : "—",
            ExpiryTone = soonest is null ? "muted" : soonest.IsExpired(today) ? "danger" : soonest.IsExpiringSoon(now, expiryDays) ? "warning" : "muted",
            RegistrationNo = first.RegistrationNo ?? "—",
            Tint = anyExpired ? "danger" : anyWarning ? "warning" : null,
        };
    }

    /// <summary>A per-batch row; <paramref name="child"/> selects the nested
    /// child kind vs a standalone single-batch product row.</summary>
    public static InventoryRow Batch(ProductBatch batch, bool child, DateTime now,
        bool masked, int expiryDays = 30, decimal reorderLevel = 0m)
    {
        var today = DateOnly.FromDateTime(now);
        string expiryTag = StockAlerts.BatchExpiryTag(batch, now, expiryDays);

        // A single batch becomes the one-element Batches list, so First and IsBatch work the same
        // way as for groups.
        return new InventoryRow(child ? InventoryRowKind.Child : InventoryRowKind.Flat, batch.ProductId, [batch])
        {
            ProductName = batch.ProductName ?? "—",
            TechnicalName = batch.TechnicalName,
            Company = batch.Company,
            BatchText = batch.BatchNumber,
            UnitText = batch.UnitType,
            QtyText = StockText.Stock(batch.Quantity, batch.UnitType, batch.PackSize),
            QtyTone = Tone(StockAlerts.InventoryChipLevel(batch.Quantity, reorderLevel)),
            PriceText = Fmt.Money(batch.PurchasePrice),
            StockValue = batch.StockValue,
            ValueText = Fmt.MoneyOr(batch.StockValue, masked),
            ValueMasked = masked,
            ExpiryText = batch.Expiry is { } d ? Fmt.Date(d) : "—",
            ExpiryTag = expiryTag,
            ExpiryTone = batch.IsExpired(today) ? "danger" : batch.IsExpiringSoon(now, expiryDays) ? "warning" : "muted",
            RegistrationNo = batch.RegistrationNo ?? "—",
            Tint = expiryTag switch { "EXPIRED" => "danger", "Soon" => "warning", _ => null },
        };
    }

    /// <summary>
    /// Any level other than Out or Low, including values added later, shows as success.
    /// </summary>
    private static string Tone(StockLevel level) => level switch
    {
        StockLevel.Out => "danger",
        StockLevel.Low => "warning",
        _ => "success",
    };
}
