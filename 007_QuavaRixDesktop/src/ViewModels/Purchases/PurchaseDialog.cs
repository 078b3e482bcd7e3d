/*
 * View models for the purchase dialogs: a read-only purchase detail, a delivery confirmation, a
 * delete confirmation, and a partial return with one editable row per returnable line. Each dialog
 * ends through Complete from PageDialog, which carries a typed result (an action, a yes flag or a
 * created return id) back to the host. Every ReturnLine shares its parent's Changed callback, so
 * any quantity edit re-raises the return value, the landed-cost note and the confirm state.
 * Confirming a return passes the item-id-to-quantity map and the reason to a save function
 * supplied by the host, and completes with the id it returns only when Attempt reports success.
 */
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// Read-only detail of one purchase. The action row follows the status: a booking can
/// be confirmed; a completed receipt is returned instead.
/// </summary>
public sealed partial class PurchaseDetailDialog : PageDialog<DetailAction>
{
    /// <summary>
    /// Fallback date for DateText when the purchase has no PurchaseDateValue.
    /// </summary>
    private DateTime _now;

    public PurchaseDetailDialog(Purchase purchase, DateTime now)
    {
        _now = now;
        Purchase = purchase;

        // Rows are built once here, so later changes to purchase.Items do not show. A missing name
        // becomes a dash, expiry shows as month/year without padding, and a blank unit type reads
        // "units".
        Items = purchase.Items
            .Select(i => new DetailItem(
                Name: i.ProductName ?? "—",
                Batch: i.BatchNumber is { } b ? "Batch: " + b : null,
                Expiry: i.ExpiryDate is { } d ? $"Exp: {d.Month}/{d.Year}" : null,
                Qty: Fmt.Qty(i.Quantity)
                    + " " + (string.IsNullOrWhiteSpace(i.UnitType) ? "units" : i.UnitType),
                UnitPrice: Fmt.Money(i.PurchasePrice),
                Total: Fmt.Money(i.Total)))
            .ToList();
    }

    public Purchase Purchase { get; }

    /// <summary>
    /// An order isn't a receipt yet — it awaits delivery.
    /// </summary>
    public bool IsOrdered => Purchase.IsOrdered;

    public override string Title => "Purchase: " + Purchase.InvoiceNumber;

    public override string? Subtitle
    {
        get
        {
            string?[] parts =
            [
                DartText.IsBlank(Purchase.SupplierInvoiceNo)
                    ? null
                    : "Supplier bill: " + DartText.Trim(Purchase.SupplierInvoiceNo),
                IsOrdered ? "Advance Booking — Awaiting Delivery" : null,
            ];
            // Only non-null parts are joined. When there is neither a supplier bill nor a booking,
            // the join is empty and Subtitle returns null instead of an empty string.
            return (string.Join("  ·  ", parts.OfType<string>()) is { Length: > 0 } s) ? s : null;
        }
    }

    public override string Icon => IsOrdered ? "bookmark" : "shopping-cart";

    /// <summary>
    /// An order shows in blue.
    /// </summary>
    public override string Tone => IsOrdered ? "info" : "brand";

    public override double Width => 680;

    public string SupplierText => Purchase.SupplierName ?? "—";
    public string BillText => DartText.IsBlank(Purchase.SupplierInvoiceNo) ? "—" : DartText.Trim(Purchase.SupplierInvoiceNo);
    /// <summary>
    /// A purchase without a stored date shows the construction-time date passed in as now.
    /// </summary>
    public string DateText => Fmt.Date(Purchase.PurchaseDateValue ?? _now);
    public string ModeText => Purchase.PaymentMode;
    public string StatusText => Purchase.IsOrdered ? "Advance Booking" : "Completed";
    public string? Notes => string.IsNullOrEmpty(Purchase.Notes) ? null : Purchase.Notes;
    public string ItemsHeading => $"Items ({Purchase.Items.Count})";

    public IReadOnlyList<DetailItem> Items { get; }

    public IReadOnlyList<TotalLine> Totals
    {
        get
        {
            var p = Purchase;
            // Every amount goes through Math.Abs, so a negative stored figure still shows as a
            // positive sum. The subtotal row is always present.
            var lines = new List<TotalLine> { new("Subtotal", Fmt.Money(Math.Abs(p.Subtotal))) };
            if (p.Discount > 0)
            {
                lines.Add(new TotalLine("Discount", Fmt.Money(Math.Abs(p.Discount)), Tone: "danger"));
            }

            // Sale and income tax rows appear only for positive values. A percent rate puts the
            // rate in the label and HeaderTax turns it into money.
            if (p.SaleTax > 0)
            {
                string label = p.SaleTaxIsPercent ? "Sale Tax (" + RateText(p.SaleTax) + "%)" : "Sale Tax";
                lines.Add(new TotalLine(label, Fmt.Money(Math.Abs(HeaderTax(p, true))), Tone: "warning"));
            }

            if (p.IncomeTax > 0)
            {
                string label = p.IncomeTaxIsPercent ? "Income Tax (" + RateText(p.IncomeTax) + "%)" : "Income Tax";
                lines.Add(new TotalLine(label, Fmt.Money(Math.Abs(HeaderTax(p, false))), Tone: "warning"));
            }

            // When neither separate tax is set but the combined Tax is positive, a single "Taxes"
            // row stands in for both.
            if (p.SaleTax == 0 && p.IncomeTax == 0 && p.Tax > 0)
            {
                lines.Add(new TotalLine("Taxes", Fmt.Money(Math.Abs(p.Tax)), Tone: "warning"));
            }

            lines.Add(new TotalLine(
                "Grand Total",
                Fmt.Money(Math.Abs(p.Total)),
                null,
                true,
                p.Discount > 0 || p.Tax > 0));
            lines.Add(new TotalLine("Paid", Fmt.Money(Math.Abs(p.PaidAmount)), "success", false, true));
            // Balance Due appears only when something is still owed. A zero or overpaid balance
            // adds no row.
            if (p.Balance > 0)
            {
                lines.Add(new TotalLine("Balance Due", Fmt.Money(Math.Abs(p.Balance)), "danger", true, false));
            }

            return lines;
        }
    }

    /// <summary>
    /// Confirming is a booking's only action; a completed receipt can only be
    /// returned.
    /// </summary>
    public bool CanConfirm => IsOrdered;

    public bool CanReturn => Purchase.IsCompleted;

    [RelayCommand]
    private void Confirm() => Complete(DetailAction.ConfirmDelivery);

    [RelayCommand]
    private void Return() => Complete(DetailAction.ReturnItems);

    [RelayCommand]
    private void Close() => Complete(DetailAction.Close);

    /// <summary>
    /// A whole rate prints with no decimals (5 gives "5"), any other rate with one decimal (7.5
    /// gives "7.5").
    /// </summary>
    private static string RateText(decimal rate) => DartText.ToStringAsFixed(rate, rate % 1 == 0 ? 0 : 1);

    /// <summary>
    /// <c>Purchase.saleTax</c>/<c>incomeTax</c> in money for the detail header row.
    /// A percent is charged on the taxable base (subtotal – discount).
    /// </summary>
    private static decimal HeaderTax(Purchase p, bool sale)
    {
        // The base is clamped at zero, so a discount larger than the subtotal yields no percent
        // tax. Example: subtotal 1000, discount 100, a 17% sale tax gives 900 × 17 / 100 = 153. A
        // non-percent tax is returned as the flat amount.
        decimal taxable = Math.Max(0, p.Subtotal - p.Discount);
        return sale
            ? (p.SaleTaxIsPercent ? taxable * p.SaleTax / 100m : p.SaleTax)
            : (p.IncomeTaxIsPercent ? taxable * p.IncomeTax / 100m : p.IncomeTax);
    }
}

/// <summary>
/// Delivery confirmation for a booking, before the stock lands.
/// </summary>
public sealed partial class ConfirmDeliveryDialog : PageDialog<bool>
{
    public ConfirmDeliveryDialog(Purchase purchase)
    {
        Purchase = purchase;
    }

    public Purchase Purchase { get; }

    public override string Title => "Confirm Delivery";

    public override string Icon => "truck";

    public override string Tone => "success";

    public override double Width => 440;

    public string Question => "Confirm delivery for invoice " + Purchase.InvoiceNumber + "?";

    public string Note => "Stock will be updated for all items in this booking.";

    [RelayCommand]
    private void Yes() => Complete(true);
}

/// <summary>
/// Destructive confirmation for deleting a purchase: its identity, the delete
/// warning, and Yes.
/// </summary>
public sealed partial class DeletePurchaseDialog : PageDialog<bool>
{
    public DeletePurchaseDialog(Purchase purchase)
    {
        Purchase = purchase;
    }

    public Purchase Purchase { get; }

    public override string Title => "Delete Purchase?";

    public override string Icon => "trash-2";

    public override string Tone => "danger";

    public override double Width => 440;

    public string InvoiceLine => "Invoice: " + Purchase.InvoiceNumber;

    public string SupplierLine => "Supplier: " + (Purchase.SupplierName ?? "—");

    public string TotalLine => "Total: " + Fmt.Money(Purchase.Total);

    public string Warning => PurchaseQueries.DeleteWarning(Purchase);

    [RelayCommand]
    private void Yes() => Complete(true);
}

/// <summary>
/// One row of <see cref="PurchaseReturnDialog"/> — qty entry clamps to the remaining
/// quantity.
/// </summary>
public sealed partial class ReturnLine : ObservableObject
{
    private readonly Action _changed;
    private string _qtyText = "0";

    public ReturnLine(ReturnableLine line, Action changed)
    {
        Line = line;
        _changed = changed;
    }

    public ReturnableLine Line { get; }

    public long ItemId => Line.Item.Id;

    public string Name => Line.Item.ProductName ?? "—";

    public string? BatchText => Line.Item.BatchNumber is { } b ? "Batch: " + b : null;

    /// <summary>
    /// Quantity formatted with the line's unit type and pack size.
    /// </summary>
    public string PurchasedText => StockText.Stock(Line.Item.Quantity, Line.Item.UnitType, Line.Item.PackSize);

    public string RemainingText => Fmt.Qty(Line.Remaining);

    public bool IsReturnable => Line.Remaining > 0;

    /// <summary>
    /// Parsed from the text on every read, so it always matches what the field shows.
    /// </summary>
    public decimal Qty => PurchaseFormRules.ParseAmount(QtyText);

    public string QtyText
    {
        get => _qtyText;
        set
        {
            // A null value is treated as empty text.
            string clamped = value ?? string.Empty;
            // Entry above the remaining quantity is replaced by the remaining amount. With 4
            // remaining, typing 10 stores the formatted 4.
            if (PurchaseFormRules.ParseAmount(clamped) > Line.Remaining)
            {
                clamped = Fmt.Qty(Line.Remaining);
            }

            // The parent is notified only when the stored text actually changed, so re-entering
            // the same clamped value does not trigger a recompute.
            if (SetProperty(ref _qtyText, clamped))
            {
                _changed();
            }
        }
    }
}

/// <summary>
/// Partial purchase return against line-level remaining returnable quantities. The
/// host supplies the save and returns the created id.
/// </summary>
public sealed partial class PurchaseReturnDialog : PageDialog<long>
{
    private readonly Func<IReadOnlyDictionary<long, decimal>, string, long> _save;

    [ObservableProperty]
    private string _reason = string.Empty;

    public PurchaseReturnDialog(
        Purchase purchase,
        IReadOnlyList<ReturnableLine> lines,
        Func<IReadOnlyDictionary<long, decimal>, string, long> save)
    {
        Purchase = purchase;
        _save = save;
        // Each row gets this dialog's Changed, so any row edit refreshes the totals and the
        // confirm state.
        Lines = lines.Select(l => new ReturnLine(l, Changed)).ToList();

        // CanConfirm and ConfirmLabel are computed from IsBusy, so they are re-raised by hand
        // whenever IsBusy changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsBusy))
            {
                OnPropertyChanged(nameof(CanConfirm));
                OnPropertyChanged(nameof(ConfirmLabel));
            }
        };
    }

    public Purchase Purchase { get; }

    /// <summary>
    /// Every line offered for return.
    /// </summary>
    public IReadOnlyList<ReturnLine> Lines { get; }

    public override string Title => "Return Items — " + Purchase.InvoiceNumber;

    public override string Subtitle => "Supplier: " + (Purchase.SupplierName ?? "—");

    public override string Icon => "undo-2";

    public override string Tone => "danger";

    public override double Width => 640;

    public string Info =>
        "The returned quantity comes off stock, and the supplier payable drops by the same value.";

    /// <summary>
    /// Keyed by item id and includes lines left at zero. Two lines with the same item id would make
    /// ToDictionary throw.
    /// </summary>
    public IReadOnlyDictionary<long, decimal> Quantities =>
        Lines.ToDictionary(l => l.ItemId, l => l.Qty);

    /// <summary>
    /// Recomputed on every read from the current row quantities.
    /// </summary>
    public decimal Value => PurchaseReturnService.ReturnValue(Purchase, Quantities);

    public string ValueText => Fmt.Money(Value);

    /// <summary>
    /// The note appears only when at least one line with a non-zero quantity is marked adjusted.
    /// </summary>
    public bool ShowsLandedNote => Lines.Any(l => l.Qty > 0 && l.Line.IsAdjusted);

    public string LandedNote =>
        "Credited at landed cost — after the discount and taxes on those lines, not the rate printed on the bill.";

    /// <summary>
    /// Needs an idle dialog and a positive return value, so an all-zero entry cannot be confirmed.
    /// </summary>
    public bool CanConfirm => IsIdle && Value > 0;

    public string ConfirmLabel => IsBusy ? "Processing..." : "Confirm Return";

    [RelayCommand]
    public void Confirm()
    {
        // Checked again here because the command can be invoked even when the button state is
        // stale.
        if (!CanConfirm)
        {
            return;
        }

        // The lambda assigns the id from save. The dialog completes with it only when Attempt
        // returns true, so a failed save leaves the dialog open.
        long returnId = 0;
        if (Attempt(() => returnId = _save(Quantities, Reason)))
        {
            Complete(returnId);
        }
    }

    private void Changed()
    {
        // Raises every property computed from row quantities.
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(ValueText));
        OnPropertyChanged(nameof(ShowsLandedNote));
        OnPropertyChanged(nameof(CanConfirm));
    }
}
