using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Documents;

/// <summary>
/// The shared visual language of the premium PDF documents — the points the
/// thermal <see cref="Theme"/> deliberately does not define.
///
/// <para>
/// <strong>Two canvases, one identity.</strong> A receipt is a strip of
/// paper around 80mm wide. An A4 or A5 document has the page itself as its
/// canvas: it carries the logo, a green letterhead, gold accents and a white
/// body — the same identity, laid out for a sheet of paper rather than for a
/// till roll. Everything here serves that second canvas.
/// </para>
///
/// <para>
/// Every measurement is in device-independent points, which PDFsharp uses
/// directly, so the same function renders identically at any scale.
/// </para>
///
/// <para>
/// <strong>Typography.</strong> The sizes and weights below are the premium
/// type scale. <see cref="Style"/> is an escape hatch for one-off
/// <em>intentional</em> sizes only.
/// </para>
/// </summary>
public static class PdfTheme
{
    // ── Colour ───────────────────────────────────────────────────────────
    //
    // The same palette the thermal Theme speaks, written out here rather than
    // shared.

    /// <summary>A1 · Brand core — the green of the letterhead and table headers.</summary>
    public static readonly Rgba Green = Rgba.Hex("#15532A");

    /// <summary>A2 · Gradient top / highlight.</summary>
    public static readonly Rgba GreenLight = Rgba.Hex("#2D8050");

    /// <summary>A3 · Gradient bottom / deep accent.</summary>
    public static readonly Rgba GreenDark = Rgba.Hex("#0A3019");

    /// <summary>A4 · Soft fill for positive / on-brand facts.</summary>
    public static readonly Rgba GreenSoft = Rgba.Hex("#E8F5EE");

    /// <summary>B1 · Wordmark accent · gold rule · accent numerals.</summary>
    public static readonly Rgba Gold = Rgba.Hex("#C8890A");

    /// <summary>B2 · Document title accent in the letterhead.</summary>
    public static readonly Rgba GoldLight = Rgba.Hex("#F5C430");

    /// <summary>B3 · Soft fill for value-of-stock / custom facts.</summary>
    public static readonly Rgba GoldSoft = Rgba.Hex("#FEF7E0");

    /// <summary>C1 · Informational fact colour.</summary>
    public static readonly Rgba Blue = Rgba.Hex("#0369A1");

    /// <summary>C2 · Soft fill for informational facts.</summary>
    public static readonly Rgba BlueSoft = Rgba.Hex("#E0F2FE");

    /// <summary>D1 · Success / on-track colour.</summary>
    public static readonly Rgba Success = Rgba.Hex("#16A34A");

    /// <summary>D2 · Soft fill for success / on-track facts.</summary>
    public static readonly Rgba SuccessSoft = Rgba.Hex("#DCFCE7");

    /// <summary>D3 · Warning / expiring colour.</summary>
    public static readonly Rgba Warning = Rgba.Hex("#D97706");

    /// <summary>D4 · Soft fill for warning facts.</summary>
    public static readonly Rgba WarningSoft = Rgba.Hex("#FEF3C7");

    /// <summary>D5 · Danger / loss colour.</summary>
    public static readonly Rgba Danger = Rgba.Hex("#DC2626");

    /// <summary>D6 · Soft fill for danger facts.</summary>
    public static readonly Rgba DangerSoft = Rgba.Hex("#FEE2E2");

    /// <summary>E1 · Primary ink of deep body text.</summary>
    public static readonly Rgba Ink = Rgba.Hex("#111D17");

    /// <summary>E2 · Secondary ink of captions and labels.</summary>
    public static readonly Rgba InkMuted = Rgba.Hex("#4B6A58");

    /// <summary>E4 · Tertiary ink of faint meta text.</summary>
    public static readonly Rgba InkFaint = Rgba.Hex("#8AAD9A");

    /// <summary>E3 · The hairline rule colour.</summary>
    public static readonly Rgba Hairline = Rgba.Hex("#D9E9E1");

    /// <summary>F2 · The surface-tint card fill.</summary>
    public static readonly Rgba SurfaceTint = Rgba.Hex("#F4F8F5");

    /// <summary>F1 · Cool panel fill.</summary>
    public static readonly Rgba Grey50 = Rgba.Hex("#FAFBFA");

    /// <summary>F3 · Card border.</summary>
    public static readonly Rgba Grey200 = Rgba.Hex("#EEF2EF");

    /// <summary>On-green secondary text.</summary>
    public static readonly Rgba OnGreenSoft = Rgba.Hex("#C8E6C9");

    /// <summary>On-green tertiary text.</summary>
    public static readonly Rgba OnGreenFaint = Rgba.Hex("#A5D6A7");

    /// <summary>D7 · Shadow tint — logo lift.</summary>
    public static readonly Rgba Shadow = Rgba.Hex("#00000022");

    /// <summary>
    /// Reporting exception only: an otherwise unnamed <strong>intentional</strong> text
    /// size and weight, for the one-off working sizes the fixed tokens do not cover.
    /// </summary>
    public static TextStyle Style(
        double size,
        FontFace face = FontFace.Regular,
        Rgba? color = null,
        double letterSpacing = 0) => new(size, face, color ?? Rgba.Black, letterSpacing);

    /// <summary>The short gold rule under every section or panel title.</summary>
    public static Widget GoldRule(double width = 46, double thickness = 2.4) => new Box
    {
        Width = width,
        Height = thickness,
        Color = Gold,
        Radius = thickness,
    };

    // ── Logo ─────────────────────────────────────────────────────────────

    /// <summary>
    /// The round brand mark of the documents — the given logo inside a white
    /// ring when there is one, otherwise the initial on a white disc.
    /// </summary>
    public static Widget LogoMark(byte[]? logo, double size = 46, string initial = "A")
    {
        // Only null falls back to the initial. An empty array still takes the image path, so
        // callers should pass null when no image is available.
        if (logo != null)
        {
            // The padding is 14% of the size on each side, so a 46pt mark leaves a logo area of
            // about 33pt (46 − 2 × 6.44). That gap keeps the white ring visible around the image.
            return new Box
            {
                Width = size,
                Height = size,
                Circle = true,
                Color = Rgba.White,
                Shadow = Shadow,
                Padding = EdgeInsets.All(size * 0.14),
                Child = new ImageBox(logo),
            };
        }

        // Without a logo, the initial is set at 45% of the disc, which is about 20.7pt on the
        // default 46pt mark. It is Bold and in the brand Green so that it reads on white. This
        // branch draws no shadow.
        return new Box
        {
            Width = size,
            Height = size,
            Circle = true,
            Color = Rgba.White,
            Align = Alignment.Center,
            Child = new Text(
                initial,
                Style(size * 0.45, FontFace.Bold, Green)),
        };
    }

    /// <summary>Mark initial when no uploaded logo is available.</summary>
    public static string Initial(string shopName) =>
        !string.IsNullOrEmpty(shopName)
            ? shopName[..1].ToUpperInvariant()
            : "A";

    // ── Letterhead ───────────────────────────────────────────────────────

    /// <summary>
    /// The full-width letterhead band A4/A5 documents open with: the round
    /// logo mark, the shop name over the document type, with an optional
    /// column at the right for a document number and date.
    /// </summary>
    public static Widget Letterhead(
        byte[]? logo,
        string shopName,
        string documentTitle,
        string? subtitle = null,
        IReadOnlyList<Widget>? trailing = null)
    {
        // The shop name and document title are upper-cased with the invariant culture, so the
        // result does not depend on the machine's locale. Letter spacing makes up for the tighter
        // look of capitals.
        var left = new List<Widget>
        {
            new Text(
                shopName.ToUpperInvariant(),
                Style(16, FontFace.Bold, Rgba.White, letterSpacing: 0.4)),
            new Gap(3),
            new Row(
            [
                GoldRule(width: 22, thickness: 2),
                new Gap(width: 8),
                new Text(
                    documentTitle.ToUpperInvariant(),
                    Style(9.5, FontFace.SemiBold, GoldLight, letterSpacing: 1.2)),
            ], MainAlign.Start, CrossAlign.Center),
        };
        // The subtitle line and its 2pt gap are added only when subtitle is non-null, so an empty
        // string still adds both.
        if (subtitle != null)
        {
            left.Add(new Gap(2));
            left.Add(new Text(
                subtitle,
                Style(8, FontFace.Regular, Rgba.White, letterSpacing: 0.2)));
        }

        // The name column is a filling Flex, so it takes whatever width is left after the 46pt
        // logo, the gaps and the trailing column. That lets long shop names and the right column
        // share the band.
        var children = new List<Widget>
        {
            LogoMark(logo, 46, Initial(shopName)),
            new Gap(width: 14),
            new Flex(new Column(left, CrossAlign.Start), 1, tight: true),
        };
        // The trailing column and its 12pt gap appear only when trailing is non-null. An empty
        // list still adds the gap and an empty column.
        if (trailing != null)
        {
            children.Add(new Gap(width: 12));
            children.Add(new Column(trailing, CrossAlign.End));
        }

        // The gradient runs through three stops, from highlight to core to deep. The letterhead
        // text is white and gold, so it depends on this dark fill to stay readable.
        return new Box
        {
            Gradient = [GreenLight, Green, GreenDark],
            Padding = EdgeInsets.Symmetric(26, 18),
            Child = new Row(children, MainAlign.Start, CrossAlign.Center),
        };
    }

    // ── Footer ───────────────────────────────────────────────────────────

    /// <summary>
    /// The band printed at the foot of every A4/A5 page: a hairline rule, the
    /// brand line on the left and the document note — or the page count — on
    /// the right.
    /// </summary>
    public static Widget Footer(PageInfo page, string? note = null)
        => new Column(
        [
            new Box { Height = 0.8, Color = Hairline },
            new Gap(height: 8),
            new Row(
            [
                new Row(
                [
                    GoldRule(width: 14, thickness: 2),
                    new Gap(width: 6),
                    new Text(
                        "QuavaRix",
                        Style(7.5, FontFace.Medium, InkMuted)),
                ], MainAlign.Start, CrossAlign.Center),
                new Text(
                    note ?? $"Page {page.Number} of {page.Count}   ·   vendor.example",
                    Style(7.5, FontFace.Regular, InkFaint)),
            ], MainAlign.SpaceBetween, CrossAlign.Center),
        ], CrossAlign.Stretch);

    // ── Figure panels ────────────────────────────────────────────────────

    /// <summary>
    /// One labelled figure in a soft pastel panel — a small label over a bold
    /// value.
    /// </summary>
    public static Widget StatTile(string label, string value, Rgba color, Rgba background)
        => new Box
        {
            Padding = EdgeInsets.Symmetric(12, 10),
            Color = background,
            Radius = 6,
            BorderColor = color,
            BorderWidth = 0.6,
            Child = new Column(
            [
                new Text(
                    label.ToUpperInvariant(),
                    Style(7, FontFace.SemiBold, color, letterSpacing: 0.6)),
                new Gap(height: 4),
                new Text(value, Style(13.5, FontFace.Bold, Ink)),
            ], CrossAlign.Start),
        };

    /// <summary>Section heading used inside documents — title, gold rule, gap.</summary>
    public static Widget SectionTitle(string text, Rgba? color = null)
        => new Column(
        [
            new Text(text, Style(11.5, FontFace.Bold, color ?? Ink)),
            new Gap(height: 4),
            GoldRule(),
            new Gap(height: 10),
        ], CrossAlign.Start);

    /// <summary>
    /// A table header row on the brand green. When
    /// <paramref name="aligns"/> is omitted, columns left-align.
    /// </summary>
    public static TableRow TableHeaderRow(
        IReadOnlyList<string> headers,
        IReadOnlyList<Alignment>? aligns = null)
        => new(
            headers
                .Select((h, i) => (Widget)new Box
                {
                    // Each header cell is a Box with its own padding and alignment, so the green
                    // row fill from the TableRow shows behind every cell. When aligns is given it
                    // is indexed by header position, so it needs at least as many entries as there
                    // are headers.
                    Padding = EdgeInsets.Symmetric(8, 7),
                    Align = aligns?[i] ?? Alignment.CenterLeft,
                    Child = new Text(
                        h,
                        Style(8, FontFace.SemiBold, Rgba.White, letterSpacing: 0.3)),
                })
                .ToList(),
            Green);
}
