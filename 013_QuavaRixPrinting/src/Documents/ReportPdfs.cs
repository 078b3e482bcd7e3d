/*
 * Builds three printable documents: a stock list for a set of products, a sales list for a date
 * range, and a daily register for one tab of a register day. Each method first checks its inputs
 * for null. It then works out summary figures and builds a table: a header row from PdfTheme, then
 * one row per item with alternating white and grey backgrounds. The stock and sales methods also
 * shade alert rows and finish with a green TOTAL row. The summary widgets, a gap and the table are
 * then passed with the shop, logo and print time to ReportParts.Document. The class holds no
 * state, so calls can come in any order.
 */
using QuavaRix.Core;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.DailyRegister;
using QuavaRix.Domain.Reports;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Documents;

/// <summary>
/// The two list reports (product stock, sales) and the daily register.
/// </summary>
public static class ReportPdfs
{
    // -----------------------------------------------------------------------
    // stock
    // -----------------------------------------------------------------------

    public static PrintDocument StockReport(IReadOnlyList<Product> products, ShopProfile shop, byte[]? logo, DateTime now)
    {
        // An empty list is allowed and yields zero counts and a table holding only the header and
        // TOTAL rows.
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(shop);
        var cur = shop.CurrencySymbol;
        // The low and out-of-stock counts are taken independently of each other, so a product
        // reporting both flags adds to both summary cards.
        var low = products.Count(p => p.IsLowStock);
        var outOf = products.Count(p => p.IsOutOfStock);

        // The tally receives each product's quantity with its unit type, pack size and bag weight;
        // its Text is reused in the TOTAL cell and the document subtitle.
        var tally = new UnitTally();
        foreach (var p in products)
        {
            tally.AddStock(p.Quantity, p.UnitType, p.PackSize, p.BagWeightKg);
        }

        List<TableRow> rows =
        [
            PdfTheme.TableHeaderRow(["#", "Product Name", "Category", "Unit", "Qty", "Buy Price", "Sale Price", "Expiry", "Status"]),
        ];
        for (var i = 0; i < products.Count; i++)
        {
            var p = products[i];
            // An alert covers both low and out-of-stock products and turns the quantity red and
            // bold, colours the status cell and overrides the zebra background.
            var alert = p.IsLowStock || p.IsOutOfStock;
            // An unparseable or missing expiry gives null and prints a dash; otherwise only month
            // and year are shown, with no zero padding on the month.
            var exp = LegacyDates.TryParse(p.ExpiryDate);

            // Status checks out-of-stock first, so a product that is both out and low prints OUT;
            // since i is zero-based, the first non-alert data row is white.
            rows.Add(new TableRow(
                Cells:
                [
                    ReportParts.Cell(Num(i + 1), size: 9, align: TextAlign.Center),
                    ReportParts.Cell(p.Name, bold: true, size: 9),
                    ReportParts.Cell(p.CategoryName ?? "—", size: 9),
                    ReportParts.Cell(p.UnitType, size: 9, align: TextAlign.Center),
                    ReportParts.Cell(StockText.Stock(p.Quantity, p.UnitType, p.PackSize, p.BagWeightKg).TrimEnd(),
                        color: alert ? PdfTheme.Danger : null, bold: alert, align: TextAlign.Right, size: 9),
                    ReportParts.Cell(cur + " " + DocText.Fixed(p.PurchasePrice, 0), size: 9, align: TextAlign.Right),
                    ReportParts.Cell(cur + " " + DocText.Fixed(p.SalePrice, 0), size: 9, align: TextAlign.Right),
                    ReportParts.Cell(exp is { } d ? $"{d.Month}/{d.Year}" : "—", size: 9, align: TextAlign.Center),
                    ReportParts.Cell(p.IsOutOfStock ? "OUT" : alert ? "LOW" : "OK",
                        color: alert ? PdfTheme.Danger : PdfTheme.Success, bold: true, size: 9, align: TextAlign.Center),
                ],
                Background: alert ? PdfTheme.WarningSoft : i % 2 == 0 ? Rgba.White : PdfTheme.Grey50));
        }

        // The tally text joins units with " + "; replacing that puts each unit on its own line, so
        // "10 kg + 5 bags" becomes "10 kg" then "+ 5 bags" in the narrow Qty column.
        rows.Add(new TableRow(
            Cells:
            [
                ReportParts.Cell(string.Empty, size: 9),
                ReportParts.Cell("TOTAL", bold: true, size: 9),
                ReportParts.Cell(string.Empty, size: 9),
                ReportParts.Cell(string.Empty, size: 9),
                ReportParts.Cell(tally.Text.Replace(" + ", "\n+ ", StringComparison.Ordinal), bold: true, size: 9, align: TextAlign.Right),
                ReportParts.Cell(string.Empty, size: 9),
                ReportParts.Cell(string.Empty, size: 9),
                ReportParts.Cell(string.Empty, size: 9),
                ReportParts.Cell(string.Empty, size: 9),
            ],
            Background: PdfTheme.GreenSoft));

        // The nine column widths line up with the nine header, data and TOTAL cells, so adding a
        // column means changing all four together.
        List<Widget> content =
        [
            ReportParts.CardRow([
                ReportParts.SummaryCell("Total Products", Num(products.Count), red: false),
                ReportParts.SummaryCell("Low Stock", Num(low), red: low > 0),
                ReportParts.SummaryCell("Out of Stock", Num(outOf), red: outOf > 0),
            ], 8),
            new Gap(14),
            new Table(
                [
                    ColumnWidth.Fixed(22),
                    ColumnWidth.Flex(2.8),
                    ColumnWidth.Flex(1.5),
                    ColumnWidth.Flex(0.9),
                    ColumnWidth.Flex(1.4),
                    ColumnWidth.Flex(1.2),
                    ColumnWidth.Flex(1.2),
                    ColumnWidth.Flex(1.1),
                    ColumnWidth.Flex(0.9),
                ],
                rows,
                TableBorder.All,
                borderColor: PdfTheme.Hairline,
                borderWidth: 0.5),
        ];

        // The subtitle pairs the product count with the same tally text shown in the TOTAL row.
        return ReportParts.Document("Stock Report", $"{products.Count} products · {tally.Text}", shop, logo, now, 18, content);
    }

    // -----------------------------------------------------------------------
    // sales
    // -----------------------------------------------------------------------

    public static PrintDocument SalesReport(
        IReadOnlyList<Sale> sales,
        DateTime from,
        DateTime to,
        ShopProfile shop,
        byte[]? logo,
        DateTime now)
    {
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(shop);
        var cur = shop.CurrencySymbol;

        // The sums go through ToReal into doubles and are printed with ToStringAsFixed, while each
        // row formats its own decimal through DocText.Fixed.
        var total = sales.Aggregate(0d, (s, e) => s + e.Total.ToReal());
        var paid = sales.Aggregate(0d, (s, e) => s + e.PaidAmount.ToReal());
        var pending = sales.Aggregate(0d, (s, e) => s + e.Balance.ToReal());
        // Only an exact, case-sensitive "Cash" counts as cash; any other value, including null,
        // counts as credit, so the two cards always add up to sales.Count.
        var cash = sales.Count(s => s.SaleType == "Cash");
        var credit = sales.Count(s => s.SaleType != "Cash");

        List<TableRow> rows =
        [
            PdfTheme.TableHeaderRow(["Invoice #", "Date", "Customer", "Type", "Total", "Paid", "Balance"]),
        ];
        for (var i = 0; i < sales.Count; i++)
        {
            var e = sales[i];
            // Only a positive balance is flagged; zero or negative balances print a dash in muted
            // ink and keep the zebra background.
            var pend = e.Balance > 0m;
            rows.Add(new TableRow(
                Cells:
                [
                    ReportParts.Cell(e.InvoiceNumber, size: 8f),
                    ReportParts.Cell(DocText.Date(e.SaleDateValue ?? now), size: 8f),
                    ReportParts.Cell(e.CustomerName ?? "Walk-in", size: 8f),
                    ReportParts.Cell(e.SaleType, size: 8f),
                    ReportParts.Cell(cur + " " + DocText.Fixed(e.Total, 0), size: 9, align: TextAlign.Right),
                    ReportParts.Cell(cur + " " + DocText.Fixed(e.PaidAmount, 0), color: PdfTheme.Success, size: 9, align: TextAlign.Right),
                    ReportParts.Cell(pend ? cur + " " + DocText.Fixed(e.Balance, 0) : "—",
                        color: pend ? PdfTheme.Danger : PdfTheme.InkMuted, bold: pend, size: 9, align: TextAlign.Right),
                ],
                Background: pend ? PdfTheme.WarningSoft : i % 2 == 0 ? Rgba.White : PdfTheme.Grey50));
        }

        // The TOTAL row uses the aggregated doubles and turns the balance red only when the summed
        // pending amount is positive.
        rows.Add(new TableRow(
            Cells:
            [
                ReportParts.Cell("TOTAL", bold: true, size: 9f),
                ReportParts.Cell(string.Empty, size: 9f),
                ReportParts.Cell($"{sales.Count} records", bold: true, size: 9f),
                ReportParts.Cell(string.Empty, size: 9f),
                ReportParts.Cell(cur + " " + total.ToStringAsFixed(0), bold: true, size: 9, align: TextAlign.Right),
                ReportParts.Cell(cur + " " + paid.ToStringAsFixed(0), bold: true, size: 9, align: TextAlign.Right),
                ReportParts.Cell(cur + " " + pending.ToStringAsFixed(0), color: pending > 0 ? PdfTheme.Danger : null, bold: true, size: 9, align: TextAlign.Right),
            ],
            Background: PdfTheme.GreenSoft));

        // The cards use ReportText.ShortAmount for money, while the table shows the full rounded
        // figures.
        List<Widget> content =
        [
            ReportParts.CardRow([
                ReportParts.SummaryCell("Total Sales", Num(sales.Count), red: false),
                ReportParts.SummaryCell("Cash", Num(cash), red: false),
                ReportParts.SummaryCell("Credit/Partial", Num(credit), red: false),
                ReportParts.SummaryCell("Total Amount", cur + " " + ReportText.ShortAmount(total), red: false),
                ReportParts.SummaryCell("Collected", cur + " " + ReportText.ShortAmount(paid), red: false),
                ReportParts.SummaryCell("Pending", cur + " " + ReportText.ShortAmount(pending), red: pending > 0),
            ], 7),
            new Gap(14),
            new Table(
                [
                    ColumnWidth.Flex(1.8),
                    ColumnWidth.Flex(1.3),
                    ColumnWidth.Flex(2.5),
                    ColumnWidth.Flex(1.2),
                    ColumnWidth.Flex(1.5),
                    ColumnWidth.Flex(1.5),
                    ColumnWidth.Flex(1.5),
                ],
                rows,
                TableBorder.All,
                borderColor: PdfTheme.Hairline,
                borderWidth: 0.5),
        ];

        // from and to only label the subtitle; the sales list is printed exactly as passed in,
        // with no filtering here.
        return ReportParts.Document("Sales Report", DocText.Date(from) + " — " + DocText.Date(to), shop, logo, now, 18, content);
    }

    // -----------------------------------------------------------------------
    // daily register
    // -----------------------------------------------------------------------

    public static PrintDocument DailyRegister(
        RegisterTab tab,
        RegisterDay day,
        ShopProfile shop,
        byte[]? logo,
        DateTime now)
    {
        ArgumentNullException.ThrowIfNull(day);
        ArgumentNullException.ThrowIfNull(shop);
        var cur = shop.CurrencySymbol;

        // The entries and the title both depend on the chosen tab; day is still needed later for
        // cheque lookup and the date range.
        var entries = day.Entries(tab);
        var title = DailyRegisterRules.Title(tab);
        // The DateOnly bounds are turned into midnight DateTimes only to format them; a one-day
        // range prints a single date.
        var from = day.From.ToDateTime(TimeOnly.MinValue);
        var to = day.To.ToDateTime(TimeOnly.MinValue);
        var range = day.From == day.To ? DocText.Date(from) : DocText.Date(from) + " — " + DocText.Date(to);

        // Cash and cheque sums take every matching entry, but the bank sum skips from-advance
        // entries, and the grand total is only these three sums.
        var cash = entries.Where(e => e.IsCash).Sum(e => e.Amount);
        var cheque = entries.Where(e => e.IsCheque).Sum(e => e.Amount);
        var bank = entries.Where(e => !e.IsCash && !e.IsCheque && !e.IsFromAdvance).Sum(e => e.Amount);
        var grand = cash + cheque + bank;

        List<TableRow> rows =
        [
            PdfTheme.TableHeaderRow(["Time", "Ref", "Party", "Detail", "How paid", "Amount"]),
        ];
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // When no cheque is found for a cheque entry, the payment text falls back to the mode
            // label, with the account name if one is set.
            var cheq = day.ChequeFor(e);

            // Bank entries read "<mode> — <account>"; cheques read "Cheque <no> (due <date>)".
            var how = e.IsCheque && cheq is not null
                ? $"Cheque {cheq.Number}{(cheq.DueDate is { } d ? $" (due {d})" : string.Empty)}"
                : !string.IsNullOrEmpty(e.AccountName) ? $"{e.ModeLabel} — {e.AccountName}" : e.ModeLabel;

            // The detail parts are gathered in a fixed order (items, note, balance) and joined
            // with " · "; empty parts are left out.
            List<string> info = [];
            if (!string.IsNullOrEmpty(e.Items))
            {
                info.Add(e.Items);
            }

            if (!string.IsNullOrEmpty(e.Note))
            {
                info.Add(e.Note);
            }

            if (e.PartyBalance is { } due)
            {
                // The balance is printed as an absolute value, so its sign does not appear in the
                // text.
                info.Add("balance " + cur + " " + DocText.Num(Math.Abs(due)));
            }

            var detail = string.Join(" · ", info);
            // The place is added only when present, so a null party with place "X" reads "—, X".
            var party = string.Join(", ", new[] { e.Party ?? "—" }.Concat(string.IsNullOrEmpty(e.PartyPlace) ? [] : [e.PartyPlace!]));
            rows.Add(new TableRow(
                Cells:
                [
                    ReportParts.Cell(DocText.Time(e.At ?? now), size: 7f),
                    ReportParts.Cell(e.Ref ?? "—", size: 7f),
                    ReportParts.Cell(party, size: 7f),
                    ReportParts.Cell(detail.Length == 0 ? e.Kind : e.Kind + " · " + detail, size: 6.5),
                    ReportParts.Cell(how, size: 6.5),
                    ReportParts.Cell(DocText.Num(e.Amount), bold: true, size: 7.5, align: TextAlign.Right),
                ],
                Background: i % 2 == 0 ? Rgba.White : PdfTheme.Grey50));
        }

        // The stats sit in one row with 10-unit horizontal gaps; the cheque figure turns gold only
        // when the cheque sum is positive.
        List<Widget> content =
        [
            new Row(
            [
                ReportParts.LedgerStat("Entries", Num(entries.Count), PdfTheme.InkMuted),
                new Gap(0, 10),
                ReportParts.LedgerStat("Cash", cur + " " + DocText.Num(cash), PdfTheme.Ink),
                new Gap(0, 10),
                ReportParts.LedgerStat("Bank / wallet", cur + " " + DocText.Num(bank), PdfTheme.Ink),
                new Gap(0, 10),
                ReportParts.LedgerStat("Cheques", cur + " " + DocText.Num(cheque), cheque > 0 ? PdfTheme.Gold : PdfTheme.InkMuted),
                new Gap(0, 10),
                ReportParts.LedgerStat("Total", cur + " " + DocText.Num(grand), PdfTheme.Green),
            ]),
            new Gap(14),
            new Table(
                [
                    ColumnWidth.Flex(1.1),
                    ColumnWidth.Flex(1.5),
                    ColumnWidth.Flex(2.6),
                    ColumnWidth.Flex(3.2),
                    ColumnWidth.Flex(2.0),
                    ColumnWidth.Flex(1.5),
                ],
                rows,
                TableBorder.All,
                borderColor: PdfTheme.Hairline,
                borderWidth: 0.5),
            new Gap(14),
            new Text($"Printed {DocText.Date(now)} {DocText.Time(now)}. Cheque amounts are promises until cleared.",
                PdfTheme.Style(7.5, FontFace.Regular, PdfTheme.InkMuted)),
        ];

        // The document title comes from DailyRegisterRules for the tab, and the subtitle is the
        // date range built above.
        return ReportParts.Document(title, range, shop, logo, now, 16, content);
    }

    /// <summary>
    /// The invariant culture keeps count text the same whatever the machine's regional settings
    /// are.
    /// </summary>
    private static string Num(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
