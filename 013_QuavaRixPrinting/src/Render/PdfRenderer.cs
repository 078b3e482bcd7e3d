using QuavaRix.Printing.Layout;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace QuavaRix.Printing.Render;

/// <summary>
/// Renders the layout's <see cref="PrintDocument"/> model to PDF. Every page
/// is drawn from the model as vector type (Poppins, via
/// <see cref="PoppinsFontResolver"/>), images, shapes and gradients. Every
/// dimension is in points.
/// </summary>
public static class PdfRenderer
{
    // One Unicode-encoded options instance shared by every font of every document.
    private static readonly XPdfFontOptions FontOptions = new(PdfFontEncoding.Unicode);

    public static byte[] Render(PrintDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Must run before any XFont is created, since fonts are resolved through the global
        // resolver.
        PoppinsFontResolver.Install();

        using var pdf = new PdfDocument();
        pdf.Info.Title = document.Title;
        pdf.Info.Creator = "QuavaRix";

        // Fonts are cached per face and size for one document only; each call starts fresh.
        var fonts = new Dictionary<(FontFace Face, double Size), XFont>();
        // Keyed by the data array's identity: pages that share one image
        // array share one converted XImage.
        var images = new Dictionary<byte[], XImage>(ReferenceEqualityComparer.Instance);
        // Images are disposed even when drawing or saving throws, and only after pdf.Save has
        // written them.
        try
        {
            foreach (var page in document.Pages)
            {
                var pdfPage = pdf.AddPage();
                pdfPage.Width = XUnit.FromPoint(page.Width);
                pdfPage.Height = XUnit.FromPoint(page.Height);
                using var gfx = XGraphics.FromPdfPage(pdfPage);
                foreach (var op in page.Ops)
                    Draw(gfx, op, fonts, images);
            }
            // Save must happen before the document is disposed at the end of the using scope.
            using var stream = new MemoryStream();
            pdf.Save(stream);
            return stream.ToArray();
        }
        finally
        {
            foreach (var image in images.Values)
                image.Dispose();
        }
    }

    private static void Draw(
        XGraphics gfx,
        DrawOp op,
        Dictionary<(FontFace Face, double Size), XFont> fonts,
        Dictionary<byte[], XImage> images)
    {
        switch (op)
        {
            case TextOp t:
                DrawText(gfx, t, fonts);
                break;
            case RectOp r:
                DrawRect(gfx, r);
                break;
            case GradientOp g:
                DrawGradient(gfx, g);
                break;
            case EllipseOp e:
                // A zero or negative stroke width means no outline, even when a stroke colour is
                // set.
                var strokePen = e.Stroke is { } stroke && e.StrokeWidth > 0
                    ? new XPen(Color(stroke), e.StrokeWidth)
                    : null;
                var fillBrush = e.Fill is { } fill ? new XSolidBrush(Color(fill)) : null;
                // Both pen and brush may be null; then nothing is drawn.
                if (strokePen is not null || fillBrush is not null)
                    gfx.DrawEllipse(strokePen, fillBrush, e.X, e.Y, e.W, e.H);
                break;
            case LineOp l:
                gfx.DrawLine(new XPen(Color(l.Color), l.Width), l.X1, l.Y1, l.X2, l.Y2);
                break;
            case ImageOp i:
                // Identity lookup: two equal byte arrays with different identities are converted
                // twice.
                if (!images.TryGetValue(i.Data, out var image))
                {
                    // The converted image is shared per data array and
                    // released in Render's finally.
                    image = XImage.FromStream(new MemoryStream(i.Data, writable: false));
                    images[i.Data] = image;
                }
                gfx.DrawImage(image, i.X, i.Y, i.W, i.H);
                break;
        }
    }

    private static void DrawText(XGraphics gfx, TextOp t, Dictionary<(FontFace, double), XFont> fonts)
    {
        var key = (t.Style.Face, t.Style.Size);
        if (!fonts.TryGetValue(key, out var font))
        {
            var (family, style) = PoppinsFontResolver.FamilyFor(t.Style.Face);
            font = new XFont(family, t.Style.Size, style, FontOptions);
            fonts[key] = font;
        }
        var brush = new XSolidBrush(Color(t.Style.Ink));
        // Zero spacing draws the whole run in one call, keeping the font's own kerning.
        if (t.Style.LetterSpacing == 0)
        {
            gfx.DrawString(t.Text, font, brush, t.X, t.Baseline, XStringFormats.BaseLineLeft);
            return;
        }
        // Letter-spacing by hand: per-glyph DrawString, advancing by the
        // font's own advance plus the spacing.
        var metrics = PrintFonts.For(t.Style.Face);
        var cursor = t.X;
        foreach (var ch in t.Text)
        {
            // Spaces are not drawn but still advance the cursor.
            if (ch != ' ')
                gfx.DrawString(ch.ToString(), font, brush, cursor, t.Baseline, XStringFormats.BaseLineLeft);
            // Example: AdvanceEm 0.6, size 10, spacing 0.5 moves the cursor 6.5 points per glyph.
            cursor += metrics.AdvanceEm(ch) * t.Style.Size + t.Style.LetterSpacing;
        }
    }

    private static void DrawRect(XGraphics gfx, RectOp r)
    {
        var pen = r.Stroke is { } stroke && r.StrokeWidth > 0
            ? new XPen(Color(stroke), r.StrokeWidth)
            : null;
        var brush = r.Fill is { } fill ? new XSolidBrush(Color(fill)) : null;
        if (r.Radius > 0)
        {
            // The corner radius is capped at half the shorter side, then doubled to the diameter
            // PdfSharp expects; e.g. radius 8 on a 10-high box gives 10.
            var d = 2 * Math.Min(r.Radius, Math.Min(r.W, r.H) / 2);
            if (pen is null)
                gfx.DrawRoundedRectangle(brush, r.X, r.Y, r.W, r.H, d, d);
            else if (brush is null)
                gfx.DrawRoundedRectangle(pen, r.X, r.Y, r.W, r.H, d, d);
            else
                gfx.DrawRoundedRectangle(pen, brush, r.X, r.Y, r.W, r.H, d, d);
            return;
        }
        if (pen is null)
            gfx.DrawRectangle(brush, r.X, r.Y, r.W, r.H);
        else if (brush is null)
            gfx.DrawRectangle(pen, r.X, r.Y, r.W, r.H);
        else
            gfx.DrawRectangle(pen, brush, r.X, r.Y, r.W, r.H);
    }

    /// <summary>
    /// A linear gradient fill, banded: the rect is cut into one convex slice
    /// per pair of neighbouring stops along the gradient axis, each clipped
    /// with exact half-plane cuts and filled by its own two-stop
    /// <see cref="XLinearGradientBrush"/>. Neighbouring slices overlap
    /// slightly so no seams show between them.
    /// </summary>
    private static void DrawGradient(XGraphics gfx, GradientOp g)
    {
        // A single colour needs no bands; an empty colour list throws on the indexer.
        if (g.Colors.Count == 1)
        {
            gfx.DrawRectangle(new XSolidBrush(Color(g.Colors[0])), g.X, g.Y, g.W, g.H);
            return;
        }

        var rect = new[]
        {
            new XPoint(g.X, g.Y),
            new XPoint(g.X + g.W, g.Y),
            new XPoint(g.X + g.W, g.Y + g.H),
            new XPoint(g.X, g.Y + g.H),
        };
        var dx = g.X1 - g.X0;
        var dy = g.Y1 - g.Y0;
        var length2 = dx * dx + dy * dy;
        // Coincident start and end handles give no axis, so the first colour fills the rect.
        if (length2 <= 0)
        {
            gfx.DrawRectangle(new XSolidBrush(Color(g.Colors[0])), g.X, g.Y, g.W, g.H);
            return;
        }

        // Stops are spread evenly: n colours give n-1 bands, each covering 1/(n-1) of the axis.
        int slices = g.Colors.Count - 1;
        // Converts roughly 0.6 points of overlap into axis fraction, e.g. a 120-point axis gives
        // 0.005.
        var overlap = 0.6 / Math.Sqrt(length2);
        for (int i = 0; i < slices; i++)
        {
            var t0 = i / (double)slices;
            var t1 = (i + 1) / (double)slices;
            IReadOnlyList<XPoint> polygon = rect;
            // The first and last bands are not clipped on their outer side, so they extend to the
            // rect edges beyond the handles.
            if (i > 0)
                polygon = Clip(polygon, g, dx, dy, length2, t0 - overlap, keepAbove: true);
            if (i < slices - 1)
                polygon = Clip(polygon, g, dx, dy, length2, t1 + overlap, keepAbove: false);
            // A band that lies entirely outside the rect clips to fewer than three points and is
            // skipped.
            if (polygon.Count < 3)
                continue;
            var start = new XPoint(g.X0 + dx * t0, g.Y0 + dy * t0);
            var end = new XPoint(g.X0 + dx * t1, g.Y0 + dy * t1);
            var brush = new XLinearGradientBrush(start, end, Color(g.Colors[i]), Color(g.Colors[i + 1]));
            gfx.DrawPolygon(brush, polygon.ToArray(), XFillMode.Winding);
        }
    }

    /// <summary>
    /// Sutherland–Hodgman against the half-plane proj(p) ≥ t (keepAbove) or
    /// ≤ t, where proj measures position along the gradient axis as a
    /// fraction (0 at the start handle, 1 at the end).
    /// </summary>
    private static List<XPoint> Clip(
        IReadOnlyList<XPoint> polygon,
        GradientOp g,
        double dx, double dy, double length2,
        double t,
        bool keepAbove)
    {
        // Projection onto the axis as a fraction: 0 at (X0,Y0), 1 at (X1,Y1), outside 0..1 beyond
        // the handles.
        double Param(XPoint p) => ((p.X - g.X0) * dx + (p.Y - g.Y0) * dy) / length2;
        bool Inside(XPoint p) => keepAbove ? Param(p) >= t : Param(p) <= t;

        var output = new List<XPoint>();
        for (int i = 0; i < polygon.Count; i++)
        {
            var current = polygon[i];
            var next = polygon[(i + 1) % polygon.Count];
            var inCurrent = Inside(current);
            var inNext = Inside(next);
            if (inCurrent)
                output.Add(current);
            // An edge crossing the cut adds its intersection; ta differs from tb here, so the
            // division is defined.
            if (inCurrent != inNext)
            {
                var ta = Param(current);
                var tb = Param(next);
                var fraction = (t - ta) / (tb - ta);
                output.Add(new XPoint(
                    current.X + (next.X - current.X) * fraction,
                    current.Y + (next.Y - current.Y) * fraction));
            }
        }
        return output;
    }

    /// <summary>
    /// PdfSharp takes alpha first; Rgba stores it separately.
    /// </summary>
    private static XColor Color(Rgba c) => XColor.FromArgb(c.A, c.R, c.G, c.B);
}

/// <summary>
/// Registers the bundled Poppins faces with PdfSharp under private logical
/// family names, one per weight (regular/bold, medium, semi-bold), each
/// resolved to its own font bytes so PdfSharp never synthesises a weight.
/// Any other family is handed on to the resolver installed before this one.
/// </summary>
internal sealed class PoppinsFontResolver : IFontResolver, IFontResolverMarker
{
    // Internal logical face names — never shown in any UI.
    public const string Family = "QuavaRix Poppins";
    public const string MediumFamily = "QuavaRix Poppins Medium";
    public const string SemiBoldFamily = "QuavaRix Poppins SemiBold";

    /// <summary>
    /// Guards the process-wide resolver slot, which every render shares.
    /// </summary>
    private static readonly Lock Gate = new();
    private static PoppinsFontResolver? _installed;
    private readonly IFontResolver? _previous;

    // Face names are this prefix plus the FontFace member name.
    private const string FacePrefix = "QuavaRix.Poppins.";

    private PoppinsFontResolver(IFontResolver? previous) => _previous = previous;

    // Installs the resolver in the global slot once, wrapping whatever
    // resolver was installed already. The lock keeps two concurrent first
    // callers from installing two resolver instances.
    public static void Install()
    {
        using var _ = Gate.EnterScope();
        // Reinstalls if another component has since replaced the global resolver, wrapping that
        // one instead.
        if (_installed is not null && ReferenceEquals(GlobalFontSettings.FontResolver, _installed))
            return;
        // The previous resolver is kept so other families still resolve through it.
        _installed = new PoppinsFontResolver(GlobalFontSettings.FontResolver);
        GlobalFontSettings.FontResolver = _installed;
    }

    /// <summary>
    /// The face's (private family name, style) under this resolver — so
    /// PdfRenderer creates the same XFont this resolver will find in
    /// ResolveTypeface.
    /// </summary>
    public static (string Family, XFontStyleEx Style) FamilyFor(FontFace face) => face switch
    {
        FontFace.Bold => (Family, XFontStyleEx.Bold),
        FontFace.SemiBold => (SemiBoldFamily, XFontStyleEx.Regular),
        FontFace.Medium => (MediumFamily, XFontStyleEx.Regular),
        _ => (Family, XFontStyleEx.Regular),
    };

    /// <summary>
    /// Only the regular family honours bold; the medium and semi-bold families ignore bold and
    /// italic, and italic is never synthesised here.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        familyName switch
        {
            Family => new FontResolverInfo(bold ? FacePrefix + nameof(FontFace.Bold) : FacePrefix + nameof(FontFace.Regular)),
            MediumFamily => new FontResolverInfo(FacePrefix + nameof(FontFace.Medium)),
            SemiBoldFamily => new FontResolverInfo(FacePrefix + nameof(FontFace.SemiBold)),
            _ => _previous?.ResolveTypeface(familyName, bold, italic),
        };

    /// <summary>
    /// Face names come from ResolveTypeface above, so parsing them back yields exactly the FontFace
    /// that was chosen.
    /// </summary>
    public byte[]? GetFont(string faceName)
    {
        // Parse the face name back to its FontFace and take the bytes from
        // PrintFonts; anything else goes to the previous resolver.
        if (faceName.StartsWith(FacePrefix, StringComparison.Ordinal)
            && Enum.TryParse<FontFace>(faceName.AsSpan(FacePrefix.Length), out var face))
        {
            // Enum.TryParse also accepts numeric text, so a name like the prefix plus "1" would
            // parse too.
            return PrintFonts.Data(face);
        }
        return _previous?.GetFont(faceName);
    }
}
