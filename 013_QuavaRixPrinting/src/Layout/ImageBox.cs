/*
 * Lays out an image scaled to fit its box while keeping its aspect ratio, and centers it in that
 * box. The width is the given width, or the maximum width, clamped by the constraints, and the
 * height defaults to that width. Pixel size comes from the PNG header or the first JPEG frame
 * marker; any other format gives (0,0), so nothing is drawn.
 */
namespace QuavaRix.Printing.Layout;

/// <summary>Scales an image (PNG/JPEG bytes) to fit its size.</summary>
public sealed class ImageBox(byte[] data, double? width = null,
    double? height = null) : Widget
{
    public override Laid Layout(Constraints constraints)
    {
        double w = constraints.Constrain(width ?? constraints.MaxWidth);
        double h = height ?? w;
        var (pw, ph) = ImageInfo.PixelSize(data);
        return new Laid(w, h, (canvas, x, y) =>
        {
            if (pw <= 0 || ph <= 0)
                return;
            // For a 200x100 box and a 400x100 image, scale is min(0.5, 1) = 0.5, so it draws
            // 200x50 shifted down by 25.
            double scale = Math.Min(w / pw, h / ph);
            double dw = pw * scale, dh = ph * scale;
            canvas.Image(x + (w - dw) / 2, y + (h - dh) / 2, dw, dh, data);
        });
    }
}

/// <summary>Reads PNG/JPEG dimensions from the bytes without decoding.</summary>
public static class ImageInfo
{
    public static (int Width, int Height) PixelSize(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // PNG: 8-byte signature, IHDR chunk carries width/height.
        if (data.Length > 24 && data[0] == 0x89 && data[1] == 0x50
            && data[2] == 0x4E && data[3] == 0x47)
        {
            // Width and height are 32-bit big-endian values at offsets 16 and 20.
            return (BigEndian(data, 16), BigEndian(data, 20));
        }
        // JPEG: walk segments until an SOF marker.
        if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
        {
            int pos = 2;
            // This bound keeps every index read below, up to pos+8, inside the array.
            while (pos + 9 < data.Length)
            {
                if (data[pos] != 0xFF)
                {
                    pos++;
                    continue;
                }
                byte marker = data[pos + 1];
                int length = (data[pos + 2] << 8) | data[pos + 3];
                bool sof = marker is >= 0xC0 and <= 0xCF
                    && marker is not 0xC4 and not 0xC8 and not 0xCC;
                if (sof)
                {
                    // The frame header gives height at pos+5 and width at pos+7.
                    return ((data[pos + 7] << 8) | data[pos + 8],
                            (data[pos + 5] << 8) | data[pos + 6]);
                }
                // The segment length counts its own two bytes, so skip the two marker bytes plus
                // that length.
                pos += 2 + length;
            }
        }
        return (0, 0);
    }

    public static bool IsSupported(byte[] data)
    {
        var (w, h) = PixelSize(data);
        return w > 0 && h > 0;
    }

    private static int BigEndian(byte[] d, int at) =>
        (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
}
