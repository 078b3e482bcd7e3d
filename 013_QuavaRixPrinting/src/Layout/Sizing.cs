using System.Globalization;

namespace QuavaRix.Printing.Layout;

/// <summary>An 8-bit RGBA colour. <c>#RRGGBB</c> is fully opaque (alpha 255); <c>#RRGGBBAA</c> gives
/// the alpha explicitly.</summary>
/// <param name="R">Red channel, 0–255.</param>
/// <param name="G">Green channel, 0–255.</param>
/// <param name="B">Blue channel, 0–255.</param>
/// <param name="A">Alpha channel, 0–255 (255 = fully opaque; defaults to 255).</param>
public readonly record struct Rgba(byte R, byte G, byte B, byte A = 255)
{
    /// <summary>Warna hitam penuh, alpha 255.</summary>
    public static readonly Rgba Black = new(0x00, 0x00, 0x00);

    /// <summary>Warna putih penuh, alpha 255.</summary>
    public static readonly Rgba White = new(0xFF, 0xFF, 0xFF);

    /// <summary>Parses <c>#RRGGBB</c> or <c>#RRGGBBAA</c> (the leading <c>#</c> is optional).</summary>
    public static Rgba Hex(string hex)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hex);
        // Removes any number of leading # characters, not just one.
        var digits = hex.TrimStart('#');

        static byte Part(string d, int i)
            => byte.Parse(d.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        // Any length other than 6 or 8 digits is rejected; non-hex characters throw from
        // byte.Parse.
        return digits.Length is 6 or 8
            ? new Rgba(Part(digits, 0), Part(digits, 2), Part(digits, 4),
                digits.Length == 8 ? Part(digits, 6) : (byte)255)
            : throw new FormatException($"'{hex}' is not #RRGGBB or #RRGGBBAA.");
    }

    /// <summary><c>#RRGGBB</c> when opaque, otherwise <c>#RRGGBBAA</c>.</summary>
    public override string ToString() => A == 255
        ? $"#{R:X2}{G:X2}{B:X2}"
        : $"#{R:X2}{G:X2}{B:X2}{A:X2}";
}

/// <summary>Visual text style: <see cref="Size"/> in points, <see cref="Face"/>, an optional
/// <see cref="Color"/> ink and extra <see cref="LetterSpacing"/>.</summary>
/// <param name="Size">Ukuran huruf dalam poin.</param>
/// <param name="Face">Tipe huruf dasar (default regular).</param>
/// <param name="Color">Warna tinta teks; null berarti hitam default.</param>
/// <param name="LetterSpacing">Jarak antar karakter dalam poin; default 0 (tidak ada pemisahan ekstra).</param>
public sealed record TextStyle(double Size, FontFace Face = FontFace.Regular, Rgba? Color = null,
    double LetterSpacing = 0)
{
    /// <summary>Warna tinta efektif: <see cref="Color"/> bila diisi, jika tidak hitam penuh
    /// <see cref="Rgba.Black"/> — satu tempat default, bukan cek null tiap render.</summary>
    public Rgba Ink => Color ?? Rgba.Black;

    /// <summary>Salinan gaya ini dengan field yang diberikan diganti; argumen null mempertahankan
    /// nilai lama.</summary>
    public TextStyle With(double? size = null, FontFace? face = null, Rgba? color = null, double? letterSpacing = null)
        => new(size ?? Size, face ?? Face, color ?? Color, letterSpacing ?? LetterSpacing);
}

/// <summary>Jarak tepi (kiri, atas, kanan, bawah) dalam poin.</summary>
/// <param name="Left">Jarak tepi kiri.</param>
/// <param name="Top">Jarak tepi atas.</param>
/// <param name="Right">Jarak tepi kanan.</param>
/// <param name="Bottom">Jarak tepi bawah.</param>
public readonly record struct EdgeInsets(double Left, double Top, double Right, double Bottom)
{
    /// <summary>Tanpa jarak tepi di semua sisi.</summary>
    public static readonly EdgeInsets Zero = new(0, 0, 0, 0);

    /// <summary>Jumlah jarak tepi kiri dan kanan.</summary>
    public double Horizontal => Left + Right;

    /// <summary>Jumlah jarak tepi atas dan bawah.</summary>
    public double Vertical => Top + Bottom;

    /// <summary>Jarak tepi yang sama di keempat sisi.</summary>
    public static EdgeInsets All(double v) => new(v, v, v, v);

    /// <summary>Jarak tepi simetris: kiri = kanan, atas = bawah.</summary>
    public static EdgeInsets Symmetric(double horizontal = 0, double vertical = 0)
        => new(horizontal, vertical, horizontal, vertical);

    /// <summary>Jarak tepi hanya pada sisi yang diberikan.</summary>
    public static EdgeInsets Only(double left = 0, double top = 0, double right = 0, double bottom = 0)
        => new(left, top, right, bottom);
}
