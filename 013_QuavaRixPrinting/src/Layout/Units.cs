namespace QuavaRix.Printing.Layout;

/// <summary>
/// Converts millimetres to PDF points (72 per inch); e.g. 80mm × 72/25.4 ≈ 226.77pt.
/// </summary>
public static class Units
{
    /// <summary>Konversi mm ke poin: 1pt = 1/72 inci → 1mm = 72/25.4 pt ≈ 2.8346pt.</summary>
    public const double PointsPerMm = 72d / 25.4d;

    /// <summary>Lebar kertas A4 dalam poin.</summary>
    public const double A4Width = 210d * PointsPerMm;

    /// <summary>Tinggi kertas A4 dalam poin.</summary>
    public const double A4Height = 297d * PointsPerMm;

    /// <summary>Konversi <paramref name="mm"/> ke poin.</summary>
    /// <param name="mm">Nilai dalam milimeter.</param>
    /// <returns>Nilai dalam poin.</returns>
    public static double Mm(double mm) => mm * PointsPerMm;
}
