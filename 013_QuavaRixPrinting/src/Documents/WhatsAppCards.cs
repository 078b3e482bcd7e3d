/*
 * Builds two narrow share cards, a sales bill and a payment receipt, by stacking layout widgets
 * into one stretched column and handing it to Paginator.Roll on a fixed-width page template. Both
 * entry points reuse the same letterhead, kind strip, party block and footer builders. Each
 * optional piece is gated by a key checked through WhatsAppCardOptions.Shows, and
 * WhatsAppCardOptions.All is used when no options are passed. The bill also builds an item table,
 * an optional returns table and a totals card, and takes net figures from BillReturns when the
 * bill has a return. Builders with nothing to print return null, and callers leave them out.
 */
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.WhatsApp;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Documents;

/// <summary>
/// Condensed roll-width cards for sharing: <see cref="Bill"/> prints a sale, <see cref="Payment"/>
/// prints a payment receipt.
/// </summary>
public static class WhatsAppCards
{
    /// <summary>The card's width in points.</summary>
    public const double Width = 420.0;

    /// <summary>The inset the card keeps at both edges.</summary>
    private const double Side = 16.0;

    /// <summary>The card's quiet sign-off.</summary>
    public const string Branding = "shop-software.example";

    /// <summary>The bill card: letterhead, kind strip, BILLED TO, items, returns, totals and footer.</summary>
    public static PrintDocument Bill(Sale sale, ReceiptBalances? balances, ShopProfile shop, byte[]? logo,
        DateTime fallbackNow, BillReturns? returns = null, WhatsAppCardOptions? options = null)
    {
        // Only sale and shop are checked; balances, logo, returns and options may be null, and
        // each is handled further down.
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(shop);
        // Falling back to BillReturns.None lets the rest of the method call returns.Any, Line and
        // NetTotal without null checks.
        returns ??= BillReturns.None;
        var show = options ?? WhatsAppCardOptions.All;
        // The sale's own date wins, and fallbackNow only fills in when the sale carries no parsed
        // date; the letterhead prints its date and time from this value.
        var when = sale.SaleDateValue ?? fallbackNow;
        var sym = shop.CurrencySymbol;
        // Every amount on the bill is formatted as the symbol, one space and two decimals; for
        // example, a symbol "Rs" and 1500 give "Rs 1500.00". Items gets the raw symbol and builds
        // its own strings in the same shape.
        string Money(decimal v) => sym + " " + DocText.Fixed(v, 2);

        // The badge reads WHOLESALE for wholesale sales and INVOICE otherwise. A null number, when
        // the "number" key is hidden, makes Letterhead skip the number line.
        var parts = new List<Widget>
        {
            Letterhead(shop, logo, sale.IsWholesale ? "WHOLESALE" : "INVOICE",
                show.Shows("number") ? sale.InvoiceNumber : null, when, show),
        };
        // The strip only mentions the payment mode when something was paid, so a pure credit sale
        // shows just its kind. If both halves are hidden, Strip returns null and nothing is added.
        var strip = Strip(show.Shows("sale_type") ? SaleTypeText(sale) : null,
            show.Shows("paid_by") && sale.PaidAmount > 0m ? "Paid by " + sale.PaymentMode : null);
        if (strip is not null)
        {
            parts.Add(strip);
        }

        // The conditional binds looser than ??, so a blank name becomes "Walk-in Customer" only
        // when "customer_name" is shown; a hidden key passes null instead.
        var billedTo = BilledTo("BILLED TO",
            show.Shows("customer_name") ? sale.CustomerName ?? "Walk-in Customer" : null,
            show.Shows("customer_phone") ? sale.CustomerPhone : null,
            show.Shows("customer_address") ? sale.CustomerAddress : null);
        if (billedTo is not null)
        {
            // The party block gets a 12-point top inset and the card's side insets but no bottom
            // inset, because the gap added next supplies the spacing below it.
            parts.Add(new Pad(EdgeInsets.Only(Side, 12.0, Side, 0.0), billedTo));
        }

        parts.Add(new Gap(12.0, 0.0));
        parts.Add(new Pad(EdgeInsets.Symmetric(Side, 0.0), Items(sale, returns, sym, show)));
        // The returns table and its leading gap appear only when the bill has at least one return;
        // otherwise the item table runs straight into the totals.
        if (returns.Any)
        {
            parts.Add(new Gap(10.0, 0.0));
            parts.Add(new Pad(EdgeInsets.Symmetric(Side, 0.0), ReturnsTable(returns, Money)));
        }

        parts.Add(new Gap(12.0, 0.0));
        // Totals receives the same Money helper, so its amounts match the returns table and item
        // formatting.
        parts.Add(new Pad(EdgeInsets.Symmetric(Side, 0.0), Totals(sale, balances, returns, Money, show)));
        parts.Add(new Gap(14.0, 0.0));
        parts.Add(Footer(shop, show));
        // The document title carries the invoice number even when the "number" key hides it on the
        // card itself.
        return Paginator.Roll("Invoice " + sale.InvoiceNumber, Template(), new Column(parts, CrossAlign.Stretch));
    }

    /// <summary>The payment receipt card: letterhead, strip, RECEIVED FROM, the amount and the balance after it.</summary>
    public static PrintDocument Payment(PaymentCardData payment, ShopProfile shop, byte[]? logo,
        WhatsAppCardOptions? options = null)
    {
        // The local function can be declared before the null checks because it reads shop only
        // when called, and every call comes after the checks.
        string Money(decimal v) => shop.CurrencySymbol + " " + DocText.Fixed(v, 2);

        ArgumentNullException.ThrowIfNull(payment);
        ArgumentNullException.ThrowIfNull(shop);
        var show = options ?? WhatsAppCardOptions.All;

        var parts = new List<Widget>
        {
            Letterhead(shop, logo, "RECEIPT", payment.Reference, payment.ReceivedOn, show),
        };
        // A null or empty method leaves paidBy null, so the strip shows only its left-hand label.
        var paidBy = show.Shows("paid_by") && payment.Method is { Length: > 0 } method ? "Paid by " + method : null;
        // The null-forgiving operator holds because the type argument is a non-null literal, so
        // Strip never takes its null branch here.
        parts.Add(Strip("PAYMENT RECEIVED", paidBy)!);

        // A receipt never prints an address; only name and phone are offered. If both are blank or
        // hidden, the block is left out.
        var receivedFrom = BilledTo("RECEIVED FROM",
            show.Shows("customer_name") ? payment.CustomerName : null,
            show.Shows("customer_phone") ? payment.CustomerPhone : null,
            null);
        if (receivedFrom is not null)
        {
            parts.Add(new Pad(EdgeInsets.Only(Side, 12.0, Side, 0.0), receivedFrom));
        }

        parts.Add(new Gap(12.0, 0.0));
        parts.Add(new Pad(EdgeInsets.Symmetric(Side, 0.0), new Box
        {
            Gradient = new[] { PdfTheme.GreenLight, PdfTheme.Green },
            GradientDirection = GradientDirection.LeftToRight,
            Padding = EdgeInsets.Symmetric(12.0, 10.0),
            Child = new Row(new Widget[]
            {
                new Text("AMOUNT RECEIVED", PdfTheme.Style(11.0, FontFace.Bold, Rgba.White, letterSpacing: 0.5)),
                new Text(Money(payment.Amount), PdfTheme.Style(14.0, FontFace.Bold, PdfTheme.GoldLight)),
            }, MainAlign.SpaceBetween, CrossAlign.Center),
        }));

        // The balance block needs both a known BalanceAfter and the "total_balance" key. Zero
        // counts as due, so a settled account prints BALANCE DUE with a zero amount.
        if (payment.BalanceAfter is { } balance && show.Shows("total_balance"))
        {
            parts.Add(new Gap(10.0, 0.0));
            // A negative balance is shown as an advance with its sign flipped; for example, -250
            // prints ADVANCE with 250.00 in the success colour.
            parts.Add(new Pad(EdgeInsets.Symmetric(Side, 0.0), new Box
            {
                BorderColor = PdfTheme.Hairline,
                Radius = 4.0,
                Child = balance >= 0m
                    ? TotalsLine("BALANCE DUE", Money(balance), PdfTheme.Danger, bold: true,
                        background: PdfTheme.DangerSoft)
                    : TotalsLine("ADVANCE", Money(-balance), PdfTheme.Success, bold: true,
                        background: PdfTheme.SuccessSoft),
            }));
        }

        // The receipt ends with the same gap and footer as the bill, so both cards close alike.
        parts.Add(new Gap(14.0, 0.0));
        parts.Add(Footer(shop, show));
        return Paginator.Roll("Payment receipt", Template(), new Column(parts, CrossAlign.Stretch));
    }

    /// <summary>The page every card prints on: the card's width, unbounded height, no margin.</summary>
    private static PageTemplate Template() => new()
    {
        Width = Width,
        Height = double.PositiveInfinity,
        Margin = EdgeInsets.Zero,
    };

    /// <summary>The bill kind for the strip under the letterhead.</summary>
    private static string SaleTypeText(Sale sale)
    {
        // The label is chosen from the two signs: paid 300 with balance 200 gives PARTIAL PAYMENT,
        // paid 0 with balance 500 gives CREDIT SALE, and any sale with no balance left gives CASH
        // SALE.
        var paid = sale.PaidAmount;
        var balance = sale.Balance;
        // Nothing paid and nothing owed, such as a zero-total sale, also falls to CASH SALE.
        return paid > 0m
            ? balance > 0m ? "PARTIAL PAYMENT" : "CASH SALE"
            : balance > 0m ? "CREDIT SALE" : "CASH SALE";
    }

    /// <summary>
    /// The coloured letterhead: the logo, then the shop name, branch, tagline, address, phones and
    /// dealer licence, and on the right the document badge, its number, the date and the time.
    /// </summary>
    private static Widget Letterhead(ShopProfile shop, byte[]? logo, string badgeText, string? number,
        DateTime when, WhatsAppCardOptions show)
    {
        // The left column is built only from the enabled keys, so hiding everything leaves an
        // empty column that still fills the space beside the logo.
        var shopLines = new List<Widget>();
        if (show.Shows("shop_name"))
        {
            // The name wraps to at most two lines. The branch line and the trailing 2-point gap
            // belong to the name, so they vanish with it.
            shopLines.Add(new Text(shop.Name, PdfTheme.Style(13.5, FontFace.Bold, Rgba.White, letterSpacing: 0.3),
                maxLines: 2));
            if (shop.BranchName is { Length: > 0 } branch)
            {
                shopLines.Add(new Text(branch, PdfTheme.Style(9.0, FontFace.SemiBold, Rgba.White)));
            }

            shopLines.Add(new Gap(2.0, 0.0));
        }

        if (show.Shows("tagline"))
        {
            shopLines.Add(new Row(
                new Widget[] { PdfTheme.GoldRule(14.0, 1.6), new Gap(0.0, 6.0), new Text("AGRICULTURE POINT OF SALE", PdfTheme.Style(6.5, FontFace.SemiBold, PdfTheme.GoldLight, 1.0)) },
                MainAlign.Start, CrossAlign.Center));
            shopLines.Add(new Gap(3.0, 0.0));
        }

        // Address and city are joined with ", " after empty parts are dropped, so a city alone
        // prints without a stray comma.
        if (show.Shows("address") && (shop.Address.Length > 0 || shop.City.Length > 0))
        {
            shopLines.Add(new Text(string.Join(", ", new[] { shop.Address, shop.City }.Where(s => s.Length > 0)),
                PdfTheme.Style(8.0, FontFace.Regular, PdfTheme.OnGreenSoft), maxLines: 2));
        }

        // Both phones are joined with a wide bar separator after blanks are removed; with only one
        // phone, no separator appears.
        if (show.Shows("phone") && (shop.Phone.Length > 0 || shop.Phone2.Length > 0))
        {
            shopLines.Add(new Text(
                "Tel: " + string.Join("   |   ", new[] { shop.Phone, shop.Phone2 }.Where(p => p.Length > 0)),
                PdfTheme.Style(8.0, FontFace.Regular, PdfTheme.OnGreenSoft)));
        }

        if (show.Shows("dealer_licence") && shop.DealerLicenseNo.Length > 0)
        {
            shopLines.Add(new Text("Dealer Lic: " + shop.DealerLicenseNo,
                PdfTheme.Style(7.5, FontFace.SemiBold, PdfTheme.GoldLight)));
        }

        // The document badge is always printed. The number, date and time below it each depend on
        // their own check.
        var rightStack = new List<Widget>
        {
            new Box
            {
                Padding = EdgeInsets.Symmetric(10.0, 4.0),
                Color = Rgba.White,
                Radius = 4.0,
                Child = new Text(badgeText, PdfTheme.Style(11.0, FontFace.Bold, PdfTheme.Green, letterSpacing: 2.0)),
            },
            new Gap(5.0, 0.0),
        };
        // An empty string counts as no number, so a receipt without a reference shows only the
        // badge and the date lines.
        if (number is { Length: > 0 })
        {
            rightStack.Add(new Text(number, PdfTheme.Style(9.5, FontFace.Bold, Rgba.White)));
        }

        if (show.Shows("date"))
        {
            rightStack.Add(new Text(DocText.Date(when), PdfTheme.Style(8.0, FontFace.Regular, PdfTheme.OnGreenSoft)));
        }

        if (show.Shows("time"))
        {
            rightStack.Add(new Text(DocText.Time(when), PdfTheme.Style(8.0, FontFace.Regular, PdfTheme.OnGreenSoft)));
        }

        var rightCol = new Column(rightStack, CrossAlign.End);

        var paperRow = new List<Widget>();
        if (show.Shows("logo"))
        {
            // When the shop name is hidden, the logo mark falls back to a bullet rather than an
            // initial, so the name cannot leak through the placeholder.
            paperRow.Add(PdfTheme.LogoMark(logo, 40.0, show.Shows("shop_name") ? PdfTheme.Initial(shop.Name) : "•"));
            paperRow.Add(new Gap(0.0, 10.0));
        }

        // The tight flex of weight 1 gives the shop lines all the width the logo and right column
        // leave over, so long names wrap instead of pushing the badge off the card.
        paperRow.Add(new Flex(new Column(shopLines, CrossAlign.Start), 1.0, tight: true));
        paperRow.Add(new Gap(0.0, 8.0));
        paperRow.Add(rightCol);

        // The three-stop gradient and the Side inset run the letterhead edge to edge, and both
        // cards share this header.
        return new Box
        {
            Gradient = new[] { PdfTheme.GreenLight, PdfTheme.Green, PdfTheme.GreenDark },
            Padding = EdgeInsets.Symmetric(Side, 12.0),
            Child = new Row(paperRow, MainAlign.Start, CrossAlign.Start),
        };
    }

    /// <summary>
    /// The tinted strip under the letterhead: the document kind and, when given, who paid how.
    /// </summary>
    private static Widget? Strip(string? type, string? paidBy)
    {
        // Returning null when both halves are missing lets callers drop the whole tinted band
        // instead of printing an empty one.
        if (type is null && paidBy is null)
        {
            return null;
        }

        // When one half is missing, an empty Text keeps its place, so SpaceBetween still pins the
        // kind to the left and the payer to the right.
        return new Box
        {
            Color = PdfTheme.GreenSoft,
            Padding = EdgeInsets.Symmetric(Side, 6.0),
            Child = new Row(new Widget[]
            {
                new Text(type ?? string.Empty, PdfTheme.Style(8.5, FontFace.Bold, PdfTheme.Green, letterSpacing: 0.6)),
                new Text(paidBy ?? string.Empty, PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.InkMuted)),
            }, MainAlign.SpaceBetween, CrossAlign.Center),
        };
    }

    /// <summary>
    /// The "BILLED TO" / "RECEIVED FROM" card — the name in bold ink, the Tel: line and the address.
    /// </summary>
    private static Widget? BilledTo(string label, string? name, string? phone, string? address)
    {
        // Whitespace-only values count as missing, here and in each row check below, so a blank
        // phone never prints a bare "Tel:" line.
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        var rows = new List<Widget>
        {
            new Text(label, PdfTheme.Style(7.0, FontFace.SemiBold, PdfTheme.Green, letterSpacing: 1.0)),
            new Gap(4.0, 0.0),
        };
        // The null-forgiving operators below are safe because each sits behind an
        // IsNullOrWhiteSpace check on the same value.
        if (!string.IsNullOrWhiteSpace(name))
        {
            rows.Add(new Text(name!, PdfTheme.Style(11.5, FontFace.Bold, PdfTheme.Ink), maxLines: 2));
        }

        if (!string.IsNullOrWhiteSpace(phone))
        {
            rows.Add(new Gap(2.0, 0.0));
            // The phone goes through Phone, so a twelve-digit number in the expected form gets
            // spaced country formatting and anything else prints trimmed as entered.
            rows.Add(new Text("Tel: " + Phone(phone), PdfTheme.Style(9.0, FontFace.Regular, PdfTheme.InkMuted)));
        }

        if (!string.IsNullOrWhiteSpace(address))
        {
            rows.Add(new Text(address!, PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.InkMuted), maxLines: 2));
        }

        return new Box
        {
            Padding = EdgeInsets.All(10.0),
            BorderColor = PdfTheme.Hairline,
            Radius = 4.0,
            Color = PdfTheme.Grey50,
            Child = new Column(rows, CrossAlign.Start),
        };
    }

    /// <summary>One padded table cell.</summary>
    private static Widget Cell(string text, TextAlign align = TextAlign.Left, Rgba? color = null, bool bold = false)
    {
        // Every plain cell shares 5-point padding and 8.5-point text, so rows line up with the
        // name and rate cells that build their own padded columns.
        return new Pad(
            EdgeInsets.Symmetric(5.0, 5.0),
            new Text(text, PdfTheme.Style(8.5, bold ? FontFace.SemiBold : FontFace.Regular, color ?? PdfTheme.Ink),
                align: align));
    }

    /// <summary>
    /// The bill's item table — #, the product name with its batch and returned lines, the quantity,
    /// the optional rate per unit and the line total, closed by a TOTALS row. On a bill with a return
    /// the line total is net of what came back.
    /// </summary>
    private static Table Items(Sale sale, BillReturns returns, string sym, WhatsAppCardOptions show)
    {
        // The rate flag is read once because it decides the column count for the header, every
        // item row and the totals row.
        bool showRate = show.Shows("rate");
        // widths, aligns and titles are parallel lists and must grow in step. Each row below adds
        // exactly one cell per entry, and the optional rate column is inserted before Total in all
        // of them.
        var widths = new List<ColumnWidth>
        {
            ColumnWidth.Fixed(20.0),
            ColumnWidth.Flex(3.0),
            ColumnWidth.Flex(1.15),
        };
        var aligns = new List<Alignment>
        {
            Alignment.Center,
            Alignment.CenterLeft,
            Alignment.Center,
        };
        var titles = new List<string> { "#", "Product Name", "Qty" };
        if (showRate)
        {
            widths.Add(ColumnWidth.Flex(1.35));
            aligns.Add(Alignment.CenterRight);
            titles.Add("Rate");
        }

        widths.Add(ColumnWidth.Flex(1.45));
        aligns.Add(Alignment.CenterRight);
        titles.Add("Total");

        var rows = new List<TableRow>
        {
            PdfTheme.TableHeaderRow(titles, aligns),
        };
        for (var index = 0; index < sale.Items.Count; index++)
        {
            var item = sale.Items[index];
            // Loose items are always measured in "Kg". Otherwise the trimmed unit type is used,
            // and an empty code suppresses the unit text everywhere it would be appended.
            var code = item.IsLoose ? "Kg" : string.IsNullOrWhiteSpace(item.UnitType) ? string.Empty : item.UnitType.Trim();

            // Per-line return data is looked up only when the bill has returns, so cell stays null
            // on ordinary bills and the line total falls back to item.Total.
            var cell = returns.Any ? returns.Line(item) : null;
            var nameLines = new List<Widget>
            {
                new Text(item.ProductName, PdfTheme.Style(8.5, FontFace.SemiBold, PdfTheme.Ink), maxLines: 2),
            };
            if (show.Shows("batch") && item.BatchNumber is { Length: > 0 })
            {
                nameLines.Add(
                    new Text("Batch " + item.BatchNumber, PdfTheme.Style(7.5, FontFace.Regular, PdfTheme.Blue)));
            }

            // The returned quantity is shown under the product name in the danger colour, with the
            // same unit code as the quantity column.
            if (cell is { HasReturn: true })
            {
                nameLines.Add(new Text(
                    "Returned " + DocText.Fqty(cell.ReturnedDisplay) + (code.Length > 0 ? " " + code : string.Empty),
                    PdfTheme.Style(7.5, FontFace.SemiBold, PdfTheme.Danger)));
            }

            var cells = new List<Widget>
            {
                Cell((index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), TextAlign.Center),
                new Pad(
                    EdgeInsets.Symmetric(5.0, 5.0),
                    new Column(nameLines, CrossAlign.Start)),
                Cell(DocText.Fqty(item.DisplayQuantity) + (code.Length > 0 ? " " + code : string.Empty),
                    TextAlign.Center, bold: true),
            };
            if (showRate)
            {
                // The rate is the sale price less the per-unit discount; for example, a price of
                // 500 with a discount of 20 prints 480.00. A "per" unit caption follows only when
                // a unit code exists.
                cells.Add(new Pad(
                    EdgeInsets.Symmetric(5.0, 5.0),
                    new Column(new Widget[]
                    {
                        new Text(sym + " " + DocText.Fixed(item.SalePrice - item.Discount, 2),
                            PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.Ink), align: TextAlign.Right),
                    }.Concat(code.Length > 0
                        ? new Widget[] { new Text("per " + code, PdfTheme.Style(7.0, FontFace.Regular,
                            PdfTheme.InkMuted), align: TextAlign.Right) }
                        : Array.Empty<Widget>()).ToArray(), CrossAlign.Stretch)));
            }

            // With a return, the line total is the net amount left after the return instead of the
            // original item total.
            cells.Add(Cell(sym + " " + DocText.Fixed(cell?.NetAmount ?? item.Total, 2), TextAlign.Right,
                bold: true));

            // Rows alternate white and light grey starting from white, so the first item is always
            // on white.
            rows.Add(new TableRow(cells, Background: index % 2 == 0 ? Rgba.White : PdfTheme.Grey50));
        }

        if (show.Shows("totals_row"))
        {
            // The footer total matches the totals card: net of returns when any exist, otherwise
            // the sale total.
            var net = returns.Any ? returns.NetTotal(sale) : sale.Total;
            // The quantity total is only meaningful for a single unit. Any loose item, or more
            // than one distinct trimmed and lower-cased unit type, prints a dash. An empty item
            // list sums to 0 with no unit, because FirstOrDefault returns null.
            var unit = sale.Items.Any(i => i.IsLoose)
                ? "—"
                : sale.Items.Select(i => (i.UnitType ?? string.Empty).Trim().ToLowerInvariant())
                        .Distinct().Count() <= 1
                    ? DocText.Fqty(sale.Items.Sum(i => i.Quantity))
                      + (sale.Items.FirstOrDefault()?.UnitType is { Length: > 0 } code ? " " + code.Trim() : string.Empty)
                    : "—";
            var totals = new List<Widget>
            {
                Cell(string.Empty),
                Cell("TOTALS", bold: true),
                Cell(unit, TextAlign.Center, bold: true),
            };
            // The blank rate cell keeps the totals row's cell count equal to the header's when the
            // rate column is shown.
            if (showRate)
            {
                totals.Add(Cell(string.Empty));
            }

            totals.Add(Cell(sym + " " + DocText.Fixed(net, 2), TextAlign.Right, bold: true));
            rows.Add(new TableRow(totals, Background: PdfTheme.Grey200));
        }

        // The table draws every border as a 0.5-wide hairline, so it lines up with the hairline
        // boxes of the party and totals cards.
        return new Table(widths, rows, TableBorder.All, PdfTheme.Hairline, 0.5);
    }

    /// <summary>The bill's returns: one row per return (number, date, the amount taken off the bill) under a RETURNS heading.</summary>
    private static Widget ReturnsTable(BillReturns returns, Func<decimal, string> money)
    {
        var rows = new List<TableRow>
        {
            PdfTheme.TableHeaderRow(
                new[] { "Return #", "Date", "Amount" },
                new[] { Alignment.CenterLeft, Alignment.CenterLeft, Alignment.CenterRight }),
        };
        // Returns print in the order BillReturns lists them, striped like the item rows. A parsed
        // date is formatted with DocText.Date, and otherwise the stored date text prints as it is.
        for (var index = 0; index < returns.Returns.Count; index++)
        {
            var r = returns.Returns[index];
            // Each amount carries a leading minus sign and the danger colour to show it is taken
            // off the bill; the stored total itself is passed unsigned.
            rows.Add(new TableRow(
                new Widget[]
                {
                    Cell(r.ReturnNumber, bold: true),
                    Cell(r.ReturnDateValue is { } day ? DocText.Date(day) : r.ReturnDate),
                    Cell("− " + money(r.Total), TextAlign.Right, PdfTheme.Danger, bold: true),
                },
                Background: index % 2 == 0 ? Rgba.White : PdfTheme.Grey50));
        }

        return new Column(
            new Widget[]
            {
                new Text("RETURNS", PdfTheme.Style(7.0, FontFace.SemiBold, PdfTheme.Green, 1.0)),
                new Gap(4.0, 0.0),
                new Table(
                    new[] { ColumnWidth.Flex(1.6), ColumnWidth.Flex(1.2), ColumnWidth.Flex(1.4) },
                    rows, TableBorder.All, PdfTheme.Hairline, 0.5),
            },
            CrossAlign.Stretch);
    }

    /// <summary>One line of the totals card.</summary>
    private static Widget TotalsLine(string label, string value, Rgba? valueColor = null, bool bold = false,
        Rgba? background = null)
    {
        return new Box
        {
            Color = background,
            Padding = EdgeInsets.Symmetric(12.0, 6.0),
            Child = new Row(new Widget[]
            {
                new Text(label, PdfTheme.Style(9.5, FontFace.Regular, PdfTheme.InkMuted)),
                new Text(value, PdfTheme.Style(9.5, bold ? FontFace.Bold : FontFace.Regular, valueColor ?? PdfTheme.Ink)),
            }, MainAlign.SpaceBetween, CrossAlign.Center),
        };
    }

    /// <summary>
    /// The bill's totals card — Subtotal · Discount · Tax · Grand Total · Returned and Net Total
    /// · Amount Paid (green) · This Bill Balance (red) · Previous Balance / Total Balance,
    /// inside the hairline card.
    /// </summary>
    private static Widget Totals(Sale sale, ReceiptBalances? balances, BillReturns returns, Func<decimal, string> money,
        WhatsAppCardOptions show)
    {
        // The hairline rule is a local builder because it is added in two places, before the
        // payment rows and before the account balances.
        static Widget Rule() => new Box { Height = 0.6, Color = PdfTheme.Hairline };

        var lines = new List<Widget>();
        if (show.Shows("subtotal"))
        {
            lines.Add(TotalsLine("Subtotal", money(sale.Subtotal)));
        }

        // Discount and tax are not tied to any option key; they print whenever they are above zero
        // and never when they are zero.
        if (sale.Discount > 0m)
        {
            lines.Add(TotalsLine("Discount  (−)", "− " + money(sale.Discount), PdfTheme.Warning));
        }

        if (sale.Tax > 0m)
        {
            lines.Add(TotalsLine("Tax / GST", money(sale.Tax)));
        }

        lines.Add(new Box
        {
            Gradient = new[] { PdfTheme.GreenLight, PdfTheme.Green },
            GradientDirection = GradientDirection.LeftToRight,
            Padding = EdgeInsets.Symmetric(12.0, 9.0),
            Child = new Row(new Widget[]
            {
                new Text("GRAND TOTAL", PdfTheme.Style(11.0, FontFace.Bold, Rgba.White, letterSpacing: 0.5)),
                new Text(money(sale.Total), PdfTheme.Style(13.0, FontFace.Bold, PdfTheme.GoldLight)),
            }, MainAlign.SpaceBetween, CrossAlign.Center),
        });
        if (returns.Any)
        {
            // The returned amount and the net total appear right under the grand total, so the net
            // figure reads as the grand total less the returns.
            lines.Add(TotalsLine("Returned  (−)", "− " + money(returns.Returned), PdfTheme.Danger, bold: true));
            lines.Add(new Box
            {
                Color = PdfTheme.GreenSoft,
                Padding = EdgeInsets.Symmetric(12.0, 8.0),
                Child = new Row(new Widget[]
                {
                    new Text("NET TOTAL", PdfTheme.Style(10.5, FontFace.Bold, PdfTheme.Green, 0.5)),
                    new Text(money(returns.NetTotal(sale)), PdfTheme.Style(12.0, FontFace.Bold, PdfTheme.Green)),
                }, MainAlign.SpaceBetween, CrossAlign.Center),
            });
        }

        // The hairline above the payment rows prints only when one of them follows it.
        var showPaid = show.Shows("paid");
        // The bill balance prints only when something is still owed, so a fully paid bill never
        // shows a zero balance row.
        var showBill = show.Shows("bill_balance") && sale.Balance > 0m;
        var showBefore = show.Shows("previous_balance");
        var showAfter = show.Shows("total_balance");
        // A rule is drawn only when a paid or balance row follows it, so the card never ends on a
        // bare line.
        if (showPaid || showBill)
        {
            lines.Add(Rule());
        }

        if (showPaid)
        {
            lines.Add(TotalsLine("Amount Paid", money(sale.PaidAmount), PdfTheme.Success, bold: true));
        }

        if (showBill)
        {
            lines.Add(TotalsLine("This Bill Balance", money(sale.Balance), PdfTheme.Danger, bold: true,
                background: PdfTheme.DangerSoft));
        }

        // The party's whole account: the balance before this bill and after it.
        if (balances is not null && (showBefore || showAfter))
        {
            lines.Add(Rule());
            if (showBefore)
            {
                lines.Add(TotalsLine("Previous Balance", money(balances.Previous), PdfTheme.InkMuted));
            }

            if (showAfter)
            {
                // Supplier balances are labelled NEW BALANCE and customer balances TOTAL BALANCE;
                // both print balances.Current in the danger style.
                lines.Add(TotalsLine(balances.ForSupplier ? "NEW BALANCE" : "TOTAL BALANCE", money(balances.Current),
                    PdfTheme.Danger, bold: true, background: PdfTheme.DangerSoft));
            }
        }

        // The hairline border with a 4-point radius wraps all the lines, and the gradient
        // grand-total row fills the width because the column stretches its children.
        return new Box
        {
            BorderColor = PdfTheme.Hairline,
            Radius = 4.0,
            Child = new Column(lines, CrossAlign.Stretch),
        };
    }

    /// <summary>
    /// The footer: the shop's thank-you message with its gold rule, then the quiet sign-off.
    /// </summary>
    private static Widget Footer(ShopProfile shop, WhatsAppCardOptions show)
    {
        // When the footer text is hidden, a zero-size gap stands in the flex slot, so the sign-off
        // still sits at the right end after the flexible space.
        return new Column(
            new Widget[]
            {
                new Box { Height = 0.8, Color = PdfTheme.Hairline },
                new Pad(
                    new EdgeInsets(Side, 7.0, Side, 9.0),
                    new Row(new Widget[]
                    {
                        new Flex(
                            show.Shows("footer")
                                ? new Row(new Widget[]
                                {
                                    PdfTheme.GoldRule(14.0, 2.0),
                                    new Gap(0.0, 6.0),
                                    new Flex(
                                        new Text(shop.Footer, PdfTheme.Style(8.0, FontFace.Regular, PdfTheme.InkMuted), maxLines: 2),
                                        1.0, tight: true),
                                }, MainAlign.Start, CrossAlign.Center)
                                : new Gap(0.0, 0.0),
                            1.0, tight: true),
                        new Gap(0.0, 8.0),
                        new Text(Branding, PdfTheme.Style(7.5, FontFace.Regular, PdfTheme.InkMuted)),
                    }, MainAlign.Start, CrossAlign.Center)),
            }, CrossAlign.Stretch);
    }

    /// <summary>An amount with thousands grouping: no decimals when whole, otherwise two.</summary>
    public static string Grouped(decimal value) =>
        value == Math.Truncate(value)
            ? value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>A Pakistani mobile as printed: 923001234567 → +92 300 1234567; anything else is trimmed.</summary>
    public static string Phone(string phone)
    {
        // Only ASCII digits are kept, so spaces, dashes and a leading plus are ignored when the
        // number's shape is checked.
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // A twelve-digit value starting with "923" is regrouped from the digits: two country
        // digits, then three, then the remaining seven. Anything else is printed as the original
        // string trimmed, not as the stripped digits.
        return digits.Length == 12 && digits.StartsWith("923", StringComparison.Ordinal)
            ? string.Concat("+92 ", digits.AsSpan(2, 3), " ", digits.AsSpan(5))
            : phone.Trim();
    }
}
