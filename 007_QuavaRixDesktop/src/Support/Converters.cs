using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuavaRix.Desktop;

namespace QuavaRix.Desktop.Support;

/// <summary>
/// "Title|Body" → its title half (<c>Title</c>) or body half (<c>Body</c>), so one status string can be
/// bound twice: the title in bold and the body below it.
/// </summary>
public sealed class TitleBodyPart(bool title) : IValueConverter
{
    /// <summary>The title half, in bold.</summary>
    public static readonly TitleBodyPart Title = new(title: true);
    /// <summary>The body half, in the line below.</summary>
    public static readonly TitleBodyPart Body = new(title: false);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Split with a count of 2 cuts only at the first '|', so any later bars stay in the body.
        // Null or a non-string becomes "", and that gives an empty title and an empty body.
        string[] parts = (value as string ?? string.Empty).Split('|', 2);
        // When there is no bar, the whole text is the title and the body is empty.
        return title ? parts[0] : parts.Length > 1 ? parts[1] : string.Empty;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>A value → Visible when it has one, Collapsed when it doesn't; the parameter "invert" flips that.</summary>
public sealed class HasValueToVisibility : IValueConverter
{
    /// <summary>Null, "", or an empty collection → false; anything else → true. What <c>Convert</c> applies, exposed for callers asking "does this have a value" without going through a binding.</summary>
    public static bool Has(object? value) => value switch { null => false, string s => s.Length > 0, System.Collections.ICollection c => c.Count > 0, _ => true };

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Has(value) ^ (parameter is string s && s == "invert") ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Status string → Brush: brand → Leaf, success → Success, warning → Warning, and so on. The parameter picks the part — "bg" (the 50 wash), "ring" (the 200 border), or "bar" (the 500/600 strip). Unknown tones fall back to the neutral Sage ramp; a missing resource falls back to gray.</summary>
public sealed class ToneBrush : IValueConverter
{
    /// <summary>The resource key for a tone's <paramref name="part"/> — "bg" (the 50 wash), "ring" (the 200 border) or "bar" (the 500/600 strip). Unknown tones fall back to Sage.</summary>
    public static string Key(string? tone, string? part) => (tone, part) switch
    {
        ("brand",   "bg")  => "Leaf50Brush",      ("brand",   "ring") => "Leaf200Brush",      ("brand",   _) => "Leaf700Brush",
        ("success", "bg")  => "Success50Brush",   ("success", "ring") => "Success200Brush",   ("success", "bar") => "Success600Brush", ("success", _) => "Success700Brush",
        ("warning", "bg")  => "Warning50Brush",   ("warning", "ring") => "Warning200Brush",   ("warning", "bar") => "Warning500Brush", ("warning", _) => "Warning800Brush",
        ("danger",  "bg")  => "Danger50Brush",    ("danger",  "ring") => "Danger200Brush",    ("danger",  "bar") => "Danger600Brush",  ("danger",  _) => "Danger700Brush",
        ("info",    "bg")  => "Info50Brush",      ("info",    "ring") => "Info200Brush",      ("info",    "bar") => "Info600Brush",    ("info",    _) => "Info700Brush",
        ("harvest", "bg")  => "Harvest50Brush",   ("harvest", "ring") => "Harvest200Brush",   ("harvest", "bar") => "Harvest500Brush", ("harvest", _) => "Harvest700Brush",
        (_,         "bg")  => "Sage100Brush",     (_,         "ring") => "Sage200Brush",      (_,         "bar") => "Sage500Brush",    _        => "Sage700Brush"
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Application.Current?.TryFindResource(Key(value as string, parameter as string)) as Brush ?? Brushes.Gray;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>
/// The two-decimal money format (<see cref="Fmt.Money"/>) for a bound number. Formats one-way;
/// anything that isn't a number shows as "—".
/// </summary>
public sealed class MoneyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
    {
        decimal d => Fmt.Money(d),
        double dbl => Fmt.Money(dbl),
        int i => Fmt.Money((decimal)i),
        long l => Fmt.Money((decimal)l),
        _ => "—"
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

/// <summary>Customer photos and cheque images: picking a file, shrinking it to a base64 JPEG, and turning the base64 back into an image.</summary>
public static class CustomerPhotos
{
    /// <summary>The photo/thumbnail's decode cap — a passport-sized crop.</summary>
    public const int PhotoSide = 360;

    /// <summary>The cheque/credit-id image's decode cap — sharp enough to zoom into a signature or an ID's fine print.</summary>
    public const int ChequeSide = 900;

    /// <summary>The file dialog's image filter.</summary>
    public const string Filter = "Pictures (*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff";

    /// <summary>The default picker: a file dialog. Settable, so it can be swapped for another picker.</summary>
    public static Func<string?> PickFile { get; set; } = () =>
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Filter, Title = "Choose a picture" };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    };

    /// <summary>File in, base64 JPEG out — null when the file can't be read or isn't a picture WPF can decode.</summary>
    public static string? Compress(string path, int side, int quality = 80)
    {
        try
        {
            using var file = File.OpenRead(path);
            // Exceptions from decoding are caught here too, not only those from opening the file.
            return Compress(file, side, quality);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.IO.FileFormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Decode (downsized to fit <paramref name="side"/>, preserving proportion), flatten any alpha onto white (JPEG doesn't carry alpha), encode at <paramref name="quality"/>, base64.</summary>
    public static string? Compress(Stream stream, int side, int quality = 80)
    {
        // OnLoad reads every pixel before returning, so the caller may close the stream as soon as
        // this returns. Only the first frame is kept, so a multi-frame GIF or TIFF gives its first
        // page.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        BitmapSource source = frame;
        // The longer side is scaled down to the cap and the other side follows. For example,
        // 1800×1200 with side 360 gives a scale of 0.2 and 360×240. Smaller images keep scale 1
        // and are never enlarged.
        double scale = Math.Min(1d, side / (double)Math.Max(frame.PixelWidth, frame.PixelHeight));
        if (scale < 1d) source = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale));

        // Four masks means a channel beyond colour, taken to be alpha. JPEG drops alpha, and
        // without this step transparent pixels would come out black, so the image is drawn over a
        // white rectangle first.
        if (source.Format.Masks.Count == 4 || source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Pbgra32)   // a format carrying alpha — want it on white, not black
        {
            var drawing = new DrawingVisual();
            using (DrawingContext ctx = drawing.RenderOpen())
            {
                ctx.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, source.PixelWidth, source.PixelHeight));
                ctx.DrawImage(source, new System.Windows.Rect(0, 0, source.PixelWidth, source.PixelHeight));
            }
            // A render target of 96 DPI makes one pixel one unit, so the rectangles drawn above in
            // pixel sizes fill the bitmap exactly.
            var flat = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            flat.Render(drawing);
            source = flat;
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>base64 → an ImageSource (frozen, at load size); null when there's no image.</summary>
    public static System.Windows.Media.ImageSource? Image(string? base64)
    {
        // Null and "" both mean there is no photo, so no decode is attempted.
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the stream during EndInit, so the in-memory stream is not needed
            // afterwards. Freeze then lets the image be shared across threads.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException)
        {
            return null;
        }
    }
}

/// <summary>A paper width that fits its space: from the paper's width, its image (for the aspect) and the room's width, the width that keeps the paper inside the room, clamped to [<see cref="MinWidth"/>, the paper]. Before the image or the room is known, the paper's own width passes through.</summary>
public sealed class FitPaperWidth : System.Windows.Data.IMultiValueConverter
{
    /// <summary>The floor a paper is never shrunk below (unless the paper itself is narrower).</summary>
    public const double MinWidth = 250d;
    /// <summary>
    /// The room is reduced by this amount before the aspect is applied.
    /// </summary>
    private const double Margins = 32d;

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // This runs only when all three values have arrived and the room is wider than the
        // margins. Otherwise the width after margins would be zero or negative, and the clamp
        // would pin the paper to the floor.
        if (values is [double paper, ImageSource { Width: > 0, Height: > 0 } paperImage, double width] && width > Margins)
            return Width(paper, paperImage.Width / paperImage.Height, width);
        // While the paper width itself is missing, UnsetValue tells the binding to fall back to
        // the target's own value.
        return (values is [double p, ..] ? p : DependencyProperty.UnsetValue);
    }

    /// <summary>The room less the margins, times the aspect, clamped between the floor (or the paper, if narrower) and the paper.</summary>
    public static double Width(double paper, double aspect, double room) => Math.Clamp((room - Margins) * aspect, Math.Min(MinWidth, paper), paper);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
