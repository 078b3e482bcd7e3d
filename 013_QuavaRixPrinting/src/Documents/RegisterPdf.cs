/*
 * Builds an A4 portrait register report as a paginated PDF. Build sets up a page template whose
 * header and footer callbacks draw the shop chrome and page numbering. It then fills a list of
 * body widgets from the document's summary boxes, sections, empty-state text and optional
 * declaration, and passes the list to Paginator. Each section becomes an optional heading coloured
 * by its tone, followed by a table. The table's widths, font sizes, alignment and bolding come
 * from a preset looked up by the section's exact column titles, with an even-width fallback. Tone
 * strings set cell text colours and row backgrounds, and quantities joined by " + " wrap onto a
 * new line when they are too wide.
 */
using QuavaRix.Printing.Layout;
using QuavaRix.Domain.Reports;

namespace QuavaRix.Printing.Documents;

/// <summary>Register PDF. A4 portrait.</summary>
public static class RegisterPdf
{
    /// <summary>
    /// Fixed-width serial column that starts every preset below, and also the fallback layout
    /// whenever a section's first title is "#".
    /// </summary>
    private static readonly Col Serial = new(ColumnWidth.Fixed(20), 8.5, false, TextAlign.Center);

    /// <summary>
    /// Static initializers run in textual order, so this table must stay below Serial or its arrays
    /// would hold null. Keys are the column titles joined with "|" exactly as Table joins them,
    /// compared ordinally, so any change in a title's wording, order or case misses the preset and
    /// gets the fallback. Entries are positional, one Col per title: the first two keys differ only
    /// by Expiry and Qty swapping places, and their settings swap with them.
    /// </summary>
    private static readonly Dictionary<string, Col[]> Columns = new(StringComparer.Ordinal)
    {
        ["#|Product Name|Technical Name|Company|Reg. No.|Batch No.|Qty|Expiry|Status"] =
        [
            Serial, new(ColumnWidth.Flex(2.3), 8, true), new(ColumnWidth.Flex(1.9), 7.5), new(ColumnWidth.Flex(1.6), 7.5),
            new(ColumnWidth.Flex(1.3), 7.5), new(ColumnWidth.Flex(1.2), 7.5), new(ColumnWidth.Flex(1.3), 8, true, TextAlign.Center),
            new(ColumnWidth.Flex(1.2), 7.5, false, TextAlign.Center, BoldWhenToned: true), new(ColumnWidth.Flex(1), 7, true, TextAlign.Center),
        ],
        ["#|Product Name|Technical Name|Company|Reg. No.|Batch No.|Expiry|Qty|Status"] =
        [
            Serial, new(ColumnWidth.Flex(2.4), 8, true), new(ColumnWidth.Flex(1.7), 7.5), new(ColumnWidth.Flex(1.6), 7.5),
            new(ColumnWidth.Flex(1.4), 7.5), new(ColumnWidth.Flex(1.4), 8, true), new(ColumnWidth.Flex(1.2), 7.5, false, TextAlign.Center, BoldWhenToned: true),
            new(ColumnWidth.Flex(1.4), 8, true, TextAlign.Center), new(ColumnWidth.Flex(1), 7, true, TextAlign.Center),
        ],
        ["#|Product|Technical Name|Company|Reg. No.|Batch No.|Expiry Date|Unit|Qty"] =
        [
            Serial, new(ColumnWidth.Flex(2.5), 8, true), new(ColumnWidth.Flex(2), 7.5), new(ColumnWidth.Flex(1.5), 7.5),
            new(ColumnWidth.Flex(1.2), 7), new(ColumnWidth.Flex(1.2), 8.5, true), new(ColumnWidth.Flex(1), 8.5, true),
            new(ColumnWidth.Flex(0.9), 8.5, false, TextAlign.Center), new(ColumnWidth.Flex(1), 8.5, true, TextAlign.Center),
        ],
        ["#|Invoice #|Date & Time|Customer|Phone|Products Sold|Qty|Type"] =
        [
            Serial, new(ColumnWidth.Flex(1.5), 7.5, true), new(ColumnWidth.Flex(1.7), 7, false, TextAlign.Center),
            new(ColumnWidth.Flex(1.8), 7.5, true), new(ColumnWidth.Flex(1.3), 7.5), new(ColumnWidth.Flex(2.2), 7),
            new(ColumnWidth.Flex(1.6), 7.5, true, TextAlign.Center), new(ColumnWidth.Flex(1), 7, false, TextAlign.Center),
        ],
        ["#|Date|Supplier|Bill No.|Product|Pack Size|Batch No.|Expiry|Qty"] =
        [
            Serial, new(ColumnWidth.Flex(1.2), 7.5, false, TextAlign.Center), new(ColumnWidth.Flex(1.7), 7.5, true),
            new(ColumnWidth.Flex(1.5), 7.5), new(ColumnWidth.Flex(2.1), 7.5, true), new(ColumnWidth.Flex(1.3), 7.5),
            new(ColumnWidth.Flex(1.4), 7.5), new(ColumnWidth.Flex(1.2), 7.5, false, TextAlign.Center, BoldWhenToned: true),
            new(ColumnWidth.Flex(1.5), 8, true, TextAlign.Center),
        ],
        ["#|Company / Manufacturer|Products|Batches|Total Qty"] =
        [
            Serial, new(ColumnWidth.Flex(2.5), 8.5, true), new(ColumnWidth.Flex(1), 8.5, false, TextAlign.Center),
            new(ColumnWidth.Flex(1), 8.5, false, TextAlign.Center), new(ColumnWidth.Flex(2.5), 8.5, true, TextAlign.Center),
        ],
        ["#|Product|Technical Name|Reg. No.|Batch No.|Unit|Qty|Expiry"] =
        [
            Serial, new(ColumnWidth.Flex(2.5), 8, true), new(ColumnWidth.Flex(2), 7.5), new(ColumnWidth.Flex(1.2), 7.5),
            new(ColumnWidth.Flex(1.2), 8, true), new(ColumnWidth.Flex(0.9), 8.5, false, TextAlign.Center),
            new(ColumnWidth.Flex(1), 8.5, true, TextAlign.Center), new(ColumnWidth.Flex(1), 8.5, false, TextAlign.Center, BoldWhenToned: true),
        ],
        ["#|Invoice #|Time|Customer|Phone|Type|Total|Paid|Balance"] =
        [
            Serial, new(ColumnWidth.Flex(1.4), 7.5, true), new(ColumnWidth.Flex(0.9), 7.5), new(ColumnWidth.Flex(1.6), 7.5, true),
            new(ColumnWidth.Flex(1.4), 7.5), new(ColumnWidth.Flex(0.8), 7, false, TextAlign.Center, BrandGreen: true),
            new(ColumnWidth.Flex(1), 8.5, true, TextAlign.Right), new(ColumnWidth.Flex(0.9), 8.5, false, TextAlign.Right, BrandGreen: true),
            new(ColumnWidth.Flex(1), 8.5, false, TextAlign.Right, BoldWhenToned: true),
        ],
        ["#|Product Name|Qty Sold|Amount"] =
        [
            Serial, new(ColumnWidth.Flex(4), 8.5, true), new(ColumnWidth.Flex(2), 8.5, false, TextAlign.Center),
            new(ColumnWidth.Flex(1.5), 8.5, true, TextAlign.Right),
        ],
    };

    /// <summary>
    /// The declaration text is read only when HasDeclaration is set; logo may be null and goes
    /// straight to LogoMark.
    /// </summary>
    public static PrintDocument Build(RegisterDocument document, RegisterHeader header, string declaration, byte[]? logo)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(header);
        // Only the exact, case-sensitive title "DAILY SALES REPORT" gets a 16 mm margin; every
        // other title gets 12 mm.
        var size = document.Title == "DAILY SALES REPORT" ? 16.0 : 12.0;
        // The header callback ignores its page argument, so the same chrome is drawn on every
        // page, while Footer uses the page info for numbering.
        var template = new PageTemplate
        {
            Width = Units.A4Width,
            Height = Units.A4Height,
            Margin = EdgeInsets.All(Units.Mm(size)),
            Header = _ => Chrome(document, header, logo),
            Footer = Footer,
        };
        var body = new List<Widget>();
        // The summary row and its trailing gap are added only when at least one box exists;
        // SummaryBox wraps each box in Flex.
        if (document.Summary.Count > 0)
        {
            body.Add(new Row(document.Summary.Select(SummaryBox).ToList(), MainAlign.Start, CrossAlign.Start));
            body.Add(new Gap(12, 0));
        }
        for (var s = 0; s < document.Sections.Count; s++)
        {
            var section = document.Sections[s];
            // For this exact title a sub-heading goes in before the second section (index 1), so
            // it never appears when there are fewer than two sections.
            if (document.Title == "COMPANY-WISE STOCK REPORT" && s == 1)
            {
                body.Add(new Gap(16, 0));
                body.Add(new Text("DETAILED BREAKDOWN BY COMPANY", PdfTheme.Style(10, FontFace.Bold, PdfTheme.Green)));
                body.Add(new Gap(8, 0));
            }
            // The index and total count let SectionWidgets skip the gap before the first green
            // heading and the gap after the last red section.
            body.AddRange(SectionWidgets(section, s, document.Sections.Count));
        }
        // The empty-state message is appended after any sections rather than replacing them, and
        // it shows whenever EmptyText is not null.
        if (document.EmptyText is not null)
        {
            body.Add(new Box { Align = Alignment.Center, Child = new Text(document.EmptyText, PdfTheme.Style(12, FontFace.Bold, Green2E7D32)) });
        }
        if (document.HasDeclaration)
        {
            body.Add(new Gap(14, 0));
            body.Add(Declaration(declaration));
        }
        // The paginator splits the flat widget list across pages of the template and uses the
        // title for the document.
        return Paginator.Pages(document.Title, PaperKind.A4, template, body);
    }

    /// <summary>
    /// Yields widgets lazily. headerColor starts as theme green, and only a red, amber or blue
    /// heading changes it before the table header row uses it. Every case requires a non-null
    /// Heading, so a tone without a heading, or a tone not listed, adds no heading and keeps the
    /// green table header.
    /// </summary>
    private static IEnumerable<Widget> SectionWidgets(RegisterSection section, int index, int count)
    {
        var headerColor = PdfTheme.Green;
        switch (section.HeadingTone)
        {
            // Red and amber share one boxed style and differ only in the danger or warning colour
            // pair.
            case "red" when section.Heading is not null:
            case "amber" when section.Heading is not null:
                var red = section.HeadingTone == "red";
                headerColor = red ? PdfTheme.Danger : PdfTheme.Warning;
                yield return new Box
                {
                    Margin = EdgeInsets.Only(bottom: 6),
                    Padding = EdgeInsets.Symmetric(10, 6),
                    Color = red ? PdfTheme.DangerSoft : PdfTheme.WarningSoft,
                    Radius = 4,
                    BorderColor = headerColor,
                    Child = new Text(section.Heading, PdfTheme.Style(11, FontFace.Bold, headerColor)),
                };
                break;
            // The heading sits left and HeadingDetail sits right through SpaceBetween; a null
            // detail is drawn as empty text.
            case "blue" when section.Heading is not null:
                headerColor = PdfTheme.Blue;
                yield return new Box
                {
                    Margin = EdgeInsets.Only(top: 8, bottom: 4),
                    Padding = EdgeInsets.Symmetric(10, 5),
                    Color = BlueBand,
                    BorderColor = PdfTheme.Blue,
                    Radius = 3,
                    Child = new Row([
                        new Text(section.Heading, PdfTheme.Style(10, FontFace.Bold, PdfTheme.Blue)),
                        new Text(section.HeadingDetail ?? string.Empty, PdfTheme.Style(9, color: Grey700)),
                    ], MainAlign.SpaceBetween, CrossAlign.Center),
                };
                break;
            case "green" when section.Heading is not null:
                // The gap appears only from the second section on, so the first green heading sits
                // flush under the summary.
                if (index > 0)
                {
                    yield return new Gap(14, 0);
                }
                yield return new Text(section.Heading, PdfTheme.Style(10, FontFace.Bold, PdfTheme.Green));
                yield return new Gap(6, 0);
                break;
        }
        yield return Table(section, headerColor);
        // This checks only the tone, not Heading, so a red section without a heading still gets
        // the trailing gap unless it is the last section.
        if (section.HeadingTone == "red" && index < count - 1)
        {
            yield return new Gap(14, 0);
        }
    }

    /// <summary>
    /// Produces a header row in headerColor, one row per section row, and an optional total row,
    /// all sharing the same column settings.
    /// </summary>
    private static Table Table(RegisterSection section, Rgba headerColor)
    {
        var key = string.Join("|", section.Columns);
        // Fallback example: titles ["#","Name","Qty"] with no preset give Serial, Flex(1),
        // Flex(1); if the first title is not "#", every column is Flex(1).
        var cols = Columns.TryGetValue(key, out var known)
            ? known
            : section.Columns.Select((_, i) => i == 0 && section.Columns[0] == "#" ? Serial : new Col(ColumnWidth.Flex(1))).ToArray();
        var rows = new List<TableRow>
        {
            new(section.Columns.Select(c => (Widget)new Pad(EdgeInsets.Symmetric(4, 6), new Text(c, PdfTheme.Style(8, FontFace.SemiBold, Rgba.White)))).ToList(), headerColor),
        };
        foreach (var row in section.Rows)
        {
            // The cell index is clamped to the last column, so extra cells reuse its style: a
            // fifth cell against four Cols is styled with cols[3].
            rows.Add(new TableRow(row.Cells.Select((cell, i) => Cell(cell, cols[Math.Min(i, cols.Length - 1)])).ToList(), RowColor(row.Tone)));
        }
        if (section.Total is { } total)
        {
            // Total cells have no tone, so they draw in default ink on the soft green background;
            // any non-empty text is bold, which leaves blank cells regular.
            rows.Add(new TableRow(total.Select((text, i) =>
            {
                var col = cols[Math.Min(i, cols.Length - 1)];
                // The second column is forced left so the total's label reads left-aligned,
                // whatever its preset alignment; every other column keeps its own.
                return C(text, 8.5, text.Length > 0, i == 1 ? TextAlign.Left : col.Align);
            }).ToList(), PdfTheme.GreenSoft));
        }
        // Widths come from cols, so the table has one width per Col whatever the row lengths, and
        // every border is drawn 0.5 thick in Grey300.
        return new Table(cols.Select(c => c.Width).ToList(), rows, TableBorder.All, Grey300, 0.5);
    }

    /// <summary>
    /// Text is bold when the column is always bold, or when the column is BoldWhenToned and the
    /// cell has any tone except "muted". For example, a red-toned Expiry cell renders bold in
    /// Danger, while a muted one stays regular in InkFaint.
    /// </summary>
    private static Widget Cell(RegisterCell cell, Col col)
    {
        var toned = cell.Tone is not null;
        var bold = col.Bold || (col.BoldWhenToned && toned && cell.Tone != "muted");
        // Green cells use the theme green only in BrandGreen columns and Green2E7D32 elsewhere; a
        // null or unknown tone yields null, which C turns into default ink.
        var color = cell.Tone switch
        {
            "red" => (Rgba?)PdfTheme.Danger,
            "amber" => PdfTheme.Warning,
            "green" => col.BrandGreen ? PdfTheme.Green : Green2E7D32,
            "blue" => PdfTheme.Blue,
            "muted" => PdfTheme.InkFaint,
            _ => null,
        };
        return C(cell.Text, col.Size, bold, col.Align, color);
    }

    /// <summary>
    /// Every body and total cell passes through here, so all of them get the same padding and the "
    /// + " wrapping of UnitsText; bold maps to SemiBold.
    /// </summary>
    private static Widget C(string text, double size, bool bold, TextAlign align, Rgba? color = null)
    {
        return new Pad(EdgeInsets.Symmetric(4, 3.5), new UnitsText(text, PdfTheme.Style(size, bold ? FontFace.SemiBold : FontFace.Regular, color ?? PdfTheme.Ink), align));
    }

    /// <summary>
    /// "orange" and "zebra" exist only as row tones, and Cell has no colour for them; a null or
    /// unknown tone gives a white row.
    /// </summary>
    private static Rgba RowColor(string? tone) => tone switch
    {
        "red" => PdfTheme.DangerSoft,
        "amber" => PdfTheme.WarningSoft,
        "orange" => OutOfStock,
        "zebra" => Zebra,
        _ => Rgba.White,
    };

    /// <summary>
    /// Red and amber are matched explicitly, and any other tone, including null, falls back to the
    /// green pair. The box has a fixed height, so value and label use FitText to stay inside it.
    /// </summary>
    private static Widget SummaryBox(SummaryBox box)
    {
        var (accent, soft) = box.Tone switch
        {
            "red" => (PdfTheme.Danger, PdfTheme.DangerSoft),
            "amber" => (PdfTheme.Warning, PdfTheme.WarningSoft),
            _ => (PdfTheme.Green, PdfTheme.GreenSoft),
        };
        return new Flex(new Box
        {
            Height = 46,
            Padding = EdgeInsets.Symmetric(6, 7),
            Margin = EdgeInsets.Symmetric(2.5, 0),
            Color = soft,
            Radius = 4,
            BorderColor = accent,
            BorderWidth = 0.7,
            Align = Alignment.Center,
            Child = new Column([
                new FitText(box.Value, PdfTheme.Style(13.5, FontFace.Bold, accent), TextAlign.Center, 6),
                new Gap(2, 0),
                new FitText(box.Label, PdfTheme.Style(6.8, FontFace.Medium, PdfTheme.InkMuted), TextAlign.Center, 5),
            ]),
        });
    }

    /// <summary>
    /// The left column shows the shop name plus address, phones, NTN and dealer licence, each only
    /// when not null. The right column shows the title, optional period and subtitle, then the
    /// generated stamp.
    /// </summary>
    private static Widget Chrome(RegisterDocument document, RegisterHeader header, byte[]? logo)
    {
        var lines = new List<Widget> { new Text(header.ShopName, PdfTheme.Style(14, FontFace.Bold, PdfTheme.Green)) };
        if (header.Address is not null) lines.Add(new Text(header.Address, PdfTheme.Style(7.5, color: PdfTheme.InkMuted)));
        if (header.Phones is not null) lines.Add(new Text(header.Phones, PdfTheme.Style(7.5, color: PdfTheme.InkMuted)));
        if (header.Ntn is not null) lines.Add(new Text(header.Ntn, PdfTheme.Style(7.5, color: PdfTheme.InkFaint)));
        if (header.DealerLicence is not null)
        {
            lines.Add(new Box
            {
                Margin = EdgeInsets.Only(top: 3),
                Padding = EdgeInsets.Symmetric(6, 3),
                Color = PdfTheme.GreenSoft,
                BorderColor = PdfTheme.GreenLight,
                Radius = 3,
                Child = new Text(header.DealerLicence, PdfTheme.Style(7.5, FontFace.SemiBold, PdfTheme.Green)),
            });
        }
        var right = new List<Widget>
        {
            new Text(document.Title, PdfTheme.Style(14, FontFace.Bold, PdfTheme.Ink, 0.5)),
        };
        if (document.Period is not null) right.Add(new Text(document.Period, PdfTheme.Style(8.5, color: PdfTheme.InkMuted)));
        if (document.Subtitle is not null) right.Add(new Text(document.Subtitle, PdfTheme.Style(8, color: PdfTheme.InkFaint)));
        right.Add(new Gap(3, 0));
        right.Add(new Text(header.Generated, PdfTheme.Style(7, color: PdfTheme.InkFaint)));
        // The header stacks a gradient band, the logo and text row, and a divider made of a gold
        // rule followed by a green line that fills the remaining width.
        return new Column([
            new Box
            {
                // A box with only a height and a gradient acts as a full-width coloured strip.
                Height = 6,
                Gradient = [PdfTheme.GreenDark, PdfTheme.Green, PdfTheme.Gold],
                GradientDirection = GradientDirection.LeftToRight,
            },
            new Gap(10, 0),
            new Row([
                PdfTheme.LogoMark(logo, 40, header.LogoInitial),
                new Gap(0, 10),
                new Flex(new Column(lines, CrossAlign.Start)),
                new Column(right, CrossAlign.End),
            ], MainAlign.Start, CrossAlign.Start),
            new Gap(8, 0),
            new Row([
                PdfTheme.GoldRule(40, 2.4),
                new Gap(0, 6),
                new Flex(new Box { Height = 1, Color = PdfTheme.Green }),
            ], MainAlign.Start, CrossAlign.Center),
            new Gap(6, 0),
        ]);
    }

    /// <summary>
    /// Three items are spread with SpaceBetween: the branding text, the signature box and the page
    /// label from RegisterFooter.Page, using this page's number and the total count.
    /// </summary>
    private static Widget Footer(PageInfo page)
    {
        return new Column([
            new Box { Height = 0.8, Color = PdfTheme.Hairline },
            new Gap(4, 0),
            new Row([
                new Row([
                    PdfTheme.GoldRule(12, 2),
                    new Gap(0, 6),
                    new Text("QuavaRix  ·  quavarix.example", PdfTheme.Style(7, FontFace.Medium, PdfTheme.InkMuted)),
                ], MainAlign.Start, CrossAlign.Center),
                new Box
                {
                    Padding = EdgeInsets.Symmetric(8, 3),
                    BorderColor = PdfTheme.Hairline,
                    Radius = 3,
                    Child = new Text("Dealer Signature: ______________________", PdfTheme.Style(7, color: PdfTheme.InkMuted)),
                },
                new Text(RegisterFooter.Page(page.Number, page.Count), PdfTheme.Style(7, color: PdfTheme.InkFaint)),
            ], MainAlign.SpaceBetween, CrossAlign.Center),
        ]);
    }

    /// <summary>
    /// Renders the caller's declaration text in a bordered box, followed by two signature slots
    /// side by side.
    /// </summary>
    private static Widget Declaration(string text)
    {
        // Each slot puts 26 units of blank space above a hairline, which leaves room to sign, and
        // puts its label under the line; Flex lets the two slots share the row around the 40-unit
        // gap.
        Widget Slot(string label) => new Flex(new Column([
            new Gap(26, 0),
            new Box { Height = 0.8, Color = PdfTheme.Hairline },
            new Gap(3, 0),
            new Text(label, PdfTheme.Style(7.5, FontFace.SemiBold, PdfTheme.InkMuted)),
        ]));
        return new Box
        {
            Padding = new EdgeInsets(12, 10, 12, 12),
            BorderColor = PdfTheme.Hairline,
            Radius = 3,
            Child = new Column([
                new Text("DECLARATION", PdfTheme.Style(7, FontFace.SemiBold, PdfTheme.InkMuted, 1)),
                new Gap(4, 0),
                new Text(text, PdfTheme.Style(8, color: PdfTheme.Ink)),
                new Row([Slot("Dealer / Authorised Signature"), new Gap(0, 40), Slot("Date & Shop Stamp")], MainAlign.Start, CrossAlign.Center),
            ]),
        };
    }

    /// <summary>
    /// These colours are read only inside methods that run after static initialization, so their
    /// position after Columns does not matter.
    /// </summary>
    private static readonly Rgba Green2E7D32 = Rgba.Hex("#2E7D32");
    private static readonly Rgba Zebra = Rgba.Hex("#FAFAFA");
    private static readonly Rgba OutOfStock = Rgba.Hex("#FFF3E0");
    private static readonly Rgba BlueBand = Rgba.Hex("#E3F2FD");
    private static readonly Rgba Grey300 = Rgba.Hex("#E0E0E0");
    private static readonly Rgba Grey700 = Rgba.Hex("#616161");

    /// <summary>
    /// Per-column style: font size, always-bold, alignment, bold only when a cell has a non-muted
    /// tone, and whether green cells use the theme green.
    /// </summary>
    private sealed record Col(
        ColumnWidth Width,
        double Size = 8.5,
        bool Bold = false,
        TextAlign Align = TextAlign.Left,
        bool BoldWhenToned = false,
        bool BrandGreen = false);

    /// <summary>Text that breaks a composed quantity at its " + " seam onto a new line when the whole string does not fit the column width.</summary>
    private sealed class UnitsText(string text, TextStyle style, TextAlign align) : Widget
    {
        /// <summary>
        /// The exact seam, spaces included; "2+3" or "2 +3" is never split.
        /// </summary>
        private const string Plus = " + ";
        /// <summary>
        /// Wraps Text and changes only the string it lays out.
        /// </summary>
        public override Laid Layout(Constraints constraints)
        {
            // Measures only when the seam is present, using the same style the text will render
            // with. If the text is wider than the column's maximum width, every seam becomes a
            // newline followed by "+ ", so "2 Box + 5 Pcs" becomes "2 Box" above "+ 5 Pcs".
            var shown = text.Contains(Plus, StringComparison.Ordinal)
                && PrintFonts.Measure(text, style) > constraints.MaxWidth
                ? text.Replace(Plus, "\n+ ", StringComparison.Ordinal)
                : text;
            return new Text(shown, style, align).Layout(constraints);
        }
    }
}
