using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Documents;

/// <summary>Shared report-document vocabulary, alongside PdfTheme: the letterhead header, the page template,
/// and the small reusable cells/stats the management reports all draw from (so five reports don't restate them).</summary>
public static class ReportParts
{
    /// Letterhead for a report: shop name + address line · centered document title · optional subtitle · rule, on a
    /// deep-green bar. Printed on every page.
    public static Widget DocHeader( ShopProfile shop, byte[]? logo, string title, string? subtitle, DateTime now )
    {
        // Fails fast, since the shop fields are read straight away to build the header.
        ArgumentNullException.ThrowIfNull( shop );
        var rows = new List<Widget> { PdfTheme.Letterhead( logo, shop.ReportName, title, subtitle,
            [ new Text( "Generated: " + DocText.DateTime( now ), PdfTheme.Style( 7.5, FontFace.Regular, PdfTheme.OnGreenSoft ), TextAlign.Left ) ] ) };
        // address and phone live in the green bar's second line; the eyebrow carries the date
        if ( shop.Address.Length > 0 || shop.Phone.Length > 0 )
        {
            // The parts are collected first so the separator appears only when both address and
            // phone are present. An empty field is skipped rather than leaving a dangling "Tel: "
            // or separator.
            var parts = new List<string>();
            if ( shop.Address.Length > 0 ) parts.Add( shop.Address );
            if ( shop.Phone.Length > 0 ) parts.Add( "Tel: " + shop.Phone );
            // This second bar is added only when there is something to show, so a shop with no
            // address and no phone gets just the letterhead.
            rows.Add( new Box
            {
                Color = PdfTheme.GreenDark,
                Padding = EdgeInsets.Symmetric( 26, 5 ),
                Child = new Text( string.Join( "   ·   ", parts ), PdfTheme.Style( 8, FontFace.Regular, PdfTheme.OnGreenSoft ), TextAlign.Left )
            } );
        }
        // Keeps a fixed space between the header and the page body on every page.
        rows.Add( new Gap( 12, 0 ) );
        return new Column( rows );
    }

    /// The standard report page: letterhead above every page, the printed-by/pagination footer below it.
    public static PrintDocument Document( string title, string? subtitle, ShopProfile shop, byte[]? logo,
        DateTime now, double marginMm, IReadOnlyList<Widget> body, string? jobTitle = null )
    {
        // A4 in PostScript points at 72 per inch: 210 mm × 72 / 25.4 ≈ 595.28 wide and 297 mm ≈
        // 841.89 tall. The header lambda ignores its page argument and reuses the same `now`, so
        // every page shows the same generated time.
        var template = new PageTemplate
        {
            Width  = 595.2755905511812,
            Height = 841.8897637795277,
            Margin = EdgeInsets.All( Units.Mm( marginMm ) ),
            Header = _ => DocHeader( shop, logo, title, subtitle, now ),
            Footer = page => PdfTheme.Footer( page )
        };
        // The job title falls back to "title - subtitle", or to the title alone when there is no
        // subtitle.
        return Paginator.Pages( jobTitle ?? (subtitle is null ? title : title + " - " + subtitle), PaperKind.A4, template, body );
    }

    /// A padded cell for report table rows and totals rows.
    public static Widget Cell( string text, Rgba? color = null, bool bold = false, TextAlign align = TextAlign.Left, double size = 9 )
        => new Pad( EdgeInsets.Symmetric( 5, 4 ),
            new Text( text, PdfTheme.Style( size, bold ? FontFace.SemiBold : FontFace.Regular, color ?? PdfTheme.Ink ), align ) );

    /// A sales-style summary cell: a small green-tinted box with an uppercase label above a bold value. Set red
    /// when the value is a warning (stockouts, unsold inventory, due payables).
    public static Widget SummaryCell( string label, string value, bool red = false ) => new Box
        {
            Padding = EdgeInsets.Symmetric( 10, 9 ),
            Color = red ? PdfTheme.DangerSoft : PdfTheme.GreenSoft,
            Radius = 5,
            BorderColor = red ? PdfTheme.Danger : PdfTheme.GreenLight,
            BorderWidth = 0.6,
            Child = new Column(
            [
                new Text( label.ToUpperInvariant(), PdfTheme.Style( 7, FontFace.SemiBold, red ? PdfTheme.Danger : PdfTheme.Green, 0.4 ), TextAlign.Center ),
                new Gap( 4 ),
                new Text( value, PdfTheme.Style( 12, FontFace.Bold, red ? PdfTheme.Danger : PdfTheme.Ink ), TextAlign.Center )
            ] )
        };

    /// A ledger summary tile: a fixed-height cell whose label and value are each sized to FIT THE COLUMN, so a
    /// long label ("Customer's Advance") or a fat figure ("৳1,234,567.89") shrinks rather than overflowing into
    /// the neighbouring tile and overlapping it. Tiles still line up because the cell height is pinned — the Flex
    /// row no longer stretches it to the tallest line, and each tile sits at the same y regardless of its content.
    public static Widget LedgerStat( string label, string value, Rgba color ) => new Flex( new Box
        {
            Height = 44,
            Padding = EdgeInsets.Symmetric( 8, 6 ),
            BorderColor = PdfTheme.Hairline, Radius = 4, Color = PdfTheme.Grey50,
            Align = Alignment.CenterLeft,
            Child = new Column(
            [
                new FitText( label, PdfTheme.Style( 7, FontFace.Regular, PdfTheme.InkMuted, 0.3 ), TextAlign.Left, 5 ),
                new Gap( 2 ),
                new FitText( value, PdfTheme.Style( 12, FontFace.Bold, color ), TextAlign.Left, 6 )
            ], CrossAlign.Start )
        }, 1, true );       // flex the rounded width down too, so the run of tiles ends at the right margin

    /// A row of equal-width card widgets separated by `gap` points — for the metric-card rows on cards/summaries.
    public static Widget CardRow( IEnumerable<Widget> cards, double gap )
    {
        var parts = new List<Widget>();
        foreach ( var card in cards )
        {
            // The gap goes only between cards: three cards give two gaps, one card gives none, and
            // an empty sequence gives an empty Row.
            if ( parts.Count > 0 ) parts.Add( new Gap( 0, gap ) );
            // A card that is already a Flex is kept as it is, so a LedgerStat keeps its own flex
            // settings instead of being wrapped twice; anything else gets flex 1, so the cards
            // share the width equally.
            parts.Add( card is Flex ? card : new Flex( card, 1, true ) );
        }
        return new Row( parts, MainAlign.Start, CrossAlign.Center );
    }
}
