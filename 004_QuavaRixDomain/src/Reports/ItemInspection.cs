/*
 * Builds the item inspection screen: it searches products, formats each search hit as a row, and
 * assembles one product's detail view. Detail loads the product's batches, its movement history,
 * the clock's local time and the expiry alert days from the settings, then passes them to the
 * static Build. Build turns these inputs into stat boxes, batch rows and movement rows without
 * reading the database. The AgroDatabase passed to the constructor is the only state, and it is
 * used only to create repositories.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;
using System.Globalization;
using System.Linq;

namespace QuavaRix.Domain.Reports;
using CatalogProduct = Catalog.Product;
using StockMovement = Stock.StockMovement;

/// <summary>The item inspection screen — a product's stock history.</summary>
public sealed class ItemInspection
{
    public const string Title = "Item-Wise Inspection";
    public const string Subtitle = "Select a product to see its full stock history";
    public const string SearchHint = "Search product by name, company, category...";
    public const string EmptyTitle = "Search a product to inspect";
    public const string EmptyHint = "See its batches, expiry, and full movement history";

    private readonly AgroDatabase _db;
    public ItemInspection(AgroDatabase database) => _db = database;

    /// <summary>The products matching the query.</summary>
    public IReadOnlyList<CatalogProduct> Search(string query) =>
        query.Length == 0 ? Array.Empty<CatalogProduct>() : new ProductRepository(_db).Search(query);

    /// <summary>The search list's display line for a product.</summary>
    public static InspectionSearchRow SearchRow(CatalogProduct p)
    {
        ArgumentNullException.ThrowIfNull(p);
        // The initial is the name's first character, or empty for an empty name. A null company
        // becomes empty, so the row then starts with " · Stock: ".
        return new InspectionSearchRow(p.Id,
            p.Name.Length > 0 ? p.Name[..1] : string.Empty,
            p.Name,
            (p.Company ?? string.Empty) + " · Stock: "
                + StockText.Stock(p.Quantity, p.UnitType, p.PackSize, p.BagWeightKg));
    }

    /// <summary>Everything the inspection screen shows for a product.</summary>
    public ItemInspectionView Detail(CatalogProduct product)
    {
        ArgumentNullException.ThrowIfNull(product);
        var batches = new ProductBatchRepository(_db).GetByProductId(product.Id, false);
        var movements = new ProductRepository(_db).GetMovementHistory(product.Id);
        // Build is given the clock's local time and the alert days from here, so it can be called
        // with fixed values.
        return Build(product, batches, movements, _db.Clock.LocalNow, ExpiryDays());
    }

    /// <summary>
    /// Settings are loaded again on every Detail call, so a changed alert period shows on the next
    /// inspection.
    /// </summary>
    private int ExpiryDays() => new SettingsRepository(_db).Load().ExpiryAlertDays;

    /// <summary>The screen content for a product and its (active) batches and movement
    /// history. A pure function.</summary>
    public static ItemInspectionView Build(CatalogProduct product,
        IReadOnlyList<ProductBatch> batches, IReadOnlyList<StockMovement> movements,
        DateTime now, int expiryDays)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(movements);

        // The date alone decides IsExpired, while the full timestamp is passed to IsExpiringSoon.
        var today = DateOnly.FromDateTime(now);
        // Received sums inward quantities, and issued sums the absolute values of outward ones, so
        // the sign an outward quantity is stored with does not matter. For example, in 10 and 5
        // and out -3 give 15 received and 3 issued.
        double totalIn = movements.Where(m => m.IsIn).Aggregate(0.0, (s, m) => s + Dec.ToReal(m.Quantity));
        double totalOut = movements.Where(m => !m.IsIn)
            .Aggregate(0.0, (s, m) => s + Math.Abs(Dec.ToReal(m.Quantity)));

        var stats = new List<InspectionStat>
        {
            new("Current Stock", LegacyFormatters.Qty(product.Quantity), "primary"),
            new("Total Received", ReportText.Fixed(totalIn, 0), "success"),
            new("Total Issued", ReportText.Fixed(totalOut, 0), "danger"),
            new("Batches", batches.Count.ToString(CultureInfo.InvariantCulture), "secondary"),
        };

        var batchRows = batches.Select(b =>
        {
            // Expired wins over expiring soon, so a batch that is both is tagged "expired". When
            // Parse yields null, the expiry text is null.
            bool expired = b.IsExpired(today);
            bool soon = b.IsExpiringSoon(now, expiryDays);
            var exp = ReportText.Parse(b.ExpiryDate);
            return new InspectionBatchRow(b.Id,
                expired ? "expired" : soon ? "expiring" : "ok",
                "Batch: " + b.BatchNumber,
                exp is { } d ? "Exp: " + ReportText.Date(d) : null,
                StockText.Stock(b.Quantity, b.UnitType, b.PackSize),
                ReportText.Currency(b.PurchasePrice, "Rs."));
        }).ToList();

        var movementRows = movements.Select(m =>
        {
            var when = ReportText.ParseOrNow(m.CreatedAt, now);
            // Hour and minute are padded to two digits, so 9:05 shows as 09:05. The batch and
            // creator parts are appended only when they are non-null.
            string detail = ReportText.Date(when) + " " + when.Hour.ToString("00", CultureInfo.InvariantCulture)
                + ":" + when.Minute.ToString("00", CultureInfo.InvariantCulture)
                + (m.BatchNumber is not null ? " · Batch: " + m.BatchNumber : string.Empty)
                + (m.CreatedByName is not null ? " · " + m.CreatedByName : string.Empty);
            // Four named movement types get their own icons, and any other type gets an arrow
            // chosen by direction.
            string icon = m.MovementType switch
            {
                "Purchase" => "shoppingCart",
                "Sale" => "receiptText",
                "Purchase Return" => "undo2",
                "Adjustment" => "slidersHorizontal",
                _ => m.IsIn ? "arrowDownToLine" : "arrowUpFromLine",
            };
            // Only inward quantities get a "+" added. Quantity and balance use the product's unit
            // type and pack size, not the batch's, and empty notes become null.
            return new InspectionMovementRow(m.Id, m.MovementType, icon, m.IsIn, detail,
                string.IsNullOrEmpty(m.Notes) ? null : m.Notes,
                (m.IsIn ? "+" : string.Empty)
                    + StockText.Stock(m.Quantity, product.UnitType, product.PackSize),
                "Balance: " + StockText.Stock(m.BalanceAfter, product.UnitType, product.PackSize));
        }).ToList();

        // The " · " separator appears only when the company is non-null. Each empty list gets a
        // placeholder message, and a list with rows gets null instead.
        return new ItemInspectionView(
            product.Name,
            (product.Company ?? string.Empty) + (product.Company is not null ? " · " : string.Empty)
                + "Current stock: " + StockText.Stock(product.Quantity, product.UnitType,
                    product.PackSize, product.BagWeightKg),
            stats,
            batchRows.Count == 0 ? "No active batches" : null, batchRows,
            movementRows.Count == 0 ? "No stock movements recorded yet" : null, movementRows);
    }
}
