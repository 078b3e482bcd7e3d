/*
 * Builds a paginated A4 statement for one account from a BankStatement, with a letterhead, four
 * summary tiles, an entries table, a closing-balance bar and a footnote. Build gathers these
 * widgets in order and hands them, with a page template, to Paginator.Pages. Entries and Cell lay
 * out the table, Details and Amount turn each transaction into text, and ClosingBar colours the
 * final total by its sign. Each row's balance is the transaction's own BalanceAfter and is not
 * recomputed here.
 */
using QuavaRix.Core;
using QuavaRix.Domain.Banking;
using QuavaRix.Printing.Layout;
using static QuavaRix.Printing.Layout.Factory;

namespace QuavaRix.Printing.Documents;

/// <summary>
/// A bank account's (or wallet's) activity — the balance brought forward, then each entry
/// in order with the balance running through it, and the closing balance. Used for a
/// wallet, a bank account, and for one account over a date range alike.
/// </summary>
public static class BankStatementPdf
{
    public const string Rupees = "Rs.";
    public const string DocumentTitle = "Account Statement";

    public static PrintDocument Build(BankStatement statement, string shopName, byte[]? logo, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(statement);
        var account = statement.Account;
        var rows = statement.Entries.Reverse().ToList();   // oldest first, so the balance column reads down

        // "All entries" appears only when both ends are null; a missing From reads "Start" and a
        // missing To reads "Today", so a From-only statement shows the From date followed by
        // "Today".
        var period = statement.From is null && statement.To is null
            ? "All entries"
            : $"{(statement.From is null ? "Start" : DocText.LongDate(statement.From.Value))}  —  {(statement.To is null ? "Today" : DocText.LongDate(statement.To.Value))}";

        var closing = statement.Closing;

        // The width and height are A4 in points (210 × 297 mm at 72 points per inch). Page 1 gets
        // no running header because the letterhead fills its top; later pages repeat the bank and
        // title with "(continued)".
        var template = new PageTemplate
        {
            Width = 595.2755905511812,
            Height = 841.8897637795277,
            Margin = new EdgeInsets(26, 0, 26, 24),
            Header = page => page.Number == 1
                ? null
                : Pad(EdgeInsets.Only(0, 18, 0, 12), Row(
                    Text($"{account.BankName} — {account.AccountTitle}",
                        PdfTheme.Style(9, FontFace.SemiBold, PdfTheme.Ink)),
                    Text($"{DocumentTitle} (continued)", PdfTheme.Style(8, color: PdfTheme.InkFaint)),
                    main: MainAlign.SpaceBetween, cross: CrossAlign.Center)),
            Footer = page => PdfTheme.Footer(page),
        };

        // Flex factor 1 on each of the four tiles makes them share the row's width equally, and
        // every tile shows its amount with the Rs. symbol.
        Widget Tile(string label, decimal value, Rgba color, Rgba bg)
            => new Flex(PdfTheme.StatTile(label, Amount(value, true), color, bg), 1, true);
        var headerRight = new List<Widget>
        {
            Text(account.BankName.ToUpperInvariant(), PdfTheme.Style(11, FontFace.Bold, Rgba.White, letterSpacing: 0.4)),
            Gap(2),
            Text(account.AccountTitle, PdfTheme.Style(8, color: Rgba.White)),
        };
        // The account number and the gap before it are added only when there is a number, so an
        // empty value leaves no blank line.
        if (!string.IsNullOrEmpty(account.AccountNumber))
        {
            headerRight.Add(Gap(2));
            headerRight.Add(Text(account.AccountNumber, PdfTheme.Style(8, FontFace.Medium, PdfTheme.GoldLight, letterSpacing: 0.8)));
        }

        var children = new List<Widget>
        {
            new Box { Margin = EdgeInsets.Only(-26, 0, -26, 0), Child = PdfTheme.Letterhead(logo, shopName, DocumentTitle, period, headerRight) },
            Gap(18),
            Row(Tile("Opening Balance", statement.Opening, PdfTheme.Blue, PdfTheme.BlueSoft),
                Gap(0, 10),
                Tile("Money In", statement.MoneyIn, PdfTheme.Success, PdfTheme.SuccessSoft),
                Gap(0, 10),
                Tile("Money Out", statement.MoneyOut, PdfTheme.Danger, PdfTheme.DangerSoft),
                Gap(0, 10),
                Tile("Closing Balance", closing, closing < 0 ? PdfTheme.Danger : PdfTheme.Green, closing < 0 ? PdfTheme.DangerSoft : PdfTheme.GreenSoft)),
            Gap(20),
            PdfTheme.SectionTitle("Entries"),
        };

        // With no entries, a placeholder replaces the whole table, so the opening-balance row is
        // not shown either. The opening figure still appears in its tile.
        if (rows.Count == 0)
        {
            children.Add(new Box
            {
                Padding = EdgeInsets.Symmetric(0, 26),
                Align = Alignment.Center,
                Color = PdfTheme.SurfaceTint,
                Radius = 6,
                Child = Text("No entries in this period", PdfTheme.Style(9.5, color: PdfTheme.InkFaint)),
            });
        }
        else
        {
            // now is passed through so that rows with no date still print one.
            children.Add(Entries(rows, statement.Opening, now));
        }

        children.Add(Gap(16));
        children.Add(ClosingBar(closing));
        children.Add(Gap(14));
        children.Add(Text($"Prepared from entries recorded in QuavaRix on {DocText.LongDate(now)}. Wallets and bank accounts are kept separately from sales and purchases — these figures are the ones entered here.",
            PdfTheme.Style(7.5, color: PdfTheme.InkFaint)));

        return Paginator.Pages(DocumentTitle, PaperKind.A4, template, children);
    }

    /// <summary>A Rs. amount in the app's own grouped, two-decimal form.</summary>
    public static string Amount(decimal value, bool withSymbol = false)
        => (withSymbol ? $"{Rupees} " : string.Empty) + LegacyFormatters.Number(value);

    /// <summary>What a row is carrying — its category and notes, or a honest fallback.</summary>
    public static string Details(BankTransaction t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Null or empty category and notes are dropped. Category "Fuel" with empty notes gives
        // "Fuel", and both present are joined with " · ". With neither, the label falls back to
        // the direction of the money.
        var parts = new[] { t.Category, t.Notes }.Where(s => !string.IsNullOrEmpty(s)).ToArray();
        return parts.Length > 0 ? string.Join(" · ", parts) : t.IsIn ? "Money In" : "Money Out";
    }

    private static Table Entries(IReadOnlyList<BankTransaction> rows, decimal opening, DateTime now)
    {
        var NumAlign = Alignment.CenterRight;
        // The header row and the tinted opening row each carry six cells to match the six column
        // widths below. The opening row fills only the Details and Balance cells.
        var body = new List<TableRow>
        {
            PdfTheme.TableHeaderRow(
                new[] { "Date", "Details", "Reference", "In", "Out", "Balance" },
                new[] { Alignment.CenterLeft, Alignment.CenterLeft, Alignment.CenterLeft, NumAlign, NumAlign, NumAlign }),
            new(new Widget[]
            {
                Cell("", bold: true),
                Cell("Opening Balance", bold: true),
                Cell(""),
                Cell(""),
                Cell(""),
                Cell(Amount(opening, true), bold: true, align: NumAlign),
            }, PdfTheme.SurfaceTint),
        };

        foreach (var t in rows)
        {
            // An amount lands in In or Out according to IsIn and IsOut; a row with neither flag
            // shows blank in both. Balance prints BalanceAfter without the symbol.
            body.Add(new TableRow(new Widget[]
            {
                Cell(DocText.Date(t.TxnDateValue ?? now)),
                Cell(Details(t)),
                Cell(t.Reference ?? string.Empty, PdfTheme.InkMuted),
                Cell(t.IsIn ? Amount(t.Amount) : string.Empty, PdfTheme.Success, bold: t.IsIn, align: NumAlign),
                Cell(t.IsOut ? Amount(t.Amount) : string.Empty, PdfTheme.Danger, bold: t.IsOut, align: NumAlign),
                Cell(Amount(t.BalanceAfter), bold: true, align: NumAlign),
            }));
        }

        // The flex weights add up to 11.9, so Details gets about 3.4/11.9, roughly 29% of the
        // width. Changing the number of columns means changing the header, the opening row and
        // each entry row as well.
        return new Table(
            new[]
            {
                ColumnWidth.Flex(1.5),
                ColumnWidth.Flex(3.4),
                ColumnWidth.Flex(1.6),
                ColumnWidth.Flex(1.7),
                ColumnWidth.Flex(1.7),
                ColumnWidth.Flex(2.0),
            },
            body, TableBorder.HorizontalInsideAndBottom, PdfTheme.Hairline, 0.6);
    }

    /// <summary>
    /// The text is right-aligned whenever the alignment's X is positive, as with CenterRight for
    /// the money columns. By default a cell is left-aligned, regular weight and Ink coloured.
    /// </summary>
    private static Widget Cell(string text, Rgba? color = null, bool bold = false, Alignment? align = null)
        => new Box
        {
            Padding = EdgeInsets.Symmetric(8, 6),
            Align = align ?? Alignment.CenterLeft,
            Child = Text(text, PdfTheme.Style(8.5,
                bold ? FontFace.SemiBold : FontFace.Regular,
                color ?? PdfTheme.Ink), (align ?? Alignment.CenterLeft).X > 0 ? TextAlign.Right : TextAlign.Left),
        };

    private static Widget ClosingBar(decimal closing)
    {
        // Negative closing balances get the danger colour and the "(OVERDRAWN)" label. A zero
        // balance counts as not overdrawn.
        var colour = closing < 0 ? PdfTheme.Danger : PdfTheme.Green;
        return new Box
        {
            Padding = EdgeInsets.Symmetric(16, 13),
            Color = closing < 0 ? PdfTheme.DangerSoft : PdfTheme.GreenSoft,
            Radius = 7,
            BorderColor = colour,
            BorderWidth = 0.7,
            Child = Row(
                Text(closing < 0 ? "CLOSING BALANCE (OVERDRAWN)" : "CLOSING BALANCE",
                    PdfTheme.Style(9, FontFace.SemiBold, colour, letterSpacing: 0.8)),
                Text(Amount(closing, true), PdfTheme.Style(15, FontFace.Bold, colour)),
                main: MainAlign.SpaceBetween, cross: CrossAlign.Center),
        };
    }
}
