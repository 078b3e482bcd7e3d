namespace QuavaRix.Domain.Returns;

using QuavaRix.Core;

using QuavaRix.Domain.Sales;

/// <summary>
/// One bill item's editable row in the return dialog.
/// </summary>
public sealed class ReturnDialogLine
{
    /// <summary>The quantity the cashier typed, text as typed — empty means not returning this.</summary>
    public string Text { get; internal set; } = "0";

    internal ReturnDialogLine(SaleItem item, decimal alreadyReturned, Sale sale)
    {
        Item = item;
        AlreadyReturned = alreadyReturned;
        UnitRefund = RefundCalculator.UnitRefund(sale, item);
        IsAdjusted = RefundCalculator.IsAdjusted(sale, item);
        AdjustmentNote = RefundCalculator.AdjustmentNote(sale, item);
    }

    public SaleItem Item { get; }

    public decimal AlreadyReturned { get; }

    /// <summary>The sold batch number.</summary>
    public string? BatchLabel => Item.BatchNumber is { } b ? "Batch: " + b : null;

    /// <summary>What this line was sold for — “4 Bags”.</summary>
    public string SoldText => LegacyFormatters.Qty(Item.DisplayQuantity) + " " + UnitWord;

    /// <summary>What can still be returned, stock units (bags on a parchoon line).</summary>
    public decimal Remaining => RefundCalculator.Remaining(Item, AlreadyReturned);

    /// <summary>In the units the quantity header says — bags or kg.</summary>
    public decimal RemainingDisplay => RefundCalculator.RemainingDisplay(Item, AlreadyReturned);

    /// <summary>Already in kg on a weighed line, ready to type.</summary>
    public string ReturnableText => LegacyFormatters.Qty(RemainingDisplay);

    public bool IsEnabled => Remaining > 0m;

    public string UnitWord => RefundCalculator.UnitWord(Item);

    /// <summary>The price the item was listed at on the bill.</summary>
    public decimal ListPrice => Item.SalePrice;

    public decimal UnitRefund { get; }

    public bool IsAdjusted { get; }

    public string? AdjustmentNote { get; }

    public decimal Typed => ReturnDialog.ParseTyped(Text);
}

/// <summary>
/// The return dialog as pure state: which mode is chosen, what gets restocked, what the reason says,
/// and the refund total.
/// </summary>
public sealed partial class ReturnDialog
{
    public const string NothingEntered = "Enter a return quantity for at least one item";

    private readonly Dictionary<long, ReturnDialogLine> _byItem;

    /// <summary>Whether the returned goods go back into stock; off for damaged goods.</summary>
    public bool Restock { get; set; } = true;

    public string Reason { get; set; } = string.Empty;

    public ReturnDialog(Sale sale, IReadOnlyDictionary<long, decimal> alreadyReturned)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(alreadyReturned);

        Sale = sale;
        Book = ReturnBook.For(sale.IsWholesale);
        // Items that were never returned start at zero returned; the dictionary below throws if
        // two items share an id.
        Lines = sale.Items.Select(i => new ReturnDialogLine(i, alreadyReturned.TryGetValue(i.Id, out var ret) ? ret : 0m, sale)).ToList();
        _byItem = Lines.ToDictionary(l => l.Item.Id);
        // Calling the calculator directly lets the default skip the enabled checks that
        // SelectRefundMode applies.
        RefundMode = RefundCalculator.DefaultRefundMode(sale);
    }

    public Sale Sale { get; }

    public ReturnBook Book { get; }

    public IReadOnlyList<ReturnDialogLine> Lines { get; }

    public string RefundMode { get; private set; }

    public string Title => "Customer Return — " + Sale.InvoiceNumber;

    public string Subtitle =>
        (Sale.CustomerName ?? "Walk-in")
        + " · " + Sale.SaleType + " sale"
        + " · Bill: " + LegacyFormatters.Currency(Sale.Total)
        + (Sale.Discount > 0m ? " (after " + LegacyFormatters.Currency(Sale.Discount) + " discount)" : string.Empty)
        + (Sale.Balance > 0m ? " · Balance: " + LegacyFormatters.Currency(Sale.Balance) : string.Empty);

    public decimal CashRefundable => RefundCalculator.CashRefundable(Sale);

    public bool CashEnabled => CashRefundable > 0m;

    /// <summary>Adjusting in balance needs a party account to adjust: a walk-in sale has none.</summary>
    public bool BalanceEnabled => Sale.CustomerId is not null;

    public string BalanceSubtitle =>
        Sale.CustomerId is null
            ? "Walk-in sale — no customer account"
            : "Reduces what the " + Book.PartyWord + " owes";

    public string CashSubtitle =>
        CashRefundable <= 0m
            ? "The " + Book.PartyWord + " paid no cash (it was all on khata)"
            : "Cash wapis — max " + LegacyFormatters.Currency(CashRefundable);

    /// <summary>Pick the chip if its desk allows it — a disabled choice is ignored.</summary>
    public void SelectRefundMode(string mode)
    {
        if (mode == RefundModes.Balance && BalanceEnabled)
        {
            RefundMode = RefundModes.Balance;
        }
        else if (mode == RefundModes.Cash && CashEnabled)
        {
            RefundMode = RefundModes.Cash;
        }
    }

    /// <summary>The refund total across all lines.</summary>
    public decimal TotalRefund => Lines.Sum(l => l.Typed * l.UnitRefund);

    public string SummaryHeading => RefundMode == RefundModes.Balance ? "Balance se minus hoga" : "Cash wapis dena hoga";

    public string SummaryNote => Restock ? "Goods are added back to stock" : "Goods are NOT added back to stock (damaged)";

    public bool CanConfirm => TotalRefund > 0m;

    /// <summary>The editable line for one bill item.</summary>
    public ReturnDialogLine Line(long saleItemId)
    {
        if (!_byItem.TryGetValue(saleItemId, out var line))
        {
            throw new ArgumentOutOfRangeException(nameof(saleItemId), saleItemId, "Not a line of this bill.");
        }

        return line;
    }

    /// <summary>
    /// One item's editable quantity changed. Over the remaining returnable figure the text snaps back
    /// to the live cap rather than holding a number the bill could not honour.
    /// </summary>
    public string TypeQuantity(long saleItemId, string text)
    {
        var line = Line(saleItemId);
        // A fully returned line ignores input and keeps its text.
        if (!line.IsEnabled)
        {
            return line.Text;
        }

        line.Text = text ?? string.Empty;
        var cap = line.RemainingDisplay;
        var typed = line.Typed;
        // Infinite text parses to zero through Typed, so it would slip past the cap check; it is
        // caught on its own and snapped to the cap. Negative text is left as typed.
        if (typed > cap || TillNumbers.TryParseDouble(line.Text) is { } parsed && double.IsPositiveInfinity(parsed))
        {
            line.Text = LegacyFormatters.Qty(cap);
        }

        return line.Text;
    }

    /// <summary>A line's quantity as the command issued it, without the cap.</summary>
    public void ForceQuantity(long saleItemId, string text) => Line(saleItemId).Text = text ?? string.Empty;

    /// <summary>The refund mode as the command issued it, without the availability checks.</summary>
    public void ForceRefundMode(string mode) => RefundMode = RefundModes.FromDb(mode);

    /// <summary>
    /// Builds the draft from the lines. Throws <see cref="QuavaRix.Core.DomainException"/> when
    /// there is nothing to return or a line is over the true remaining returnable figure.
    /// </summary>
    public SaleReturnDraft Submit(string returnNumber, string returnDate, bool dialogChecks = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(returnNumber);

        if (dialogChecks && !CanConfirm)
        {
            throw new DomainException("return_nothing_entered", NothingEntered, null);
        }

        var lines = new List<SaleReturnLineDraft>();
        foreach (var line in Lines)
        {
            var typed = line.Typed;
            // Zero, negative, empty or unreadable quantities are skipped rather than rejected.
            if (typed <= 0m)
            {
                continue;
            }

            var item = line.Item;
            var qtyStock = RefundCalculator.ToStockQty(item, typed);
            // The 0.001 allowance absorbs rounding from the kg-to-bag conversion, so typing the
            // exact displayed remainder still passes.
            if (dialogChecks && qtyStock > line.Remaining + 0.001m)
            {
                throw new DomainException(
                    "return_above_returnable",
                    item.ProductName + ": max returnable is " + LegacyFormatters.Qty(line.RemainingDisplay) + " " + line.UnitWord,
                    "quantity");
            }

            lines.Add(new SaleReturnLineDraft(
                item.Id,
                item.ProductId,
                item.ProductName,
                item.BatchId,
                item.BatchNumber,
                qtyStock,
                item.IsLoose ? "Kg" : item.UnitType,
                line.UnitRefund,
                typed * line.UnitRefund));
        }

        // This runs after the per-line checks; with dialogChecks off an empty line list is still
        // returned as a draft.
        if (dialogChecks && lines.Count == 0)
        {
            throw new DomainException("return_nothing_entered", NothingEntered, null);
        }

        // The cash cap is checked over the draft's lines, not per line, so the cashier must switch
        // the refund mode to balance for the excess.
        if (dialogChecks && RefundMode == RefundModes.Cash && lines.Sum(l => l.Total) > CashRefundable + 0.001m)
        {
            throw new DomainException(
                "return_cash_above_paid",
                "A cash refund cannot exceed Rs. " + DartText.ToStringAsFixed(CashRefundable, 0)
                + " (that is all the " + Book.PartyWord + " paid in cash). Put the rest through \"Adjust in Balance\".",
                "refund_mode");
        }

        var reason = DartText.Trim(Reason);
        return new SaleReturnDraft(
            returnNumber,
            Sale.Id,
            Sale.CustomerId,
            Sale.CustomerName,
            returnDate,
            RefundMode,
            Restock,
            reason.Length == 0 ? null : reason,
            lines);
    }

    /// <summary>The cashier's field text to a finite typed quantity: unreadable or infinite text is nothing, magnitudes from 10^15 up are capped at 10^15.</summary>
    internal static decimal ParseTyped(string? text)
    {
        var value = TillNumbers.TryParseDouble(text) ?? 0.0;
        if (!double.IsFinite(value))
        {
            return 0m;
        }

        // Values at or beyond 10^15 keep their sign and clamp, so the decimal conversion never
        // gets a value it cannot hold.
        return Math.Abs(value) >= TypedCap ? Math.Sign(value) * TypedCapValue : Dec.FromReal(value);
    }

    private const double TypedCap = 1e15;

    private const decimal TypedCapValue = 1_000_000_000_000_000m;
}
