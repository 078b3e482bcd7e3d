using System.Runtime.CompilerServices;

namespace QuavaRix.Printing.EscPos;

/// <summary>A one-bit-per-pixel picture. Rows are byte-aligned and the most significant
/// bit is the leftmost pixel – exactly the bitmap format <c>GS v 0</c> expects.</summary>
public sealed class MonoBitmap
{
    public MonoBitmap(int width, int height, byte[] bits)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        // A height of 0 is allowed; Encode then writes no bands, only the init, feed and cut.
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        ArgumentNullException.ThrowIfNull(bits);
        // Bits must hold exactly whole byte-aligned rows, e.g. width 10 takes 2 bytes a row, so 3
        // rows need 6 bytes.
        if (bits.Length != BytesPerRow(width) * height)
            throw new ArgumentException(
                $"A {width} x {height} picture needs {BytesPerRow(width) * height} bytes, not {bits.Length}.", nameof(bits));

        Width = width;
        Height = height;
        Bits = bits;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bits { get; }

    /// <summary>Bytes per row – the width rounded up to a whole byte.</summary>
    public int RowBytes => BytesPerRow(Width);

    public static int BytesPerRow(int width) => (width + 7) / 8;

    /// <summary>Is the pixel at <paramref name="x"/>,<paramref name="y"/> black?</summary>
    public bool IsBlack(int x, int y) =>
        (Bits[y * RowBytes + x / 8] & (0x80 >> (x % 8))) != 0;

    /// <summary>Turns an 8-bit grey raster into a picture.</summary>
    /// <param name="threshold">Pixels darker than this are black.</param>
    public static MonoBitmap FromGray(int width, int height, ReadOnlySpan<byte> gray, int stride, byte threshold = 160)
    {
        var rowBytes = BytesPerRow(width);
        var bits = new byte[rowBytes * height];
        for (var y = 0; y < height; y++)
        {
            // Stride may be wider than width, and only the first width bytes of each source row
            // are read.
            var src = gray.Slice(y * stride, width);
            for (var x = 0; x < width; x++)
                if (src[x] < threshold)
                    bits[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
        }
        return new MonoBitmap(width, height, bits);
    }

    /// <summary>The picture without its blank tail. Needed before it goes to a roll
    /// printer: printed as an image the rows ARE the paper feed, so blank rows at the
    /// bottom are wasted paper.</summary>
    /// <param name="keep">Blank rows to leave after the last printing, so it does not run
    /// straight into the cut.</param>
    public MonoBitmap TrimBottom(int keep = 0)
    {
        var rowBytes = RowBytes;
        var last = Height - 1;
        // Steps up from the bottom while a row has no set bit. An all-blank picture ends with last
        // at -1, so only the kept rows stay.
        while (last >= 0 && Bits.AsSpan(last * rowBytes, rowBytes).IndexOfAnyExcept((byte)0) < 0)
            last--;

        // Never grows the picture: keep is capped by the real height, and a negative keep counts
        // as 0.
        var height = Math.Min(Height, last + 1 + Math.Max(0, keep));
        // Hands back the same instance when nothing is trimmed, and otherwise a copy of the
        // leading rows.
        return height == Height ? this : new MonoBitmap(Width, height, Bits.AsSpan(0, height * rowBytes).ToArray());
    }
}

/// <summary>Turns a receipt picture into <c>GS v 0</c> bit-image blocks.</summary>
/// <remarks>
/// <para>WHICH COMMAND. <c>GS v 0 m xL xH yL yH</c> takes plain byte counts for the
/// width and the number of rows, with no densities to get wrong.</para>
///
/// <para>BANDS. A picture is printed in bands of at most <see cref="BandRows"/> rows.
/// Every band goes out as its own command with its own header, so nothing has to
/// remember the state of the one before.</para>
///
/// <para>WIDTH. The raster is not padded out to the printer’s head width; it goes out
/// as wide as the picture is.</para>
/// </remarks>
public static class EscPosRaster
{
    /// <summary>Rows per <c>GS v 0</c>. One full band is 128 x 576 dots = 9kB.</summary>
    public const int BandRows = 128;

    /// <summary>Dots across a 72mm head.</summary>
    public const int Dots80 = 576;

    /// <summary>Dots across a 48/58mm head.</summary>
    public const int Dots58 = 384;

    // The head width the roll will carry, which is also the picture width. Over 32
    // columns – the 80mm roll – is the width test (the roll lives in EscPosOptions.Columns).
    public static int DotsFor(EscPosOptions? options) =>
        (options ?? EscPosOptions.Default).Columns > 32 ? Dots80 : Dots58;

    // ESC is the control character before most ESC/POS commands; GS before the rest.
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;

    /// <summary>The whole picture, initialised, printed, fed and, if wanted, cut.</summary>
    public static byte[] Encode(MonoBitmap picture, EscPosOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(picture);

        var settings = options ?? EscPosOptions.Default;
        var rowBytes = picture.RowBytes;

        // The picture is bit-packed, so the buffer is already about the raster stream’s
        // size.
        using var stream = new MemoryStream(picture.Bits.Length + 64);

        // 1B 40 – ESC @ initialises the printer. 1B 61 00 puts lines at the left margin,
        // which is where a whole-width raster is anchored anyway.
        stream.Write([Esc, (byte)'@', Esc, (byte)'a', 0x00]);

        // Each band carries its own header, so a band is a whole command on its own.
        for (var y = 0; y < picture.Height; y += BandRows)
        {
            // The last band holds whatever is left: 300 rows go out as 128, 128 and 44.
            var rows = Math.Min(BandRows, picture.Height - y);

            // GS v 0 m xL xH yL yH
            //   m = 0, normal-size raster.
            // xL xH = bytes per row, yL yH = rows in the band.
            stream.Write([Gs, (byte)'v', 0x30, 0x00,
                (byte)(rowBytes & 0xFF), (byte)(rowBytes >> 8),
                (byte)(rows & 0xFF), (byte)(rows >> 8)]);
            // Rows are byte-aligned in Bits, so the band is one contiguous run starting at y *
            // rowBytes.
            stream.Write(picture.Bits, y * rowBytes, rows * rowBytes);
        }

        // ESC d n – feed n lines so the paper clears the cutter before it falls.
        stream.Write([Esc, (byte)'d', (byte)Math.Clamp(settings.FeedLines, 0, 255)]);

        if (settings.Cut)
            stream.Write([Gs, (byte)'V', (byte)'B', 0x00]); // partial cut

        // Header bytes come from rowBytes and rows with no upper check. At most 128 rows fits in
        // yL alone, so yH is always 0 here.
        return stream.ToArray();
    }

    /// <summary>Splits already-encoded ESC/POS into its <c>GS v 0</c> blocks, so a
    /// preview can draw them the way the printer will print them and the tests can count
    /// them. The bytes are only read, never changed.</summary>
    public static IReadOnlyList<Band> Bands(byte[] escpos)
    {
        ArgumentNullException.ThrowIfNull(escpos);

        var bands = new List<Band>();
        var i = 0;
        // A block header is 8 bytes, so fewer than 8 bytes left cannot start one. Bytes outside a
        // block are stepped over one at a time.
        while (i + 8 <= escpos.Length)
        {
            if (escpos[i] == Gs && escpos[i + 1] == (byte)'v' && escpos[i + 2] == 0x30)
            {
                // xL xH and yL yH are little-endian: 48 00 reads as 72 bytes per row, which is 576
                // dots.
                var rowBytes = escpos[i + 4] | (escpos[i + 5] << 8);
                var rows = escpos[i + 6] | (escpos[i + 7] << 8);
                bands.Add(new Band(i, rowBytes, rows));
                // Skips the 8-byte header plus the raster it declares, so image bytes that happen
                // to read 1D 76 30 are never taken for another block. A block of 72 bytes x 128
                // rows moves i on by 8 + 9216.
                i += 8 + rowBytes * rows;
            }
            else
            {
                i++;
            }
        }
        return bands;
    }

    /// <summary>One <c>GS v 0</c> block: where it starts (at its <c>1D 76</c>), how many
    /// bytes wide it is, and how many rows tall.</summary>
    public sealed record Band(int Offset, int WidthBytes, int Rows);
}
