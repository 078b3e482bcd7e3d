/*
 * Builds the read-only product details dialog and turns raw audit rows into readable price-change
 * lines. The constructor does all the work up front: it wraps batches and audit entries in display
 * lines, sums stock value, picks a stock tone and assembles three fact groups, whose price group
 * changes with the wholesale and parchoon switches. After that the dialog only reports Edit or
 * Delete through Complete, from commands or from keys in HandleKey.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Audit;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>
/// A price change as someone reads it. History stores raw column names and
/// DB booleans — <c>"purchase_price"</c> reads wrong, <c>"0"</c> to <c>"1"</c>
/// tells nobody anything.
/// </summary>
public sealed class PriceChangeLine
{
    public PriceChangeLine(AuditEntry entry)
    {
        Entry = entry;
    }

    public AuditEntry Entry { get; }

    /// <summary>
    /// Known columns use the fixed label table, and any other column is humanised from its raw
    /// name.
    /// </summary>
    public string Field =>
        Labels.TryGetValue(Entry.Field, out var label) ? label : Humanise(Entry.Field);

    public string OldText => Display(Entry.OldValue);

    public string NewText => Display(Entry.NewValue);

    /// <summary>
    /// Prefers the display name, then the login, and falls back to "Unknown" when both are null.
    /// </summary>
    public string By => Entry.UserName ?? Entry.UserLogin ?? "Unknown";

    /// <summary>
    /// If the stored timestamp can't be parsed, the raw text is shown instead of dropping it.
    /// </summary>
    public string When =>
        LegacyDates.TryParse(Entry.ChangedAt) is { } at ? Fmt.DateTime12(at) : Entry.ChangedAt;

    /// <summary>A field recorded as 0/1 is a flag — say Off/On, not 0/1.</summary>
    private bool IsToggle =>
        Entry.OldValue is "0" or "1" or null && Entry.NewValue is "0" or "1";

    /// <summary>
    /// Empty or null values show as a dash before the toggle check, so a flag first set from null
    /// reads "— → On".
    /// </summary>
    private string Display(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "—";
        }

        // Whether a field is a toggle depends on both values of the entry, so a price that changes
        // from "0" to "15" still shows as numbers.
        return IsToggle ? value == "1" ? "On" : "Off" : value;
    }

    /// <summary>
    /// Underscores become spaces, empty pieces are dropped, and each word gets an upper-case first
    /// letter with the rest kept as is, e.g. "unit_type" → "Unit Type" and "a__b" → "A B"; dropping
    /// empty pieces keeps w[0] from failing.
    /// </summary>
    private static string Humanise(string raw) =>
        string.Join(
            ' ',
            raw.Replace('_', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpper(w[0], CultureInfo.InvariantCulture) + w[1..]));

    // Readable labels for the columns history records.
    private static readonly IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["purchase_price"] = "Purchase Price",
            ["sale_price"] = "Sale Price",
            ["wholesale_price"] = "Wholesale Price",
            ["parchoon_price"] = "Parchoon Rate",
            ["credit_limit"] = "Credit Limit",
            ["min_quantity"] = "Low Stock Alert",
            ["tax_percent"] = "Tax %",
            ["invoice_prefix"] = "Invoice Prefix",
            ["invoice_next_seq"] = "Next Invoice Number",
            ["role"] = "Role",
            ["is_active"] = "Active",
            ["opening_balance"] = "Opening Balance",
        };
}

/// <summary>
/// Everything about a stock line on one screen: the product, its per-rate
/// batches, and its price history.
/// </summary>
public sealed partial class ProductDetailsDialog : PageDialog<ProductDetailsAction>
{
    public ProductDetailsDialog(
        Product product,
        IReadOnlyList<ProductBatch> batches,
        IReadOnlyList<AuditEntry> changes,
        DateTime now,
        bool wholesaleEnabled,
        bool parchoonEnabled,
        bool canDelete,
        bool masked,
        int expiryDays)
    {
        Product = product;
        CanDelete = canDelete;

        // Each batch line gets the same clock, masking flag and expiry window, so all rows are
        // judged against one moment.
        Batches = [.. batches.Select(b => new ProductBatchLine(b, now, masked, expiryDays))];
        Changes = [.. changes.Select(c => new PriceChangeLine(c))];

        // Only batches with positive quantity count, so a batch at -3 units can't pull the total
        // down.
        var stockValue = batches.Where(b => b.Quantity > 0).Sum(b => b.StockValue);

        // A bag weight of zero or less is passed as null rather than as a weight.
        StockText = QuavaRix.Domain.Stock.StockText.Stock(product.Quantity, product.UnitType, product.PackSize, product.BagWeightKg is > 0 ? product.BagWeightKg : null);
        // Out maps to danger, Low to warning, and every other level to success.
        StockTone = ProductListFilter.StockLevel(product) switch
        {
            StockLevel.Out => "danger",
            StockLevel.Low => "warning",
            _ => "success",
        };
        StockValueText = Fmt.MoneyOr(stockValue, masked);

        // The order here is the order shown: base prices first, the optional wholesale and
        // parchoon rows next, and the stock alert last.
        var prices = new List<ProductFact>
        {
            new("Purchase Price", Fmt.Money(product.PurchasePrice), null),
            new("Sale Price", Fmt.Money(product.SalePrice), null),
            new("Credit Price", product.CreditPrice > 0 ? Fmt.Money(product.CreditPrice) : "Same as cash", null),
        };

        if (wholesaleEnabled)
        {
            prices.Add(new("Wholesale Price", product.WholesalePrice > 0
                ? Fmt.Money(product.WholesalePrice)
                : "Normal prices", null));
        }

        if (parchoonEnabled)
        {
            // Bag weight sits next to the parchoon rate because that rate is per kilogram.
            prices.Add(new("One bag weighs", product.BagWeightKg > 0
                ? Fmt.Qty(product.BagWeightKg) + " Kg"
                : "—", null));
            prices.Add(new("Parchoon rate", product.ParchoonPrice > 0
                ? Fmt.Money(product.ParchoonPrice) + "/Kg"
                : "Whole bags only", null));
        }

        prices.Add(new("Min Stock Alert", Fmt.Qty(product.MinQuantity), null));

        Groups =
        [
            new ProductFactGroup("Basic Info", "pencil",
            [
                new ProductFact("Urdu name", product.NameUrdu is { Length: > 0 }
                    ? product.NameUrdu
                    : "—", null),
                new ProductFact("Company / Brand", product.Company ?? "—", null),
                new ProductFact("Category", product.CategoryName ?? "—", null),
                new ProductFact("Unit Type", product.UnitType, null),
                new ProductFact("Barcode", product.Barcode ?? "—", null),
                new ProductFact("Status", product.IsActive ? "Active" : "Inactive",
                    product.IsActive ? "success" : "neutral"),
                new ProductFact("Description / Notes", product.Description ?? "—", null),
            ]),

            new ProductFactGroup("Prices", "banknote", prices),

            new ProductFactGroup("Agriculture Compliance", "shield-check",
            [
                new ProductFact("Product Type", product.ProductType ?? "—", null),
                new ProductFact("Formulation Type", product.FormulationType is null or ""
                    ? "—"
                    : CatalogReference.FormulationName(product.FormulationType) is var name
                      && name != product.FormulationType
                        ? $"{product.FormulationType} — {name}"
                        : product.FormulationType, null),
                new ProductFact("Registration Number", product.RegistrationNo ?? "—", null),
                new ProductFact("Technical Name / Active Ingredient", product.TechnicalName ?? "—", null),
            ]),
        ];
    }

    public override string Title => Product.Name;

    /// <summary>
    /// Blank parts are skipped, so no stray separators appear, and it is empty when all three are
    /// blank.
    /// </summary>
    public override string Subtitle =>
        string.Join("  ·  ", new[] { Product.NameUrdu, Product.Company, Product.CategoryName }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    public override string Icon => "package-search";

    public override double Width => 860;

    public Product Product { get; }

    public IReadOnlyList<ProductFactGroup> Groups { get; }

    public IReadOnlyList<ProductBatchLine> Batches { get; }

    public bool HasBatches => Batches.Count > 0;

    public IReadOnlyList<PriceChangeLine> Changes { get; }

    public bool HasChanges => Changes.Count > 0;

    public string StockText { get; }

    public string StockTone { get; }

    public string StockValueText { get; }

    public bool CanDelete { get; }

    /// <summary>
    /// Zero batches reads "0 batches", and only a count of exactly one is singular.
    /// </summary>
    public string BatchesTitle => Batches.Count == 1 ? "1 batch" : $"{Batches.Count} batches";

    [RelayCommand]
    private void Edit() => Complete(ProductDetailsAction.Edit);

    [RelayCommand]
    private void Delete()
    {
        // Checked here as well as in HandleKey, so a command bound to a hidden button still can't
        // delete without permission.
        if (CanDelete)
        {
            Complete(ProductDetailsAction.Delete);
        }
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Edit shortcuts fire even while typing, because F2 and Ctrl+E don't edit text.
        if (key == Key.F2 && modifiers == ModifierKeys.None ||
            key == Key.E && modifiers == ModifierKeys.Control)
        {
            Edit();
            return true;
        }

        // A bare Delete key inside a text field must still delete characters, so it only deletes
        // the product outside text input.
        if (key == Key.Delete && modifiers == ModifierKeys.None && !inText && CanDelete)
        {
            Delete();
            return true;
        }

        // Returning false lets the key pass on to other handlers.
        return false;
    }
}
