/*
 * Builds a paginated A4 invoice from a sale, its balance snapshot and any return bills. Build sets
 * up a page template whose Header and Footer callbacks are handed to the paginator with the rest
 * of the page. It then stacks the body widgets (party cards, an items table, an optional returns
 * recap, and a notes-and-totals row) and passes them to Paginator.Pages. When returns exist, the
 * items table switches to a Sold/Return/Net shape and the totals panel adds Returned and Net Total
 * lines, both taken from BillReturns. The helpers only construct widgets from their arguments and
 * share no state, so they can be called in any order.
 */
using System.Globalization;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Documents;

/// <summary>
/// The A4 tax invoice for a sale, with its bill balances and returns.
/// </summary>
public static class A4Invoice
{
    /// <summary>
    /// Throws for a null sale or shop. The invoice time is the sale's parsed date, or fallbackNow
    /// when that is null. The same value feeds both the header and the party cards, so they always
    /// show one timestamp.
    /// </summary>
    public static PrintDocument Build(
        Domain.Sales.Sale sale,
        Domain.Sales.ReceiptBalances balances,
        ShopProfile shop,
        byte[]? logo,
        DateTime fallbackNow,
        Domain.Returns.BillReturns? returns = null)
    {
        ArgumentNullException.ThrowIfNull(sale);
        ArgumentNullException.ThrowIfNull(shop);
        // Substituting BillReturns.None lets every later returns.Any check and Returned/NetTotal
        // call run without a null test.
        returns ??= Domain.Returns.BillReturns.None;
        string sym = shop.CurrencySymbol;
        DateTime when = sale.SaleDateValue ?? fallbackNow;
        // Computed once over all items, so both item tables add or omit the Disc/Unit column for
        // every row together. A single discounted item is enough to add the column to the whole
        // table.
        bool anyDiscount = sale.Items.Any(i => i.Discount > 0m);

        // The margin is zero, so the header's gradient band reaches the page edges; body sections
        // add their own 22-unit side padding instead. Header and Footer are lambdas given to the
        // template, and Footer receives the PageInfo that supplies its page number and count.
        PageTemplate page = new()
        {
            Width = 595.2755905511812,
            Height = 841.8897637795277,
            Margin = EdgeInsets.Zero,
            Header = _ => Header(sale, shop, logo, when),
            Footer = p => Footer(shop, p),
        };

        // Formats an amount as the shop symbol, a space, then DocText.Fixed with two decimals. It
        // is passed to ReturnsList and Totals so their amounts use the same format as the item
        // cells.
        string money(decimal v) => sym + " " + DocText.Fixed(v, 2);
        // Widgets are laid out in list order, so this fixes the top-to-bottom sequence: party
        // cards, then the items table, which switches to the returns shape whenever returns.Any is
        // true.
        var body = new List<Widget>
        {
            new Pad(EdgeInsets.Only(left: 22, top: 14, right: 22), PartyRow(sale, when)),
            new Gap(height: 16),
            new Pad(EdgeInsets.Symmetric(horizontal: 22),
                returns.Any ? ReturnsItemsTable(sale, returns, sym, anyDiscount)
                            : ItemsTable(sale, sym, anyDiscount)),
            new Gap(height: 16),
        };
        // A4 keeps the returns recap as its own section — items table stays
        // in the schema shape, with Sold / Return / Net columns above.
        if (returns.Any)
        {
            // The recap sits between the items table and the totals row and carries its own
            // trailing 16-unit gap, so spacing matches the layout without returns.
            body.Add(new Pad(EdgeInsets.Symmetric(horizontal: 22),
                ReturnsList(returns, money)));
            body.Add(new Gap(height: 16));
        }
        // Notes and signatures flex into whatever width is left beside the totals box, which has a
        // fixed width of 215. This section alone adds 14 units of bottom padding.
        body.Add(new Pad(EdgeInsets.Only(left: 22, top: 0, right: 22, bottom: 14),
            new Row(new[]
            {
                new Flex(NotesAndSignatures(sale), 1.0, tight: true),
                new Gap(width: 16),
                Totals(sale, balances, money, returns),
            }, MainAlign.Start, CrossAlign.Start)));
        // The document title is "Invoice " plus the invoice number; splitting the body into pages
        // and numbering them are left to Paginator.
        return Paginator.Pages("Invoice " + sale.InvoiceNumber, PaperKind.A4, page, body);
    }

    /// <summary>
    /// Returns two full-width bands: a gradient banner with the logo, a shop details column and the
    /// invoice number/date block, then a soft green strip holding the sale type and payment
    /// details.
    /// </summary>
    private static Widget Header(Domain.Sales.Sale sale, ShopProfile shop, byte[]? logo, DateTime when)
    {
        var shopCol = new List<Widget> { new Text(shop.Name,
            PdfTheme.Style(16, FontFace.Bold, Rgba.White, letterSpacing: 0.3)) };
        // The property pattern adds the branch line only when BranchName is non-null and
        // non-empty.
        if (shop.BranchName is { Length: > 0 } branch)
        {
            shopCol.Add(new Text(branch,
                PdfTheme.Style(10, FontFace.SemiBold, Rgba.White)));
        }
        shopCol.AddRange(new Widget[]
        {
            new Gap(height: 2),
            new Row(new Widget[]
            {
                PdfTheme.GoldRule(16.0, 1.6),
                new Gap(width: 6),
                new Text("AGRICULTURE POINT OF SALE",
                    PdfTheme.Style(7, FontFace.SemiBold, PdfTheme.GoldLight, letterSpacing: 1.0)),
            }, cross: CrossAlign.Center),
            new Gap(height: 3),
        });
        // Only non-empty parts are joined with ", ". With an empty city the line is just the
        // address, with no trailing comma.
        if (shop.Address.Length > 0 || shop.City.Length > 0)
        {
            string loc = string.Join(", ",
                new[] { shop.Address, shop.City }.Where(s => s.Length > 0));
            shopCol.Add(new Text(loc, PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.OnGreenSoft)));
        }
        // Non-empty numbers are joined with a spaced bar. If only Phone2 is set, the line reads
        // "Tel: " followed by Phone2 alone.
        if (shop.Phone.Length > 0 || shop.Phone2.Length > 0)
        {
            string phones = "Tel: " + string.Join("   |   ",
                new[] { shop.Phone, shop.Phone2 }.Where(s => s.Length > 0));
            shopCol.Add(new Text(phones, PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.OnGreenSoft)));
        }
        if (shop.Ntn.Length > 0)
        {
            shopCol.Add(new Text("NTN: " + shop.Ntn,
                PdfTheme.Style(8, FontFace.Regular, PdfTheme.OnGreenFaint)));
        }
        if (shop.DealerLicenseNo.Length > 0)
        {
            shopCol.Add(new Text("Dealer Lic: " + shop.DealerLicenseNo,
                PdfTheme.Style(8, FontFace.SemiBold, PdfTheme.GoldLight)));
        }
        var right = new Column(new Widget[]
        {
            new Box
            {
                Padding = EdgeInsets.Symmetric(horizontal: 14, vertical: 5),
                Color = Rgba.White,
                Radius = 4,
                Child = new Text("INVOICE",
                    PdfTheme.Style(15, FontFace.Bold, PdfTheme.Green, letterSpacing: 2.5)),
            },
            new Gap(height: 6),
            new Text(sale.InvoiceNumber, PdfTheme.Style(10, FontFace.Bold, Rgba.White)),
            new Text(DocText.Date(when), PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.OnGreenSoft)),
            new Text(DocText.Time(when), PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.OnGreenSoft)),
        }, CrossAlign.End);
        // Any SaleType other than "Credit" or "Partial", including null, falls to the discard arm
        // and shows CASH SALE.
        string saleType = sale.SaleType switch
        {
            "Credit" => "CREDIT SALE",
            "Partial" => "PARTIAL PAYMENT",
            _ => "CASH SALE",
        };
        var metaRight = new List<Widget>
        {
            new Text(saleType, PdfTheme.Style(9, FontFace.Bold, PdfTheme.Green, letterSpacing: 0.6)),
        };
        // The payment mode is shown only when something was paid, so a sale with PaidAmount 0 has
        // no "Paid by" line. PartyRow applies the same rule.
        if (sale.PaidAmount > 0m)
        {
            metaRight.Add(new Text("Paid by " + sale.PaymentMode,
                PdfTheme.Style(9, FontFace.Regular, PdfTheme.InkMuted)));
        }
        if (!string.IsNullOrEmpty(sale.AccountLabel))
        {
            metaRight.Add(new Text(sale.AccountLabel,
                PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.InkMuted)));
        }
        // Stretch makes both bands span the full page width, since the template has no margin.
        return new Column(new Widget[]
        {
            new Box
            {
                Gradient = new[] { PdfTheme.GreenLight, PdfTheme.Green, PdfTheme.GreenDark },
                Padding = EdgeInsets.Symmetric(horizontal: 22, vertical: 13),
                Child = new Row(new Widget[]
                {
                    PdfTheme.LogoMark(logo, size: 44, initial: PdfTheme.Initial(shop.Name)),
                    new Gap(width: 12),
                    new Flex(new Column(shopCol), tight: true),
                    right,
                }, cross: CrossAlign.Center),
            },
            new Box
            {
                Color = PdfTheme.GreenSoft,
                Padding = EdgeInsets.Symmetric(horizontal: 22, vertical: 6),
                Child = new Row(metaRight, MainAlign.SpaceBetween, CrossAlign.Center),
            },
        }, CrossAlign.Stretch);
    }

    /// <summary>
    /// A hairline sits above a row spread with SpaceBetween. The row holds the shop footer text
    /// with a gold rule, a "Page N of M" counter built from the paginator's PageInfo, and a fixed
    /// text label.
    /// </summary>
    private static Widget Footer(ShopProfile shop, PageInfo page) => new Column(new Widget[]
    {
        new Box { Height = 0.8, Color = PdfTheme.Hairline },
        new Pad(new EdgeInsets(22, 6, 22, 8), new Row(new Widget[]
        {
            new Row(new Widget[]
            {
                PdfTheme.GoldRule(14.0, 2.0),
                new Gap(width: 6),
                new Text(shop.Footer, PdfTheme.Style(8, FontFace.Regular, PdfTheme.InkMuted)),
            }, cross: CrossAlign.Center),
            new Text($"Page {page.Number} of {page.Count}",
                PdfTheme.Style(7.5, FontFace.Regular, PdfTheme.InkMuted)),
            new Text("vendor.example", PdfTheme.Style(7.5, FontFace.Regular, PdfTheme.InkMuted)),
        }, MainAlign.SpaceBetween, CrossAlign.Center)),
    }, CrossAlign.Stretch);

    /// <summary>
    /// Builds two cards side by side: a flexing customer card on the left and a fixed 185-wide
    /// invoice details card on the right, with a 14-unit gap between them.
    /// </summary>
    private static Widget PartyRow(Domain.Sales.Sale sale, DateTime when)
    {
        // A null CustomerName prints as "Walk-in Customer". Phone and address are added below only
        // when present.
        var left = new List<Widget>
        {
            new Row(new Widget[]
            {
                new Text("BILLED TO", PdfTheme.Style(7, FontFace.SemiBold, PdfTheme.Green, letterSpacing: 1.0)),
            }, MainAlign.Start, CrossAlign.Center),
            new Gap(height: 5),
            new Text(sale.CustomerName ?? "Walk-in Customer",
                PdfTheme.Style(12, FontFace.Bold, PdfTheme.Ink)),
        };
        // Each optional line brings its own small gap, so a missing phone or address leaves no
        // empty space in the card.
        if (!string.IsNullOrEmpty(sale.CustomerPhone))
        {
            left.Add(new Gap(height: 3));
            left.Add(new Text("Tel: " + sale.CustomerPhone,
                PdfTheme.Style(9.5, FontFace.Regular, PdfTheme.InkMuted)));
        }
        if (!string.IsNullOrEmpty(sale.CustomerAddress))
        {
            left.Add(new Gap(height: 2));
            left.Add(new Text(sale.CustomerAddress,
                PdfTheme.Style(9, FontFace.Regular, PdfTheme.InkMuted)));
        }

        // Invoice No, Date, Time and Sale Type always appear. Paid By and Account follow the same
        // conditions as the header's meta strip.
        var rightInfo = new List<Widget>
        {
            InfoLine("Invoice No", sale.InvoiceNumber),
            InfoLine("Date", DocText.Date(when)),
            InfoLine("Time", DocText.Time(when)),
            InfoLine("Sale Type", sale.SaleType),
        };
        if (sale.PaidAmount > 0m)
        {
            rightInfo.Add(InfoLine("Paid By", sale.PaymentMode));
        }
        if (!string.IsNullOrEmpty(sale.AccountLabel))
        {
            rightInfo.Add(InfoLine("Account", sale.AccountLabel));
        }
        // Counts sale lines, not quantities: two lines of 10 units each show "2".
        rightInfo.Add(InfoLine("Items", sale.Items.Count.ToString(CultureInfo.InvariantCulture)));

        var leftCard = new Box
        {
            Padding = EdgeInsets.All(12),
            BorderColor = PdfTheme.Hairline,
            Radius = 4,
            Color = PdfTheme.Grey50,
            Child = new Column(left, CrossAlign.Start),
        };
        var rightCard = new Box
        {
            Width = 185,
            Padding = EdgeInsets.All(12),
            BorderColor = PdfTheme.GreenLight,
            BorderWidth = 0.7,
            Radius = 4,
            Color = PdfTheme.GreenSoft,
            Child = new Column(rightInfo, CrossAlign.Stretch),
        };
        return new Row(new Widget[] { new Flex(leftCard, tight: true), new Gap(width: 14), rightCard },
            MainAlign.Start, CrossAlign.Start);
    }

    /// <summary>
    /// The label sits on the left in muted ink and the value on the right in semi-bold, pushed
    /// apart by SpaceBetween, with 2.5 units of vertical padding.
    /// </summary>
    private static Widget InfoLine(string label, string value) => new Pad(
        EdgeInsets.Symmetric(vertical: 2.5),
        new Row(new Widget[]
        {
            new Text(label, PdfTheme.Style(8.5, FontFace.Regular, PdfTheme.InkMuted)),
            new Text(value, PdfTheme.Style(8.5, FontFace.SemiBold, PdfTheme.Ink)),
        }, MainAlign.SpaceBetween, CrossAlign.Center));

    /// <summary>
    /// The common table cell: 5-unit padding, 8.5-point text, semi-bold when bold is set, and Ink
    /// colour unless another colour is passed.
    /// </summary>
    private static Widget Cell(string text, TextAlign align = TextAlign.Left, Rgba? color = null, bool bold = false) =>
        new Pad(EdgeInsets.Symmetric(horizontal: 5, vertical: 5),
            new Text(text, PdfTheme.Style(8.5, bold ? FontFace.SemiBold : FontFace.Regular, color ?? PdfTheme.Ink),
                align));

    // Header styling matches the cash/thermal bills (PdfTheme.TableHeaderRow);
    // the A4's shaded totals footer row and centered Qty keep their shape.
    private static Table ItemsTable(Domain.Sales.Sale sale, string sym, bool anyDiscount)
    {
        // A fixed 22-wide "#" column, then flex weights. The product column narrows from 4.0 to
        // 2.9 when Disc/Unit is added, which frees room for the extra column.
        var widths = new List<ColumnWidth>
        {
            ColumnWidth.Fixed(22), ColumnWidth.Flex(anyDiscount ? 2.9 : 4.0),
            ColumnWidth.Flex(1.4), ColumnWidth.Flex(0.8), ColumnWidth.Flex(0.7), ColumnWidth.Flex(1.2),
        };
        var headers = new List<string> { "#", "Product Name", "Batch No.", "Unit", "Qty", "Rate" };
        var headerAligns = new List<Alignment>
        {
            Alignment.Center, Alignment.CenterLeft, Alignment.CenterLeft, Alignment.Center, Alignment.Center,
            Alignment.CenterRight,
        };
        // Disc/Unit goes before Total in widths, headers and aligns. The row cells and the totals
        // row test the same flag, so every row has 7 columns without discounts and 8 with them.
        if (anyDiscount)
        {
            widths.Add(ColumnWidth.Flex(1.3));
            headers.Add("Disc/Unit");
            headerAligns.Add(Alignment.CenterRight);
        }
        widths.Add(ColumnWidth.Flex(1.2));
        headers.Add("Total");
        headerAligns.Add(Alignment.CenterRight);

        var rows = new List<TableRow> { PdfTheme.TableHeaderRow(headers, headerAligns) };

        // Rows are numbered from 1. Even indexes get white and odd ones Grey50, so banding starts
        // white under the header.
        for (int i = 0; i < sale.Items.Count; i++)
        {
            Domain.Sales.SaleItem it = sale.Items[i];
            // A null batch number shows a dash in muted ink, and a present one shows in blue. A
            // null unit shows a centred dash.
            var cells = new List<Widget>
            {
                Cell((i + 1).ToString(CultureInfo.InvariantCulture), TextAlign.Center),
                Cell(it.ProductName, bold: true),
                Cell(it.BatchNumber ?? "—", color: it.BatchNumber != null ? PdfTheme.Blue : PdfTheme.InkMuted),
                Cell(it.UnitType ?? "—", TextAlign.Center),
                Cell(DocText.Fqty(it.DisplayQuantity), TextAlign.Center, bold: true),
                Cell(sym + " " + DocText.Fixed(it.SalePrice, 2), TextAlign.Right),
            };
            if (anyDiscount)
            {
                // The discount cell shows the item's Discount in Warning colour when it is
                // positive, otherwise a muted dash.
                cells.Add(Cell(it.Discount > 0m ? sym + " " + DocText.Fixed(it.Discount, 2) : "—",
                    TextAlign.Right, it.Discount > 0m ? PdfTheme.Warning : PdfTheme.InkMuted));
            }
            cells.Add(Cell(sym + " " + DocText.Fixed(it.Total, 2), TextAlign.Right, bold: true));
            rows.Add(new TableRow(cells, Background: i % 2 == 0 ? Rgba.White : PdfTheme.Grey50));
        }

        // Blank cells keep the totals aligned under their columns. The quantity total sums raw
        // Quantity with no decimals (3 and 5 give "8"), but any single loose item turns it into a
        // dash.
        var totals = new List<Widget>
        {
            Cell(string.Empty), Cell("TOTALS", bold: true), Cell(string.Empty), Cell(string.Empty),
            Cell(sale.Items.Any(i => i.IsLoose) ? "—" : DocText.Fixed(sale.Items.Sum(i => i.Quantity), 0),
                TextAlign.Center, bold: true),
            Cell(string.Empty),
        };
        if (anyDiscount)
        {
            totals.Add(Cell(string.Empty));
        }
        // The grand total cell shows sale.Total, not a sum of the item Total values shown above.
        totals.Add(Cell(sym + " " + DocText.Fixed(sale.Total, 2), TextAlign.Right, bold: true));
        rows.Add(new TableRow(totals, Background: PdfTheme.Grey200));

        return new Table(widths, rows, TableBorder.All, borderColor: PdfTheme.Hairline, borderWidth: 0.5);
    }

    /// <summary>
    /// The A4 items table with its returns columns — identical shape to
    /// <see cref="ItemsTable"/> with Sold / Return / Net inserted.
    /// </summary>
    private static Table ReturnsItemsTable(
        Domain.Sales.Sale sale, Domain.Returns.BillReturns returns, string sym, bool anyDiscount)
    {
        // Sold, Return and Net replace Qty, making 10 columns without discounts and 11 with them.
        // Product and batch weights shrink to make room.
        var widths = new List<ColumnWidth>
        {
            ColumnWidth.Fixed(22), ColumnWidth.Flex(anyDiscount ? 2.3 : 3.2),
            ColumnWidth.Flex(1.1), ColumnWidth.Flex(0.7), ColumnWidth.Flex(0.7),
            ColumnWidth.Flex(1.0), ColumnWidth.Flex(0.7), ColumnWidth.Flex(1.2),
        };
        var headers = new List<string>
        {
            "#", "Product Name", "Batch No.", "Unit", "Sold", "Return", "Net", "Rate",
        };
        var aligns = new List<Alignment>
        {
            Alignment.Center, Alignment.CenterLeft, Alignment.CenterLeft, Alignment.Center,
            Alignment.Center, Alignment.Center, Alignment.Center, Alignment.CenterRight,
        };
        // As in ItemsTable, Disc/Unit is inserted before Amount in all three lists, and the rows
        // repeat the same test so column counts stay equal.
        if (anyDiscount)
        {
            widths.Add(ColumnWidth.Flex(1.2));
            headers.Add("Disc/Unit");
            aligns.Add(Alignment.CenterRight);
        }
        widths.Add(ColumnWidth.Flex(1.3));
        headers.Add("Amount");
        aligns.Add(Alignment.CenterRight);

        // Rows come from returns.Lines(sale), not from sale.Items, so the row count and order
        // follow what Lines returns for this sale.
        var lines = returns.Lines(sale);
        var rows = new List<TableRow> { PdfTheme.TableHeaderRow(headers, aligns) };

        for (int i = 0; i < lines.Count; i++)
        {
            Domain.Returns.BillLineReturn l = lines[i];
            Domain.Sales.SaleItem it = l.Item;
            // Each row reads product, batch, unit and rate from the line's SaleItem, and Sold,
            // Return and Net from the BillLineReturn.
            var cells = new List<Widget>
            {
                Cell((i + 1).ToString(CultureInfo.InvariantCulture), TextAlign.Center),
                Cell(it.ProductName, bold: true),
                Cell(it.BatchNumber ?? "—", color: it.BatchNumber != null ? PdfTheme.Blue : PdfTheme.InkMuted),
                Cell(it.UnitType ?? "—", TextAlign.Center),
                Cell(DocText.Fqty(l.SoldDisplay), TextAlign.Center),
                Cell(l.HasReturn ? "-" + DocText.Fqty(l.ReturnedDisplay) : "—",
                    TextAlign.Center, l.HasReturn ? PdfTheme.Danger : PdfTheme.InkMuted),
                Cell(DocText.Fqty(l.NetDisplay), TextAlign.Center, bold: true),
                Cell(sym + " " + DocText.Fixed(it.SalePrice, 2), TextAlign.Right),
            };
            if (anyDiscount)
            {
                cells.Add(Cell(it.Discount > 0m ? sym + " " + DocText.Fixed(it.Discount, 2) : "—",
                    TextAlign.Right, it.Discount > 0m ? PdfTheme.Warning : PdfTheme.InkMuted));
            }
            // The amount column holds each line's NetAmount after returns, not the item's original
            // Total.
            cells.Add(Cell(sym + " " + DocText.Fixed(l.NetAmount, 2), TextAlign.Right, bold: true));
            rows.Add(new TableRow(cells, Background: i % 2 == 0 ? Rgba.White : PdfTheme.Grey50));
        }

        // The test looks at every sale item, not only the returned ones. One loose item anywhere
        // blanks all three quantity totals.
        bool mixed = sale.Items.Any(i => i.IsLoose);
        // mv sums the chosen display quantity over all lines and formats it with DocText.Fqty, or
        // yields a dash when the sale is mixed.
        string mv(Func<Domain.Returns.BillLineReturn, decimal> pick) =>
            mixed ? "—" : DocText.Fqty(lines.Sum(pick));
        var totals = new List<Widget>
        {
            Cell(string.Empty), Cell("TOTALS", bold: true), Cell(string.Empty), Cell(string.Empty),
            Cell(mv(l => l.SoldDisplay), TextAlign.Center, bold: true),
            Cell(mixed ? "—" : "-" + DocText.Fqty(lines.Sum(l => l.ReturnedDisplay)),
                TextAlign.Center, PdfTheme.Danger, bold: true),
            Cell(mv(l => l.NetDisplay), TextAlign.Center, bold: true),
            Cell(string.Empty),
        };
        if (anyDiscount)
        {
            totals.Add(Cell(string.Empty));
        }
        // This is the same returns.NetTotal(sale) figure shown as NET TOTAL in the totals panel,
        // so the two always agree.
        totals.Add(Cell(sym + " " + DocText.Fixed(returns.NetTotal(sale), 2), TextAlign.Right, bold: true));
        rows.Add(new TableRow(totals, Background: PdfTheme.Grey200));

        return new Table(widths, rows, TableBorder.All, borderColor: PdfTheme.Hairline, borderWidth: 0.5);
    }

    /// <summary>
    /// The A4's returns recap — one row per return bill, white/grey alternation,
    /// with the red "RETURNED" total on a grey band.
    /// </summary>
    private static Widget ReturnsList(
        Domain.Returns.BillReturns returns, Func<decimal, string> money)
    {
        // Four columns: return number, date, settlement text and a right-aligned amount.
        var widths = new List<ColumnWidth>
        {
            ColumnWidth.Flex(2.2), ColumnWidth.Flex(1.2), ColumnWidth.Flex(1.2), ColumnWidth.Flex(1.4),
        };
        var aligns = new List<Alignment>
        {
            Alignment.CenterLeft, Alignment.CenterLeft, Alignment.CenterLeft, Alignment.CenterRight,
        };
        var rows = new List<TableRow>
        {
            PdfTheme.TableHeaderRow(new[] { "Return #", "Date", "Settled", "Amount" }, aligns),
        };
        // One row per return bill, with white and Grey50 banding starting at white.
        for (int i = 0; i < returns.Returns.Count; i++)
        {
            Domain.Returns.BillReturnEntry r = returns.Returns[i];
            rows.Add(new TableRow(new Widget[]
            {
                Cell(r.ReturnNumber, bold: true),
                Cell(r.ReturnDateValue is DateTime rd ? DocText.Date(rd) : r.ReturnDate),
                Cell(r.Settled),
                Cell("− " + money(r.Total), TextAlign.Right, PdfTheme.Danger, bold: true),
            }, Background: i % 2 == 0 ? Rgba.White : PdfTheme.Grey50));
        }
        // The closing band shows returns.Returned, the same figure listed as "Returned (−)" in the
        // totals panel.
        rows.Add(new TableRow(new Widget[]
        {
            Cell("RETURNED", bold: true), Cell(string.Empty), Cell(string.Empty),
            Cell("− " + money(returns.Returned), TextAlign.Right, PdfTheme.Danger, bold: true),
        }, Background: PdfTheme.Grey200));

        return new Column(new Widget[]
        {
            new Text("RETURNS", PdfTheme.Style(7, FontFace.SemiBold, PdfTheme.Green, letterSpacing: 1.0)),
            new Gap(height: 4),
            new Table(widths, rows, TableBorder.All, borderColor: PdfTheme.Hairline, borderWidth: 0.5),
        }, CrossAlign.Stretch);
    }

    /// <summary>
    /// The notes box appears only for non-empty Notes. The two signature lines are always drawn.
    /// </summary>
    private static Widget NotesAndSignatures(Domain.Sales.Sale sale)
    {
        // Each signature is a hairline with its label centred beneath it.
        Widget Signature(string label) => new Column(new Widget[]
        {
            new Box { Height = 0.8, Color = PdfTheme.Hairline },
            new Gap(height: 3),
            new Text(label, PdfTheme.Style(8, FontFace.Regular, PdfTheme.InkMuted)),
        }, CrossAlign.Center);

        var left = new List<Widget>();
        if (!string.IsNullOrEmpty(sale.Notes))
        {
            left.Add(new Text("NOTES", PdfTheme.Style(7, FontFace.SemiBold, PdfTheme.InkMuted, letterSpacing: 1.0)));
            left.Add(new Gap(height: 4));
            left.Add(new Box
            {
                Padding = EdgeInsets.All(9),
                BorderColor = PdfTheme.Hairline,
                Radius = 3,
                Color = PdfTheme.Grey50,
                Child = new Text(sale.Notes, PdfTheme.Style(9, FontFace.Regular, PdfTheme.Ink)),
            });
            left.Add(new Gap(height: 16));
        }
        // A fixed 32-unit gap is always left above the signature lines; with notes present it
        // follows their extra 16-unit gap.
        left.Add(new Gap(height: 32));
        // Both signatures flex to equal widths, separated by a 20-unit gap.
        left.Add(new Row(new Widget[]
        {
            new Flex(Signature("Customer Signature"), tight: true),
            new Gap(width: 20),
            new Flex(Signature("Authorized Signature"), tight: true),
        }, MainAlign.Start, CrossAlign.Center));
        return new Column(left, CrossAlign.Start);
    }

    /// <summary>
    /// Stacks amount lines in a fixed order: Subtotal, Discount and Tax when positive, Grand Total,
    /// then Returned and Net Total, Paid, and Balance. A balance section follows, chosen by
    /// balances, and finally a change line.
    /// </summary>
    private static Widget Totals(Domain.Sales.Sale sale, Domain.Sales.ReceiptBalances? balances,
        Func<decimal, string> money, Domain.Returns.BillReturns returns)
    {
        Widget Rule() => new Box { Height = 0.6, Color = PdfTheme.Hairline };

        var lines = new List<Widget>
        {
            Amount("Subtotal", money(sale.Subtotal)),
        };
        // Discount and Tax lines are skipped when zero or negative. Subtotal and Grand Total
        // always show.
        if (sale.Discount > 0m)
        {
            lines.Add(Amount("Discount  (−)", "− " + money(sale.Discount), PdfTheme.Warning));
        }
        if (sale.Tax > 0m)
        {
            lines.Add(Amount("Tax / GST", money(sale.Tax)));
        }
        lines.Add(new Box
        {
            Gradient = new[] { PdfTheme.GreenLight, PdfTheme.Green },
            GradientDirection = GradientDirection.LeftToRight,
            Padding = EdgeInsets.Symmetric(horizontal: 12, vertical: 9),
            Child = new Row(new Widget[]
            {
                new Text("GRAND TOTAL", PdfTheme.Style(11, FontFace.Bold, Rgba.White, letterSpacing: 0.5)),
                new Text(money(sale.Total), PdfTheme.Style(13, FontFace.Bold, PdfTheme.GoldLight)),
            }, MainAlign.SpaceBetween, CrossAlign.Center),
        });
        // Returns add the returned amount and a NET TOTAL band, both from BillReturns, between the
        // grand total and the paid line.
        if (returns.Any)
        {
            // A4 shows the returned total too: Total → − Returned → Net Total
            // → Paid → Balance.
            lines.Add(Amount("Returned  (−)", "− " + money(returns.Returned),
                PdfTheme.Danger, bold: true));
            lines.Add(new Box
            {
                Color = PdfTheme.GreenSoft,
                Padding = EdgeInsets.Symmetric(horizontal: 12, vertical: 8),
                Child = new Row(new Widget[]
                {
                    new Text("NET TOTAL", PdfTheme.Style(10.5, FontFace.Bold, PdfTheme.Green, letterSpacing: 0.5)),
                    new Text(money(returns.NetTotal(sale)), PdfTheme.Style(12, FontFace.Bold, PdfTheme.Green)),
                }, MainAlign.SpaceBetween, CrossAlign.Center),
            });
        }
        // A hairline separates the computed totals from the payment lines.
        lines.Add(Rule());
        lines.Add(Amount("Amount Paid", money(sale.PaidAmount), PdfTheme.Success, bold: true));
        // The bill balance line appears only when sale.Balance is positive.
        if (sale.Balance > 0m)
        {
            lines.Add(Amount("This Bill Balance", money(sale.Balance),
                PdfTheme.Danger, bold: true, background: PdfTheme.DangerSoft));
        }

        // A supplier balance lists Previous, This Bill (the total with a leading "- "), Paid and
        // NEW BALANCE. It ends with a standing line from SaleReceipt.SupplierStanding that has an
        // empty value. A null balances adds neither section.
        if (balances is { ForSupplier: true })
        {
            lines.Add(Rule());
            lines.Add(Amount("Previous Balance", money(balances.Previous), PdfTheme.InkMuted));
            lines.Add(Amount("This Bill", "- " + money(sale.Total), PdfTheme.InkMuted));
            lines.Add(Amount("Paid", money(sale.PaidAmount), PdfTheme.InkMuted));
            lines.Add(Amount("NEW BALANCE", money(balances.Current),
                PdfTheme.Danger, bold: true, background: PdfTheme.DangerSoft));
            lines.Add(Amount(Receipts.SaleReceipt.SupplierStanding(balances.Current, money), "", PdfTheme.InkMuted));
        }
        else if (balances != null)
        {
            lines.Add(Rule());
            lines.Add(Amount("Previous Balance", money(balances.Previous), PdfTheme.InkMuted));
            lines.Add(Amount("TOTAL BALANCE", money(balances.Current),
                PdfTheme.Danger, bold: true, background: PdfTheme.DangerSoft));
        }
        // Change shows only when paid exceeds a positive total. A 950 total with 1000 paid shows
        // 50, and a zero-total sale never shows change.
        if (sale.PaidAmount > sale.Total && sale.Total > 0m)
        {
            lines.Add(Amount("Change Returned", money(sale.PaidAmount - sale.Total), PdfTheme.Blue));
        }

        // The fixed 215 width is the non-flex partner of the notes column in Build's bottom row.
        return new Box
        {
            Width = 215,
            BorderColor = PdfTheme.Hairline,
            Radius = 4,
            Child = new Column(lines, CrossAlign.Stretch),
        };
    }

    /// <summary>
    /// The label sits on the left in muted ink and the value on the right. The value is bold only
    /// when bold is set and uses Ink unless valueColor is given. Callers pass background only for
    /// the red balance bands.
    /// </summary>
    internal static Widget Amount(string label, string value, Rgba? valueColor = null, bool bold = false,
        Rgba? background = null) =>
        new Box
        {
            Color = background,
            Padding = EdgeInsets.Symmetric(horizontal: 12, vertical: 6),
            Child = new Row(new Widget[]
            {
                new Text(label, PdfTheme.Style(9.5, FontFace.Regular, PdfTheme.InkMuted)),
                new Text(value, PdfTheme.Style(9.5, bold ? FontFace.Bold : FontFace.Regular,
                    valueColor ?? PdfTheme.Ink)),
            }, MainAlign.SpaceBetween, CrossAlign.Center),
        };

    /// <summary>
    /// A 0.6-high hairline box used as a horizontal divider.
    /// </summary>
    internal static Widget Rule() => new Box { Height = 0.6, Color = PdfTheme.Hairline };
}
