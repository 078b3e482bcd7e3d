/*
 * Builds the printable slip for a bill adjustment as an ordered list of receipt blocks: shop
 * header, title banner, note details, per-line rate changes, the net change, the settlement line,
 * an optional reason, signatures and footer. Build appends to one local list from top to bottom,
 * so list order is print order. Row, Rule and Figure are small factories that its steps share, and
 * the local Money and Signed helpers close over the shop's currency symbol.
 */
using QuavaRix.Core;
using QuavaRix.Domain.Adjustments;

namespace QuavaRix.Printing.Receipts;

public static class AdjustmentSlip
{
    public static ReceiptDocument Build(BillAdjustment note, ShopProfile shop)
    {
        // Both arguments are dereferenced straight away, so a null argument fails here instead of
        // partway through the list.
        ArgumentNullException.ThrowIfNull(note);
        ArgumentNullException.ThrowIfNull(shop);

        string Money(decimal v) => DocText.Currency(v, shop.CurrencySymbol);
        // The sign goes in front and the magnitude is formatted, e.g. -12.5 gives "- " plus the
        // money text for 12.5; zero gets "+ ".
        string Signed(decimal v) => (v < 0 ? "- " : "+ ") + Money(Math.Abs(v));

        var b = new List<ReceiptBlock>
        {
            new TextBlock(shop.Name.ToUpperInvariant(), 11.5, true, ReceiptAlign.Center),
        };
        // A null or empty branch name adds no line, while Address, Phone and Phone2 are
        // dereferenced below with no null check.
        var branch = shop.BranchName;
        if (branch is not null && branch.Length > 0)
            b.Add(new TextBlock(branch, 9.5, true, ReceiptAlign.Center));

        if (shop.Address.Length > 0)
        {
            b.Add(new SpaceBlock(2));
            b.Add(new TextBlock(shop.Address, 9, false, ReceiptAlign.Center));
        }

        // Only the non-empty numbers are joined, so a single number prints without a stray
        // separator.
        if (shop.Phone.Length > 0 || shop.Phone2.Length > 0)
        {
            b.Add(new SpaceBlock(1));
            b.Add(new TextBlock(
                string.Join("  |  ", new[] { shop.Phone, shop.Phone2 }.Where(p => p.Length > 0)),
                9, false, ReceiptAlign.Center));
        }

        b.Add(Rule(0.8));
        b.Add(new BannerBlock(note.Title.ToUpperInvariant(), 9.5, false, 1.2, true));
        b.Add(new SpaceBlock(2));
        b.Add(new TextBlock(note.IsReduction ? "The bill was too high" : "The bill was too low",
            8.5, Align: ReceiptAlign.Center));

        b.Add(Rule());
        b.Add(Row("Note #", note.Number, size: 9));
        // The parsed DateValue is preferred and formatted by DocText; without it the raw Date
        // string prints as stored.
        b.Add(Row("Date", note.DateValue is { } d ? DocText.DateTime(d) : note.Date, size: 9));
        b.Add(Row("Invoice #", note.InvoiceNumber ?? "—", size: 9));
        b.Add(Row("Customer", note.CustomerName ?? "Walk-in", size: 9));

        if (note.Lines.Count > 0)
        {
            b.Add(Rule(0.6));
            foreach (var l in note.Lines)
            {
                b.Add(new TextBlock(l.ProductName, 9, true));
                // Whole quantities ask for 0 decimal places, e.g. 3, and fractional ones ask for
                // 2, e.g. 2.5.
                var qty = DartText.ToStringAsFixed(l.Quantity, l.Quantity == Math.Floor(l.Quantity) ? 0 : 2);
                // Each line shows the old rate > new rate, with its signed Difference on the
                // right.
                b.Add(Row($"{qty} {l.UnitType} @ {Figure(l.OldRate)} > {Figure(l.NewRate)}", Signed(l.Difference), size: 8.5));
            }
        }

        // A zero ExtraAmount adds no row.
        if (note.ExtraAmount != 0)
            b.Add(Row("On the whole bill", Signed(note.ExtraAmount), size: 9));

        b.Add(Rule(0.8));
        // The amount prints as a magnitude, and the label chosen from IsReduction gives the
        // direction.
        b.Add(Row(note.IsReduction ? "Bill reduced by" : "Bill raised by", Money(Math.Abs(note.Amount)), bold: true, size: 11.5));

        // How the have-to-pay line just moved — one line either way.
        if (note.Mode == "Cash")
            b.Add(Row("Cash handed back", Money(Math.Abs(note.Amount)), bold: true));
        else if (note.BalanceAfter is { } after)
        {
            // Balances smaller than 0.005 count as zero, e.g. -0.004 prints Khata clear and not an
            // advance; positive is due, negative is an advance, and the amount prints unsigned. A
            // null BalanceAfter with a non-Cash mode adds no row.
            var label = Math.Abs(after) < 0.005m ? "Khata clear"
                : after > 0 ? "Khata now due"
                : "Advance with us";
            b.Add(Row(label, Money(Math.Abs(after)), bold: true));
        }

        if (!DartText.IsBlank(note.Reason))
        {
            b.Add(new SpaceBlock(3));
            b.Add(new TextBlock("Reason: " + DartText.Trim(note.Reason), 8.5));
        }

        b.Add(Rule());
        b.Add(new SpaceBlock(10));
        b.Add(new SignatureBlock("Shop", "Customer", SignatureStyle.Short));
        b.Add(new SpaceBlock(6));
        b.Add(new TextBlock(shop.Footer, 8.5, false, ReceiptAlign.Center));
        // Trailing space after the footer, sized through Layout.Units.Mm(12).
        b.Add(new SpaceBlock(Layout.Units.Mm(12)));

        // The job name is the note number with a prefix, e.g. Adjustment-17.
        return new ReceiptDocument($"Adjustment-{note.Number}", b);
    }

    /// <summary>
    /// Label and value share one size and one bold flag, with 0.6 padding above and below.
    /// </summary>
    internal static PairBlock Row(string k, string v, bool bold = false, double size = 9.5) => new(k, v, size, size)
    {
        LabelBold = bold,
        ValueBold = bold,
        PadTop = 0.6,
        PadBottom = 0.6,
    };

    internal static RuleBlock Rule(double thickness = 0.6) => new(thickness, 4);

    /// <summary>
    /// A whole value asks for 0 decimal places, e.g. 40, and any other value asks for 2, e.g. 40.5.
    /// </summary>
    internal static string Figure(decimal v) =>
        DartText.ToStringAsFixed(v, v == Math.Floor(v) ? 0 : 2);
}
