using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Render;

/// <summary>
/// Renders a finished <see cref="PageModel"/> with WPF itself: as a visual, as a paginator for
/// printing, or as PNG bytes. Pages are laid out in points and scaled onto each surface.
/// Text that needs shaping is drawn through <see cref="WpfComplexText"/>; everything else is
/// drawn as glyph runs from the embedded font faces.
/// </summary>
public static class WpfRenderer
{
    /// <summary>WPF's device-independent unit is 1/96 inch; PDF points are 1/72. All vector work happens in points × this.</summary>
    public const double DipPerPoint = 96d / 72d;

    public static DrawingVisual Visual(PageModel page, double scale = DipPerPoint)
    {
        ArgumentNullException.ThrowIfNull(page);
        var visual = new DrawingVisual();
        using var dc = visual.RenderOpen();
        // Ops are in points; this scale maps them onto the surface, e.g. 96/72 for DIPs or dpi/72
        // for pixels.
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, page.Width, page.Height));
        // Images are cached by array identity, not content, so an op that reuses the same byte
        // array decodes once per page.
        var images = new Dictionary<byte[], BitmapSource>(ReferenceEqualityComparer.Instance);
        foreach (var op in page.Ops)
        {
            Draw(dc, op, images);
        }
        dc.Pop();
        return visual;
    }

    /// <summary>
    /// A paginator over the document's pages, each drawn by <see cref="Visual"/> at
    /// <see cref="DipPerPoint"/>.
    /// </summary>
    public static DocumentPaginator Paginator(PrintDocument document) => new ModelPaginator(document);

    /// <summary>
    /// The page as PNG bytes at the given resolution, rendered on an STA thread.
    /// </summary>
    public static byte[] Png(PageModel page, double dpi = 150) => Sta.Run(() =>
    {
        // At 150 dpi a 612-point-wide page becomes 612 × 150 / 72 = 1275 pixels, rounded up.
        var scale = dpi / 72d;
        var visual = Visual(page, scale);
        var width = (int)Math.Ceiling(page.Width * scale);
        var height = (int)Math.Ceiling(page.Height * scale);
        // 96 dpi makes one DIP one pixel, so the scale chosen above alone sets the pixel size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    });

    private sealed class ModelPaginator : DocumentPaginator
    {
        private readonly PrintDocument _document;
        private Size _pageSize;

        public ModelPaginator(PrintDocument document)
        {
            _document = document;
            // With no pages the default size is US Letter in DIPs (816 × 1056); otherwise the
            // first page sets it.
            _pageSize = _document.Pages.Count == 0
                ? new Size(8.5 * 96, 11 * 96)
                : new Size(_document.Pages[0].Width * DipPerPoint, _document.Pages[0].Height * DipPerPoint);
        }

        public override bool IsPageCountValid => true;

        public override int PageCount => _document.Pages.Count;

        public override Size PageSize
        {
            get => _pageSize;
            set => _pageSize = value;
        }

        public override IDocumentPaginatorSource? Source => null;

        public override DocumentPage GetPage(int pageNumber)
        {
            // Out-of-range page numbers return the Missing page instead of throwing.
            if (pageNumber < 0 || pageNumber >= _document.Pages.Count)
            {
                return DocumentPage.Missing;
            }
            var model = _document.Pages[pageNumber];
            // Each page uses its own size, so pages of different sizes print at their own
            // dimensions.
            var size = new Size(model.Width * DipPerPoint, model.Height * DipPerPoint);
            return new DocumentPage(Visual(model, DipPerPoint), size, new Rect(size), new Rect(size));
        }
    }

    private static readonly ConcurrentDictionary<FontFace, GlyphTypeface> Typefaces = new();

    private static void Draw(DrawingContext dc, DrawOp op, Dictionary<byte[], BitmapSource> images)
    {
        switch (op)
        {
            case TextOp t:
                DrawText(dc, t);
                break;
            case RectOp r:
            {
                var pen = r.Stroke is { } s && r.StrokeWidth > 0 ? new Pen(Brush(s), r.StrokeWidth) : null;
                var fill = r.Fill is { } f ? Brush(f) : null;
                // Radius is capped at half the shorter side so the corners never overlap.
                var radius = Math.Min(r.Radius, Math.Min(r.W, r.H) / 2);
                dc.DrawRoundedRectangle(fill, pen, new Rect(r.X, r.Y, Math.Max(0, r.W), Math.Max(0, r.H)), radius, radius);
                break;
            }
            case GradientOp g:
            {
                var stops = new GradientStopCollection();
                for (var i = 0; i < g.Colors.Count; i++)
                {
                    // Stops are spread evenly from 0 to 1; a single color sits at offset 0.
                    stops.Add(new GradientStop(Color(g.Colors[i]), g.Colors.Count == 1 ? 0 : (double)i / (g.Colors.Count - 1)));
                }
                // Absolute mapping makes the gradient points page coordinates rather than
                // fractions of the rectangle.
                var brush = new LinearGradientBrush(stops, new Point(g.X0, g.Y0), new Point(g.X1, g.Y1)) { MappingMode = BrushMappingMode.Absolute };
                brush.Freeze();
                dc.DrawRectangle(brush, null, new Rect(g.X, g.Y, g.W, g.H));
                break;
            }
            case EllipseOp e:
            {
                var pen = e.Stroke is { } s && e.StrokeWidth > 0 ? new Pen(Brush(s), e.StrokeWidth) : null;
                dc.DrawEllipse(e.Fill is { } f ? Brush(f) : null, pen, new Point(e.X + e.W / 2, e.Y + e.H / 2), e.W / 2, e.H / 2);
                break;
            }
            case LineOp l:
                dc.DrawLine(new Pen(Brush(l.Color), l.Width), new Point(l.X1, l.Y1), new Point(l.X2, l.Y2));
                break;
            case ImageOp img:
            {
                if (!images.TryGetValue(img.Data, out var source))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the bitmap does not
                    // depend on the stream afterwards and can be frozen.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = new MemoryStream(img.Data, writable: false);
                    bitmap.EndInit();
                    bitmap.Freeze();
                    images[img.Data] = source = bitmap;
                }
                dc.DrawImage(source, new Rect(img.X, img.Y, img.W, img.H));
                break;
            }
        }
    }

    private static void DrawText(DrawingContext dc, TextOp t)
    {
        if (PrintFonts.NeedsShaping(t.Text))
        {
            WpfComplexText.Draw(dc, t, Brush(t.Style.Ink));
            return;
        }

        var metrics = PrintFonts.For(t.Style.Face);
        var (typeface, group) = Typeface(t.Style.Face);
        // Glyph indices come from the face actually loaded, which may be the Latin fallback, while
        // advances keep the requested face's metrics so layout widths stay unchanged.
        var family = PrintFonts.For(group);

        var indices = new ushort[t.Text.Length];
        var advances = new double[t.Text.Length];
        var clusters = new ushort[t.Text.Length];
        for (var i = 0; i < t.Text.Length; i++)
        {
            indices[i] = family.GlyphIndex(t.Text[i]);
            // Advance in points is the em advance times size plus letter spacing, e.g. 0.5 em at
            // 10 pt with 0.2 spacing gives 5.2.
            advances[i] = metrics.AdvanceEm(t.Text[i]) * t.Style.Size + t.Style.LetterSpacing;
            // One glyph per UTF-16 char, so each char maps to its own cluster.
            clusters[i] = (ushort)i;
        }

        var run = new GlyphRun(typeface, 0, false, t.Style.Size, 1f,
            indices,
            new Point(t.X, t.Baseline),
            advances, null,
            t.Text.ToCharArray(), null, clusters, null, null);
        dc.DrawGlyphRun(Brush(t.Style.Ink), run);
    }

    private static (GlyphTypeface Typeface, FontFace Face) Typeface(FontFace face)
    {
        if (Typefaces.TryGetValue(face, out var cached))
        {
            return (cached, face);
        }

        // The file path is tried first, then a fresh copy of the face; a missing, unreadable or
        // malformed file (or a NullReferenceException) from either moves on to the next source.
        foreach (Func<string> uri in new Func<string>[] { () => PrintFonts.FilePath(face), () => PrintFonts.FreshCopy(face) })
        {
            try
            {
                var typeface = new GlyphTypeface(new Uri(uri()));
                // GetOrAdd keeps the first typeface stored if two threads load the same face at
                // once.
                return (Typefaces.GetOrAdd(face, typeface), face);
            }
            catch (Exception ex) when (ex is NullReferenceException or IOException or UnauthorizedAccessException or FormatException)
            {
                // Try the next source for the face.
            }
        }

        // A face that cannot be loaded from any source falls back to the regular face, and the returned face
        // tells the caller which glyph-index map to use; only the regular face failing throws.
        if (face != FontFace.Regular)
        {
            var fallback = Typeface(FontFace.Regular);
            return (fallback.Typeface, FontFace.Regular);
        }
        throw new InvalidOperationException("WPF could not load the embedded Poppins font.");
    }

    private static Color Color(Rgba c) => System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);

    private static SolidColorBrush Brush(Rgba c)
    {
        var brush = new SolidColorBrush(Color(c));
        brush.Freeze();
        return brush;
    }
}
