/*
 * Turns one ProductBatch into display strings for a row. The expiry tag and the value text are
 * computed once, from the given time, mask flag and expiry window. The other texts are read from
 * the batch on each access.
 */
using System;
using QuavaRix.Domain.Stock;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;

namespace QuavaRix.Desktop.ViewModels.Catalog;

// One stock batch as a display row.
public sealed class ProductBatchLine
{
    public ProductBatchLine(ProductBatch batch, DateTime now, bool masked, int expiryDays)
    {
        Batch = batch;
        ExpiryTag = StockAlerts.BatchExpiryTag(batch, now, expiryDays);
        ValueText = Fmt.MoneyOr(batch.StockValue, masked);
    }

    public ProductBatch Batch { get; }
    public string BatchNumber => Batch.BatchNumber;
    public string ExpiryText => Batch.Expiry is { } e ? Fmt.Date(e) : "—";
    public string ExpiryTag { get; }
    /// <summary>
    /// Only the exact tags "EXPIRED" and "Soon" get a tone. Any other tag is muted.
    /// </summary>
    public string ExpiryTone => ExpiryTag switch
    {
        "EXPIRED" => "danger", "Soon" => "warning", _ => "muted"
    };
    public string QtyText => StockText.Stock(Batch.Quantity, Batch.UnitType, Batch.PackSize);
    /// <summary>
    /// An empty or whitespace-only pack size shows a dash.
    /// </summary>
    public string PackText => string.IsNullOrWhiteSpace(Batch.PackSize) ? "—" : Batch.PackSize!;
    public string CostText => Fmt.Money(Batch.PurchasePrice);
    public string ValueText { get; }
    public string Supplier => Batch.SupplierName ?? "—";
}
