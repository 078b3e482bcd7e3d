using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Printing.Receipts;

/// <summary>
/// The 72mm till receipt.
/// </summary>
public static class SaleReceipt
{
    /// <summary>The width floor the wrapper and the table share.</summary>
    public const double Gutter = 6;

    public const double MinNameWidth = 68;
    public const double MinNameWidthFloor = 56;

    /// <summary>The digit advance-to-size ratio the wrapper measures by (see <see cref="RelativeWidth"/>).</summary>
    public const double DigitEm = 0.556;
    public const double HeadingEm = 0.667;
    public const double LetterEm = 0.6;

    /// <summary>The party tag a bill's balances are read under (<see cref="SaleReceipt.WantsBalances"/>).</summary>
    private const string SupplierParty = "supplier";

    /// <summary>The type a table's headings are set in (and so measured at) — <see cref="ReturnsTable"/>.</summary>
    private const double ReturnsHeaderSize = 8;

    /// <summary>The gap between two table columns.</summary>
    private const double ReturnsGutter = 7;

    /// <summary>
    /// The statement for a supplier bill: the balance before it, the bill itself and what was paid.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> SupplierSummary(
        Sale sale, ReceiptBalances balances, Func<decimal, string> money)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(balances);
        ArgumentNullException.ThrowIfNull(money);

        return new List<(string, string)>
        {
            ("Previous Balance", money(balances.Previous)),
            ("This Bill", "- " + money(sale.Total)),
            ("Paid", money(sale.PaidAmount)),
        };
    }

    /// <summary>
    /// The balance, said the way the customer would say it: who owes what.
    /// </summary>
    public static string SupplierStanding(decimal balance, Func<decimal, string> money)
    {
        ArgumentNullException.ThrowIfNull(money);
        // The half-cent band keeps rounding dust from reading as a debt either way; anything
        // within ±0.005 prints as settled.
        if (balance > 0.005m) return "We owe you " + money(balance);
        if (balance < -0.005m) return "You owe us " + money(-balance);
        return "Account settled";
    }

    /// <summary>
    /// Whether this bill carries balances: a saved wholesale bill of a supplier, or a saved bill
    /// of a customer that leaves a balance.
    /// </summary>
    public static bool WantsBalances(Sale sale)
    {
        ArgumentNullException.ThrowIfNull(sale);
        // Unsaved bills (Id of zero or less) never carry balances, whatever their party or
        // balance.
        return sale.Id > 0 && (
            sale.IsWholesale && sale.PartyType == SupplierParty
            || sale.CustomerId.HasValue && sale.Balance > 0);
    }

    /// <summary>
    /// The width of a string relative to its type size: digits, dashes and points at
    /// <see cref="DigitEm"/>, every other character at <see cref="LetterEm"/>.
    /// </summary>
    internal static double RelativeWidth(string v) => v.Sum(c => char.IsDigit(c) || c == '-' || c == '.'
        ? DigitEm
        : LetterEm);

    /// <summary>
    /// The items table's column widths, off the figures themselves; the name column takes what is
    /// left of the page.
    /// </summary>
    public static ItemColumns MeasureColumns(IReadOnlyCollection<(string Qty, string Rate, string Amount)> figures)
    {
        ArgumentNullException.ThrowIfNull(figures);

        // Width is the widest value's relative width times its type size; an empty column measures
        // zero and falls back to its heading.
        double Widest(IEnumerable<string> values, double size) =>
            values.Aggregate(0d, (w, v) => Math.Max(w, RelativeWidth(v) * size));
        double Heading(string text, double size) => text.Length * HeadingEm * size;

        // The heading has to read on its own — an empty column in a report is worse than a wide
        // one — and because the names take the <i>remainder</i>, a heading that is not counted
        // here is one each column steals from. So the measurement is max(figures, heading) + 2×3.
        double Column(IEnumerable<string> values, double size, string heading) =>
            Math.Max(Widest(values, size), Heading(heading, 9.0)) + Gutter;

        double qty = Column(figures.Select(f => f.Qty), 9.5, "QTY");
        double rate = Column(figures.Select(f => f.Rate), 9.5, "RATE");
        double amount = Column(figures.Select(f => f.Amount), 10, "AMOUNT");

        // A bill whose numbers are wide must not squeeze the names below their floor: the AMOUNT
        // column gives up the overflow.
        double over = qty + rate + amount + MinNameWidthFloor - ContentWidth;
        // Only AMOUNT shrinks, and never below its own figures, so very wide figures can still
        // leave the names under their floor.
        double amountFloor = Widest(figures.Select(f => f.Amount), 10) + Gutter;
        if (over > 0) amount = Math.Max(amount - over, amountFloor);

        // The name column gets the remainder, which is at least MinNameWidthFloor whenever the
        // shrink applied and AMOUNT stayed above its figures' width.
        return new ItemColumns(qty, rate, amount, ContentWidth - (qty + rate + amount));
    }

    /// <summary>The page's side margin.</summary>
    public static readonly double MarginH = Layout.Units.Mm(3);

    /// <summary>The page's usable width between its margins.</summary>
    public static readonly double ContentWidth = Layout.Units.Mm(72) - 2 * MarginH;

    /// <summary>
    /// Builds a shop's receipt from a bill, carrying the bill's returns when it has any
    /// (see <see cref="BillReturns"/>) — a sale that <i>did</i> return goods closes with what those
    /// goods are worth pulled off it.
    /// </summary>
    public static ReceiptDocument Build(Sale sale, ReceiptBalances? balances, ShopProfile shop,
        DateTime fallbackNow, BillReturns? returns = null)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(shop);
        // A bill with no returns against it reads as the plain receipt.
        returns ??= BillReturns.None;
        string sym = shop.CurrencySymbol;
        string Money(decimal v) => sym + " " + DocText.Fixed(v);
        // An unsaved or undated bill takes the caller's moment instead.
        DateTime moment = sale.SaleDateValue ?? fallbackNow;

        var body = new List<ReceiptBlock>
        {
            // Head — the shop's name, centred.
            new TextBlock(shop.Name.ToUpperInvariant(), 13, true, ReceiptAlign.Center, 0, 0.6),
        };
        if (!string.IsNullOrEmpty(shop.BranchName))
        {
            // The branch of the account — the name above it is the account's.
            body.Add(new TextBlock(shop.BranchName, 9, true, ReceiptAlign.Center));
        }

        // Address, phones and footer are read without a null check, so the profile is expected to
        // hold empty strings rather than nulls.
        if (shop.Address.Length > 0)
        {
            body.Add(new SpaceBlock(2));
            body.Add(new TextBlock(shop.Address, 9, false));
        }

        // Empty numbers are dropped so a single phone prints without a dangling separator.
        string[] phones = new[] { shop.Phone, shop.Phone2 }.Where(p => p.Length > 0).ToArray();
        if (phones.Length > 0)
        {
            body.Add(new SpaceBlock(1));
            body.Add(new TextBlock("Tel: " + string.Join(" / ", phones), 9, false));
        }

        body.Add(new SpaceBlock(4));
        body.Add(new BannerBlock(sale.SaleType.ToUpperInvariant() + " SALE", 9.5, false, 1.2, true));
        body.Add(new SpaceBlock(3));

        // The detail — keys at text size, values matching it; only the invoice number weighs.
        body.Add(Kv("Invoice #", sale.InvoiceNumber, true));
        body.Add(Kv("Date", DocText.Date(moment) + "   " + DocText.Time(moment)));
        // Phone and address print only under a customer name; a bill with no name shows neither.
        if (sale.CustomerName is not null)
        {
            body.Add(Kv("Customer", sale.CustomerName, true));
            if (!string.IsNullOrEmpty(sale.CustomerPhone))
                body.Add(Kv("Phone", sale.CustomerPhone));
            if (!string.IsNullOrEmpty(sale.CustomerAddress))
                body.Add(Kv("Address", sale.CustomerAddress));
        }

        // Items — QTY, RATE, AMOUNT.
        body.Add(Line(heavy: true));
        // The returns layout replaces the items table rather than adding to it, so each item
        // prints once either way.
        body.Add(returns.Any ? ReturnsTable(sale, returns, sym) : ItemsTable(sale, sym));

        body.Add(Line());
        body.Add(Kv("Subtotal", Money(sale.Subtotal)));
        if (sale.Discount > 0) body.Add(Kv("Discount", "- " + Money(sale.Discount)));
        if (sale.Tax > 0) body.Add(Kv("Tax / GST", Money(sale.Tax)));
        body.Add(Line(heavy: true));
        body.Add(Big("GRAND TOTAL", 11, Money(sale.Total), 14));
        body.Add(Line(heavy: true));

        // The returns note is its own block, after the bill and before its totals (see below).
        if (returns.Any)
        {
            body.Add(new SpaceBlock(2));
            body.Add(new BannerBlock("RETURNS", 8.5, true, 1, false));
            body.Add(new SpaceBlock(2));
            foreach (BillReturnEntry item in returns.Returns)
            {
                // ExpandLabel lets the longer return label (number, date, settlement) take the
                // width the short value leaves.
                body.Add(new PairBlock(ReturnLabel(item), "- " + Money(item.Total), 9.0, 9.5)
                {
                    Layout = PairLayout.ExpandLabel,
                    PadTop = 0.4,
                    PadBottom = 0.4,
                });
            }

            body.Add(Line());
            body.Add(Kv("Returned", "- " + Money(returns.Returned), bold: true));
            // The net total comes from the returns, not from sale.Total, so it can differ from the
            // GRAND TOTAL printed above it.
            body.Add(Big("NET TOTAL", 11, Money(returns.NetTotal(sale)), 14));
            body.Add(Line(heavy: true));
        }

        // Paid / change / balance and the footer.
        body.AddRange(AfterTotals(sale, balances, shop, Money));

        return new ReceiptDocument("Receipt-" + sale.InvoiceNumber, body);
    }

    // ---- The pieces of the printed copy ---------------------------------------------------

    /// <summary>
    /// The label of one return on the receipt: its number, its date and how it was settled.
    /// </summary>
    /// <param name="entry">The return.</param>
    public static string ReturnLabel(BillReturnEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // An unparsed return date prints as the stored text.
        string date = entry.ReturnDateValue is DateTime d ? DocText.Date(d) : entry.ReturnDate;
        return $"{entry.ReturnNumber}  {date}  {entry.Settled}";
    }

    private static TableBlock ItemsTable(Sale sale, string sym)
    {
        // The figures are built once so the measured widths and the printed cells come from the
        // same strings.
        var figures = sale.Items.Select(i => (
                Qty: string.IsNullOrEmpty(i.UnitType) ? DocText.Fqty(i.DisplayQuantity) : DocText.Fqty(i.DisplayQuantity) + " " + i.UnitType,
                Rate: DocText.Fixed(i.SalePrice),
                Amount: DocText.Fixed(i.Total)))
            .ToList();

        // The columns by their measure alone (MeasureColumns).
        ItemColumns cols = MeasureColumns(figures);

        var rows = new List<ReceiptRow>();
        // figures was built from sale.Items in the same order, so index n pairs each item with its
        // own figures.
        for (int n = 0; n < sale.Items.Count; n++)
        {
            SaleItem item = sale.Items[n];
            var notes = new List<ReceiptCell>();
            if (item.Discount > 0)
                notes.Add(new ReceiptCell($"  Disc: {sym} {DocText.Fixed(item.Discount)}/unit", 8));
            rows.Add(new ReceiptRow(
                new[]
                {
                    new ReceiptCell(item.ProductName, 10, false, 4),
                    new ReceiptCell(figures[n].Qty, 9.5),
                    new ReceiptCell(figures[n].Rate, 9.5),
                    new ReceiptCell(figures[n].Amount, 10, Bold: true),
                }, notes));
        }

        return new TableBlock(
            new[]
            {
                new ReceiptColumn("ITEM", ReceiptAlign.Left, null),
                new ReceiptColumn("QTY", ReceiptAlign.Right, cols.Qty),
                new ReceiptColumn("RATE", ReceiptAlign.Right, cols.Rate),
                new ReceiptColumn("AMOUNT", ReceiptAlign.Right, cols.Amount),
            }, 9, rows)
        { HeaderRule = Line(), RowPadBottom = 2 };
    }

    /// <summary>
    /// The items table when the bill returned goods: every line in its sold value, its return and
    /// its net. A bill that returned nothing is <see cref="ItemsTable"/>, unchanged.
    /// </summary>
    private static TableBlock ReturnsTable(Sale sale, BillReturns returns, string sym)
    {
        const double ItemSize = 10;
        const double FigureSize = 9.5;
        const double HeadingSize = 8;

        // Rows come from the returns' lines, not sale.Items, so figures[n] and sales[n] share one
        // ordering.
        var sales = returns.Lines(sale);
        var figures = sales.Select(l => (
                Sold: DocText.Fqty(l.SoldDisplay),
                Returned: l.HasReturn ? "-" + DocText.Fqty(l.ReturnedDisplay) : "-",
                Net: DocText.Fqty(l.NetDisplay),
                Amount: DocText.Fixed(l.NetAmount)))
            .ToList();

        // By how wide the figures are: a digit at 0.556, and a column never narrower than the
        // heading it carries.
        double ColumnWidth(IEnumerable<string> values, double size, string heading) =>
            Math.Max(values.Aggregate(0d, (w, v) => Math.Max(w, v.Length * DigitEm * size)),
                heading.Length * HeadingEm * HeadingSize) + ReturnsGutter;

        double sold = ColumnWidth(figures.Select(f => f.Sold), FigureSize, "SOLD");
        double returned = ColumnWidth(figures.Select(f => f.Returned), FigureSize, "RETURN");
        double net = ColumnWidth(figures.Select(f => f.Net), FigureSize, "NET");
        double amount = ColumnWidth(figures.Select(f => f.Amount), ItemSize, "AMOUNT");

        var rows = new List<ReceiptRow>();
        for (int n = 0; n < sales.Count; n++)
        {
            SaleItem item = sales[n].Item;
            string unit = string.IsNullOrEmpty(item.UnitType) ? string.Empty : " / " + item.UnitType;
            var notes = new List<ReceiptCell>
            {
                new($"  Rate: {sym} {DocText.Fixed(item.SalePrice)}{unit}", HeadingSize),
            };
            if (item.Discount > 0)
                notes.Add(new ReceiptCell($"  Disc: {sym} {DocText.Fixed(item.Discount)}/unit", HeadingSize));

            rows.Add(new ReceiptRow(
                new[]
                {
                    new ReceiptCell(item.ProductName, ItemSize, false, 4),
                    new ReceiptCell(figures[n].Sold, FigureSize),
                    new ReceiptCell(figures[n].Returned, FigureSize),
                    new ReceiptCell(figures[n].Net, FigureSize, true),
                    new ReceiptCell(figures[n].Amount, ItemSize, true),
                }, notes));
        }

        // The ITEM column has no width, so it takes what the four figure columns leave; these
        // widths are not checked against ContentWidth.
        return new TableBlock(
            new[]
            {
                new ReceiptColumn("ITEM", ReceiptAlign.Left, null),
                new ReceiptColumn("SOLD", ReceiptAlign.Right, sold),
                new ReceiptColumn("RETURN", ReceiptAlign.Right, returned),
                new ReceiptColumn("NET", ReceiptAlign.Right, net),
                new ReceiptColumn("AMOUNT", ReceiptAlign.Right, amount),
            }, HeadingSize, rows)
        { HeaderRule = Line(), RowPadBottom = 2 };
    }

    private static PairBlock Kv(string k, string v, bool bold = false, double size = 9.5) =>
        new(k, v, size, size) { ValueBold = bold, PadTop = 0.4, PadBottom = 0.4 };

    private static PairBlock Big(string k, double kSize, string v, double vSize) =>
        new(k, v, kSize, vSize) { LabelBold = true, ValueBold = true, CenterVertically = true };

    private static RuleBlock Line(bool heavy = false) =>
        new(heavy ? 1.0 : 0.5, 1.2);

    /// <summary>
    /// What a receipt adds after the totals: the amount paid, the account summary around the
    /// balance this bill moved (see <see cref="SupplierSummary"/>), change, and the footer.
    /// </summary>
    /// <param name="Money">The money format: the currency symbol and the figure.</param>
    private static List<ReceiptBlock> AfterTotals(Sale sale, ReceiptBalances? balances,
        ShopProfile shop, Func<decimal, string> Money)
    {
        var blocks = new List<ReceiptBlock>
        {
            Kv("Amount Paid", Money(sale.PaidAmount), true, 10.5),
        };
        // Balance is shown only when positive; an overpaid bill shows change further down instead.
        if (sale.Balance > 0) blocks.Add(Kv("This Bill Balance", Money(sale.Balance), true, 11));

        // The supplier flag picks the statement form; any other balances print the customer's
        // pending form.
        if (balances is not null && balances.ForSupplier)
        {
            blocks.Add(new SpaceBlock(4));
            blocks.Add(new BannerBlock("ACCOUNT SUMMARY", 8.5, true, 1, false));
            blocks.Add(new SpaceBlock(2));
            foreach ((string label, string value) in SupplierSummary(sale, balances, Money))
                blocks.Add(Kv(label, value, size: 10));
            blocks.Add(Line());
            blocks.Add(Big("NEW BALANCE", 10, Money(balances.Current), 12));
            blocks.Add(new TextBlock(SupplierStanding(balances.Current, Money), 9, false));
        }
        else if (balances is not null)
        {
            blocks.Add(new SpaceBlock(4));
            blocks.Add(new BannerBlock("ACCOUNT SUMMARY", 8.5, true, 1, false));
            blocks.Add(new SpaceBlock(2));
            blocks.Add(Kv("Previous Balance", Money(balances.Previous), size: 10));
            // The customer form adds this bill's unpaid balance as credit, where the supplier form
            // subtracts the bill total.
            blocks.Add(Kv("This Bill Credit", Money(sale.Balance), size: 10));
            blocks.Add(Line());
            blocks.Add(Big("TOTAL PENDING", 10, Money(balances.Current), 12));
        }

        // Change is only shown on a positive total, so a zero or negative bill never prints the
        // full payment as change.
        if (sale.PaidAmount > sale.Total && sale.Total > 0)
            blocks.Add(Kv("Change", Money(sale.PaidAmount - sale.Total), true, 10.5));
        if (!string.IsNullOrEmpty(sale.Notes))
        {
            blocks.Add(Line());
            blocks.Add(new TextBlock("Note: " + sale.Notes, 9, false, ReceiptAlign.Left));
        }

        blocks.Add(Line(heavy: true));
        blocks.Add(new SpaceBlock(2));
        blocks.Add(new TextBlock(shop.Footer, 9, true));

        // The supplier's line — small and muted.
        blocks.Add(new SpaceBlock(3));
        blocks.Add(new TextBlock("QuavaRix · till-vendor.example", 7, false));

        blocks.Add(new SpaceBlock(8));
        return blocks;
    }
}
