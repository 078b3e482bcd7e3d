/*
 * Builds the printable slip for a return made without a bill, in the same top-to-bottom block
 * order as AdjustmentSlip: shop header, a fixed heading banner, return details, one block pair per
 * returned line, a damage note when the stock is not put back, the total, the settlement line, an
 * optional reason, signatures and footer. Build appends to one list, so list order is print order.
 * Row and Rule build rows and rules the same way as those in AdjustmentSlip.
 */
using QuavaRix.Core;
using QuavaRix.Domain.OpenReturns;

namespace QuavaRix.Printing.Receipts;

public static class OpenReturnSlip
{
    /// <summary>
    /// Printed upper-cased in the banner.
    /// </summary>
    public const string Heading = "Return (no bill)";

    public static ReceiptDocument Build(OpenReturn ret, ShopProfile shop)
    {
        ArgumentNullException.ThrowIfNull(ret);
        ArgumentNullException.ThrowIfNull(shop);

        string Money(decimal h) => DocText.Currency(h, shop.CurrencySymbol);
        string Figure(decimal n) => DartText.ToStringAsFixed(n, n == Math.Floor(n) ? 0 : 2);

        var b = new List<ReceiptBlock>
        {
            new TextBlock(shop.Name.ToUpperInvariant(), 11.5, true, ReceiptAlign.Center),
        };
        var branch = shop.BranchName;
        if (branch is not null && branch.Length > 0)
            b.Add(new TextBlock(branch, 9.5, true, ReceiptAlign.Center));

        if (shop.Address.Length > 0)
        {
            b.Add(new SpaceBlock(2));
            b.Add(new TextBlock(shop.Address, 9, false, ReceiptAlign.Center));
        }

        if (shop.Phone.Length > 0 || shop.Phone2.Length > 0)
        {
            b.Add(new SpaceBlock(1));
            b.Add(new TextBlock(
                string.Join("  |  ", new[] { shop.Phone, shop.Phone2 }.Where(p => p.Length > 0)),
                9, false, ReceiptAlign.Center));
        }

        b.Add(Rule(0.8));
        b.Add(new BannerBlock(Heading.ToUpperInvariant(), 9.5, false, 1.2, true));
        b.Add(Rule(0.6));
        b.Add(Row("Return #", ret.Number, size: 9));
        b.Add(Row("Date", ret.DateValue is { } d ? DocText.DateTime(d) : ret.Date, size: 9));
        // The caption comes from the book's PartyWord, so it changes with the book, and a null
        // customer name still prints Walk-in.
        b.Add(Row(ret.Book.PartyWord, ret.CustomerName ?? "Walk-in", size: 9));

        b.Add(Rule(0.6));
        // Unlike the adjustment slip, the rule above this section prints even when there are no
        // lines.
        foreach (var l in ret.Lines)
        {
            b.Add(new TextBlock(l.ProductName, 9, true));
            // The line total prints through Money as given, with no sign added.
            b.Add(Row($"{Figure(l.Quantity)} {l.UnitType} @ {Figure(l.Rate)}".Trim(), Money(l.Total), size: 8.5));
        }

        // When Restock is false, a bold note that the goods were not restocked is added.
        if (!ret.Restock)
        {
            b.Add(new SpaceBlock(2));
            b.Add(new TextBlock("Damaged, not restocked", 8.5, true));
        }

        b.Add(Rule(0.8));
        b.Add(Row("Return total", Money(ret.Total), bold: true, size: 11.5));

        // A cash return prints the full Total as cash handed back. Otherwise a known BalanceAfter
        // picks its label with the same 0.005 threshold, and a null balance adds no row.
        if (ret.IsCash)
            b.Add(Row("Cash handed back", Money(ret.Total), bold: true));
        else if (ret.BalanceAfter is { } after)
        {
            var label = Math.Abs(after) < 0.005m ? "Khata clear"
                : after > 0 ? "Khata now due"
                : "Advance with us";
            b.Add(Row(label, Money(Math.Abs(after)), bold: true));
        }

        if (!DartText.IsBlank(ret.Reason))
        {
            b.Add(new SpaceBlock(3));
            b.Add(new TextBlock("Reason: " + DartText.Trim(ret.Reason), 8.5));
        }

        b.Add(Rule());
        b.Add(new SpaceBlock(10));
        b.Add(new SignatureBlock("Shop", "Customer", SignatureStyle.Short));
        b.Add(new SpaceBlock(6));
        b.Add(new TextBlock(shop.Footer, 8.5, false, ReceiptAlign.Center));
        b.Add(new SpaceBlock(Layout.Units.Mm(12)));

        // The job name is the return number with a prefix, e.g. Return-5.
        return new ReceiptDocument($"Return-{ret.Number}", b);
    }

    internal static PairBlock Row(string k, string v, bool bold = false, double size = 9.5) => new(k, v, size, size)
    {
        LabelBold = bold,
        ValueBold = bold,
        PadTop = 0.6,
        PadBottom = 0.6,
    };

    internal static RuleBlock Rule(double thickness = 0.6) => new(thickness, 4);
}
