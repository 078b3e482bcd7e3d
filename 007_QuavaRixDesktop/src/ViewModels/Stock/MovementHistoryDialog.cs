using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Catalog;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>
/// One row of the stock-movement history — an inward or outward line in units
/// and kg, so a sack and a kilogram of the same item read together.
/// </summary>
public sealed class MovementLine
{
    /// <summary>
    /// Unit type and pack size come from the owning product, so every line of one history formats
    /// its quantities the same way.
    /// </summary>
    public MovementLine(StockMovement movement, string? unitType, string? packSize)
    {
        Movement = movement;
        _unitType = unitType;
        _packSize = packSize;
    }
    private readonly string? _unitType;
    private readonly string? _packSize;

    public StockMovement Movement { get; }

    public string Type => Movement.MovementType;
    public bool IsIn => Movement.IsIn;

    /// <summary>Inward stock is green, outward red — the row reads at a glance.</summary>
    public string Tone => Movement.IsIn ? "success" : "danger";

    /// <summary>
    /// Unlisted movement types still get an icon, chosen by direction alone.
    /// </summary>
    public string Icon => Movement.MovementType switch
    {
        "Purchase" => "shopping-cart",
        "Sale" => "receipt-text",
        "Purchase Return" => "undo-2",
        "Adjustment" => "sliders-horizontal",
        _ => Movement.IsIn ? "arrow-down-to-line" : "arrow-up-from-line",
    };

    /// <summary>When it happened, the batch it moved through, and who did it.</summary>
    public string Meta
    {
        get
        {
            // A timestamp that does not parse is shown as stored rather than dropped, so the row
            // always carries some time text.
            var when = LegacyDates.TryParse(Movement.CreatedAt) is { } d
                ? $"{Fmt.Date(d)} {d:HH:mm}"
                : Movement.CreatedAt;
            // Null parts are left out along with their separator, so a movement with no batch or
            // user never shows an empty " · " segment.
            var batch = Movement.BatchNumber is { } b ? " · Batch: " + b : string.Empty;
            var by = Movement.CreatedByName is { } n ? " · " + n : string.Empty;
            return when + batch + by;
        }
    }

    public string? Notes => string.IsNullOrEmpty(Movement.Notes) ? null : Movement.Notes;

    /// <summary>Signed quantity — always human readable: "+ 1 Sack (50.000 kg)".</summary>
    public string QtyText => (Movement.IsIn ? "+" : string.Empty)
        + StockText.Stock(Movement.Quantity, _unitType, _packSize);

    /// <summary>The stock left by this movement — same convention as the Stock Journal.</summary>
    public string BalanceText => "Balance: " + StockText.Stock(Movement.BalanceAfter, _unitType, _packSize);
}

/// <summary>
/// The history of every stock movement of one product, newest first — the
/// dialog behind the Stock list's History button, and the place the Stock
/// Journal's nine columns are not needed just to see a single item.
/// </summary>
public sealed class MovementHistoryDialog : PageDialog<bool>
{
    public MovementHistoryDialog(Product product, IReadOnlyList<StockMovement> movements)
    {
        Product = product;
        // Lines keep the order of the list passed in, so the newest-first order depends on the
        // caller.
        Lines = movements.Select(m => new MovementLine(m, product.UnitType, product.PackSize)).ToList();
        // Read once at construction, so the closing stock does not refresh while the dialog stays
        // open.
        CurrentText = StockAdjustmentDialog.StockOf(product);
    }

    public Product Product { get; }

    public override string Title => Product.Name;
    public override string Subtitle => "Stock movements — newest first";
    public override string Icon => "history";
    public override double Width => 680;

    public IReadOnlyList<MovementLine> Lines { get; }
    public bool HasLines => Lines.Count > 0;
    /// <summary>
    /// Zero reads "0 movements"; only a count of exactly one takes the singular.
    /// </summary>
    public string CountText => Lines.Count == 1 ? "1 movement" : $"{Lines.Count} movements";

    /// <summary>The closing stock, so the running balance has something to be checked against.</summary>
    public string CurrentText { get; }
}
