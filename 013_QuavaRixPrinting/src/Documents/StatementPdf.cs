using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Purchases;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Documents;

/// <summary>
/// The ledger statement for a customer, a supplier, or the shop itself — one layout,
/// three faces.
/// </summary>
public static class StatementPdf
{
    /// <summary>A customer's running account — sales on one side, what they paid on the other.</summary>
    public static PrintDocument Customer(
        CustomerStatement statement, bool withSummary, ShopProfile shop, byte[]? logo, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(shop);

        var currency = shop.CurrencySymbol;
        var customer = statement.Customer;

        var details = new List<string>();
        if (!string.IsNullOrEmpty(customer.FatherName)) { details.Add("S/O " + customer.FatherName); }
        if (!string.IsNullOrEmpty(customer.Village)) { details.Add("Village: " + customer.Village); }
        if (!string.IsNullOrEmpty(customer.Phone)) { details.Add("Phone: " + customer.Phone); }

        // The header shows the stored customer balance, not a total of the lines. It turns red
        // only when it is positive, meaning the customer owes money.
        var body = new List<Widget> { PartyBox(customer.Name, details, "OUTSTANDING (UDHAAR)",
            currency + " " + DocText.Fixed(customer.Balance, 0), customer.Balance > 0 ? PdfTheme.Danger : PdfTheme.Success,
            $"{statement.Lines.Count} transactions") };

        if (withSummary)
        {
            var chips = new List<Widget>
            {
                ReportParts.LedgerStat("Total Sales", currency + " " + DocText.Fixed(statement.Totals.Sales, 0), PdfTheme.Ink),
                new Gap(0, 10),
                ReportParts.LedgerStat("Total Received", currency + " " + DocText.Fixed(statement.Totals.Paid, 0), PdfTheme.Success),
                new Gap(0, 10),
                ReportParts.LedgerStat("Outstanding", currency + " " + DocText.Fixed(customer.Balance, 0),
                    customer.Balance > 0 ? PdfTheme.Danger : PdfTheme.Success),
            };
            // The advance chip is added only when some sales were settled from advance, so
            // customers with none see three chips.
            if (statement.Totals.FromAdvance > 0)
            {
                chips.Add(new Gap(0, 10));
                chips.Add(ReportParts.LedgerStat("From Advance", currency + " " + DocText.Fixed(statement.Totals.FromAdvance, 0), PdfTheme.InkMuted));
            }
            body.Add(new Row(chips));
            body.Add(new Gap(14, 0));

            // When the same party also sells goods, their balance is net of both — say so, so a
            // casual reading of this ledger is not misled.
            var twoWay = statement.TwoWay;
            // This note appears only with the summary, and only when two-way figures exist for the
            // customer.
            if (twoWay is not null)
            {
                body.Add(new Box
                {
                    Padding = EdgeInsets.All(9), Margin = EdgeInsets.Only(0, 0, 0, 12),
                    BorderColor = PdfTheme.Hairline, Radius = 4,
                    Child = new Text($"This party also sells to the shop. Bought from them: {currency} {DocText.Fixed(twoWay.Purchased, 0)}  |  Paid to them: {currency} {DocText.Fixed(twoWay.PaidToThem, 0)}",
                        PdfTheme.Style(8.5, color: PdfTheme.InkMuted)),
                });
            }
        }

        body.Add(LedgerTable(statement.Lines, customerSense: true, line => Cell(
            line.Particulars, size: 7.5), now));

        body.Add(new Gap(16, 0));
        body.Add(Discrepancy(now));
        return Document("Customer Ledger", customer.Name, shop, logo, now, body);
    }

    /// <summary>A supplier's account — what was bought from them, and what was paid.</summary>
    /// <remarks>
    /// <paramref name="itemsByPurchase"/> is optional and only ever <em>enriches</em>: a
    /// purchase row with a snapshot of its lines is expanded to show them, a row without one
    /// (or none supplied at all) prints exactly as it always did. Callers that load history
    /// pass it; the desktop path costs nothing until somebody opts in.
    /// </remarks>
    public static PrintDocument Supplier(
        SupplierStatement statement, IReadOnlyDictionary<long, IReadOnlyList<PurchaseItem>>? itemsByPurchase,
        bool withSummary, ShopProfile shop, byte[]? logo, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(shop);

        var currency = shop.CurrencySymbol;
        var supplier = statement.Supplier;

        var details = new List<string>();
        // Unlike the customer and shop paths, empty strings are not filtered out here, so an empty
        // contact or phone still prints its label.
        if (supplier.ContactPerson is not null) { details.Add("Contact: " + supplier.ContactPerson); }
        if (supplier.Phone is not null) { details.Add("Phone: " + supplier.Phone); }

        var body = new List<Widget> { PartyBox(supplier.CompanyName, details, "PAYABLE BALANCE",
            currency + " " + DocText.Fixed(supplier.Balance, 0), supplier.Balance > 0 ? PdfTheme.Danger : PdfTheme.Success,
            $"{statement.Lines.Count} transactions") };

        if (withSummary)
        {
            body.Add(new Row(new Widget[]
            {
                ReportParts.LedgerStat("Total Business", currency + " " + DocText.Fixed(statement.Totals.Business, 0), PdfTheme.Ink),
                new Gap(0, 10),
                ReportParts.LedgerStat("Total Paid", currency + " " + DocText.Fixed(statement.Totals.Paid, 0), PdfTheme.Success),
                new Gap(0, 10),
                ReportParts.LedgerStat("Payable", currency + " " + DocText.Fixed(supplier.Balance, 0),
                    supplier.Balance > 0 ? PdfTheme.Danger : PdfTheme.Success),
                new Gap(0, 10),
                ReportParts.LedgerStat("Consignments", DocText.Fixed(statement.Totals.Consignments, 0), PdfTheme.InkMuted),
            }));
            body.Add(new Gap(14, 0));
        }

        // The supplier ledger is printed without the discrepancy footer that the customer and shop
        // ledgers carry.
        body.Add(LedgerTable(statement.Lines, customerSense: false, line =>
        {
            var entry = line.Entry;
            // Items are attached only when a dictionary was supplied, the entry references a
            // purchase, it has an id, and that id has a snapshot. Any other row gets an empty list
            // and prints its particulars alone.
            IReadOnlyList<PurchaseItem> items = itemsByPurchase is not null
                && entry.ReferenceType == "purchase" && entry.ReferenceId is { } id
                && itemsByPurchase.TryGetValue(id, out var found) ? found : [];

            // The supplier particulars are built from the entry description, with "—" as the
            // fallback. The particulars the customer path uses are not consulted here.
            var particularsClosed = LedgerNote.Particulars(entry.Description, [], "—");
            var children = new List<Widget> { new Text(particularsClosed, PdfTheme.Style(7.5)) };
            if (items.Count > 0)
            {
                children.Add(new Gap(2, 0));
                children.AddRange(items.Select(it =>
                    (Widget)new Text(PurchaseItemLine(it), PdfTheme.Style(6.5, color: PdfTheme.InkMuted))));
            }
            return new Pad(EdgeInsets.Symmetric(5, 4), new Column(children));
        }, now));

        return Document("Supplier Ledger", supplier.CompanyName, shop, logo, now, body);
    }

    /// <summary>The shop's own books with one partner — money sent to them, and goods taken on credit.</summary>
    public static PrintDocument Shop(
        ShopStatement statement, ShopProfile shop, byte[]? logo, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(statement);
        ArgumentNullException.ThrowIfNull(shop);

        var s = statement.Shop;
        var details = new List<string>();
        if (!string.IsNullOrEmpty(s.ProprietorName)) { details.Add("Proprietor: " + s.ProprietorName); }
        if (!string.IsNullOrEmpty(s.Area)) { details.Add("Area: " + s.Area); }
        if (!string.IsNullOrEmpty(s.Phone)) { details.Add("Phone: " + s.Phone); }
        if (!string.IsNullOrEmpty(s.LicenseNo)) { details.Add("Licence: " + s.LicenseNo); }

        // The amount shown is the absolute value, so the label alone carries direction. A positive
        // balance is owed by the partner shop, a negative one is an advance held, and zero is
        // settled. The colour treats zero and negative alike.
        var balanceLabel = s.Balance > 0 ? "Receivable from shop" : s.Balance < 0 ? "Advance held" : "Settled";
        var body = new List<Widget>
        {
            PartyBox(s.ShopName, details, "BALANCE", shop.CurrencySymbol + " " + DocText.Fixed(Math.Abs(s.Balance), 0),
                s.Balance > 0 ? PdfTheme.Danger : PdfTheme.Success, balanceLabel),
            LedgerTable(statement.Lines, customerSense: true, line =>
                Cell(LedgerNote.Particulars(line.Entry.Description, [], "—"), size: 7.5), now),
            new Gap(16, 0), Discrepancy(now),
        };
        return Document("Shop Khata", s.ShopName, shop, logo, now, body);
    }

    /// <summary>
    /// "what was in a purchase" — the name, quantity, unit, cost, and batch number of every
    /// line on it, joined into one string for a cell already crowded with a date, two
    /// references, and three amounts. A nil <em>name</em> must read as "Item" rather
    /// than blank, or an old row produces a statement nobody can reconcile.
    /// Public so it is testable in its own right.
    /// </summary>
    public static string PurchaseItemLine(PurchaseItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // UnitType is read for its length without a null check, so it must not be null.
        var unit = item.UnitType.Length > 0 ? " " + item.UnitType : string.Empty;
        var batch = !string.IsNullOrEmpty(item.BatchNumber) ? "   B: " + item.BatchNumber : string.Empty;
        // A null product name prints as "Item". An empty unit is dropped together with its leading
        // space, and a batch is shown only when it is non-empty. For example, 5 bags at 1200 on
        // batch A1 reads "Urea  5 bags @ 1200   B: A1".
        return $"{item.ProductName ?? "Item"}  {DocText.Num(item.Quantity)}{unit} @ {DocText.Num(item.PurchasePrice)}{batch}";
    }

    // ---------------------------------------------------------------------------------------
    // Shared assembly
    // ---------------------------------------------------------------------------------------

    private static PrintDocument Document(
        string title, string subtitle, ShopProfile shop, byte[]? logo, DateTime now,
        IReadOnlyList<Widget> body) => ReportParts.Document(
            title, subtitle, shop, logo, now, marginMm: 18, body: body);

    /// <summary>
    /// This is the header card, with the party name and detail lines on the left and the caption,
    /// amount and footnote right-aligned. The left column flexes to take the remaining width.
    /// </summary>
    private static Widget PartyBox(string name, IReadOnlyList<string> details, string caption,
        string amount, Rgba amountColor, string under)
    {
        var left = new List<Widget> { new Text(name, PdfTheme.Style(13, FontFace.Bold)), new Gap(2, 0) };
        left.AddRange(details.Select(d => (Widget)new Text(d, PdfTheme.Style(9, color: PdfTheme.InkMuted))));

        return new Box
        {
            Padding = EdgeInsets.All(14), Margin = EdgeInsets.Only(0, 0, 0, 14),
            BorderColor = PdfTheme.Hairline, Radius = 5, Color = PdfTheme.Grey50,
            Child = new Row(new Widget[]
            {
                new Box { Width = 3, Height = 44, Color = PdfTheme.Gold, Radius = 2 },
                new Gap(0, 12),
                new Flex(new Column(left), 1),
                new Column(new Widget[]
                {
                    new Text(caption, PdfTheme.Style(7.5, FontFace.SemiBold, PdfTheme.InkMuted, letterSpacing: 0.4)),
                    new Gap(3, 0),
                    new Text(amount, PdfTheme.Style(17, FontFace.Bold, amountColor)),
                    new Text(under, PdfTheme.Style(8, color: PdfTheme.InkMuted)),
                }, CrossAlign.End),
            }),
        };
    }

    /// <summary>One cell of the ledger table.</summary>
    private static Widget Cell(string text, Rgba? color = null, bool bold = false,
        TextAlign align = TextAlign.Left, double size = 7.5) => new Pad(
            EdgeInsets.Symmetric(5, 4),
            new Text(text, PdfTheme.Style(size, bold ? FontFace.SemiBold : FontFace.Regular, color ?? PdfTheme.Ink), align));

    /// <summary>The two-line type cell: the kind of entry, then the reference it came from.</summary>
    private static Widget TypeCell(string type, string? reference)
    {
        var children = new List<Widget> { new Text(type, PdfTheme.Style(7.5)) };
        // The reference line is added only when one exists, so the cell collapses to a single line
        // otherwise.
        if (reference is not null) { children.Add(new Text(reference, PdfTheme.Style(6, color: PdfTheme.InkMuted))); }
        return new Pad(EdgeInsets.Symmetric(5, 3.5), new Column(children));
    }

    private static Table LedgerTable(
        IReadOnlyList<StatementLine> lines, bool customerSense, Func<StatementLine, Widget> particulars, DateTime now)
    {
        var rows = new List<TableRow> { PdfTheme.TableHeaderRow(["Date", "Type", "Particulars", "Debit", "Credit", "Balance"]) };

        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var entry = line.Entry;

            // A DB column can be NULL; fall back to the print time rather than introduce a
            // nullable into the statement model.
            var date = entry.TransactionDateValue ?? now;

            // Debit and credit are columns, never signed. The direction of "sense" is the only
            // thing that differs between a customer and a supplier ledger.
            var amount = entry.Amount > 0;
            var magnitude = DocText.Num(Math.Abs(entry.Amount));
            // The customer and supplier ledgers are mirror images: a positive amount is a debit
            // for a customer but a credit for a supplier, and only the magnitude is printed, never
            // a sign. Zero counts as not positive, so it lands in the opposite column, showing
            // "0".
            var debit = customerSense ? (amount ? magnitude : string.Empty) : (amount ? string.Empty : magnitude);
            var credit = customerSense ? (amount ? string.Empty : magnitude) : (amount ? magnitude : string.Empty);

            var balance = line.Balance;
            // The balance suffix follows the same mirror. A negative customer balance prints as CR
            // and a non-negative one as DR, while for a supplier a negative balance is DR and a
            // non-negative one is CR. For example, a customer balance of -250 prints "250 CR" and
            // the same value on a supplier prints "250 DR".
            var balanceText = DocText.Num(Math.Abs(balance)) + " " + (customerSense
                ? (balance < 0 ? "CR" : "DR")
                : (balance < 0 ? "DR" : "CR"));

            var cells = new List<Widget>
            {
                Cell(DocText.Date(date)),
                TypeCell(entry.TransactionType, line.Reference),
                particulars(line),
                Cell(debit, color: customerSense ? PdfTheme.Danger : PdfTheme.Success, align: TextAlign.Right),
                Cell(credit, color: customerSense ? PdfTheme.Success : PdfTheme.Danger, align: TextAlign.Right),
                Cell(balanceText, bold: true, align: TextAlign.Right),
            };
            // Rows alternate between white and light grey, starting with white at index 0. The
            // header row is not counted.
            rows.Add(new TableRow(cells, index % 2 != 0 ? PdfTheme.Grey50 : Rgba.White));
        }

        // There are six flex widths, one per header column, in the same order. Particulars takes
        // the widest share so that expanded purchase lines fit.
        return new Table(
            [ColumnWidth.Flex(1.3), ColumnWidth.Flex(1.3), ColumnWidth.Flex(4.2),
             ColumnWidth.Flex(1.5), ColumnWidth.Flex(1.5), ColumnWidth.Flex(1.7)],
            rows, TableBorder.All, PdfTheme.Hairline, borderWidth: 0.5);
    }

    /// <summary>
    /// The seven-day notice is dated from the print time, not from the last entry.
    /// </summary>
    private static Widget Discrepancy(DateTime now) => new Text(
        "Statement generated " + DocText.Date(now) + ". Please report any discrepancy within 7 days.",
        PdfTheme.Style(7.5, color: PdfTheme.InkMuted));
}
