using System.Globalization;
using System.Text.RegularExpressions;
using QuavaRix.Core;

namespace QuavaRix.Domain.Parchoon;

/// <summary>
/// A product's loose-sale arithmetic (plan 15): reading a pack size as kg per
/// bag, splitting a batch's stock into whole bags and loose kg, labelling it
/// ("3 bags + 47 Kg") and planning what a loose sale does to a batch.
/// </summary>
public static partial class ParchoonMath
{
    /// <summary>
    /// Double twins of the public decimal constants, for the double arithmetic below; keep each
    /// pair equal.
    /// </summary>
    private const double KgEpsilonD = 0.001;
    private const double MinimumBagKgD = 5d;

    /// <summary>The tolerance, in kg, under which a loose remainder counts as none.</summary>
    public const decimal KgEpsilon = 0.001m;

    /// <summary>The smallest kg per bag a pack size may mean.</summary>
    public const decimal MinimumBagKg = 5.0m;

    /// <summary>A pack size that means kg per bag — "50kg", " 50.5 kgs", "25 kilo".</summary>
    [GeneratedRegex(@"^\s*([0-9]+(?:\.[0-9]+)?)\s*(kgs?|kilo|kilos)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex KgPackPattern();

    // ---- batch stock --------------------------------------------------------

    /// <summary>
    /// Read a batch's pack size as kg per bag, or <see cref="PackSize.NotSplittable"/>
    /// when it carries no kg meaning.
    /// </summary>
    public static PackSize ParsePackSize(string? packSize)
    {
        double? kg = ParseKgPerBag(packSize);
        return kg is { } value ? new PackSize(Dec.FromReal(value)) : PackSize.NotSplittable;
    }

    /// <summary>
    /// The kg a pack size means, or <c>null</c> — <c>'50kg'</c> is, <c>'100'</c>,
    /// <c>'3.5KG'</c> and null are not.
    /// </summary>
    internal static double? ParseKgPerBag(string? packSize)
    {
        if (packSize is null) return null;
        Match match = KgPackPattern().Match(packSize);
        if (!match.Success) return null;
        double kg = DartText.Parse(match.Groups[1].Value);
        // Under 5 kg is treated as no kg meaning, so "3.5KG" matches the pattern yet returns null.
        return kg >= MinimumBagKgD ? kg : null;
    }

    /// <summary>
    /// Split a batch's stock at <paramref name="kgPerBag"/>.
    /// </summary>
    public static BagsAndKg SplitStock(decimal quantityInBags, decimal kgPerBag)
    {
        (long bags, double loose) = Split(Dec.ToReal(quantityInBags), Dec.ToReal(kgPerBag));
        return new BagsAndKg(bags, Dec.FromReal(loose));
    }

    /// <summary>
    /// The split without the decimal conversion.
    /// </summary>
    internal static (long Bags, double LooseKg) Split(double quantityInBags, double kgPerBag)
    {
        // With no usable kg per bag, the quantity is floored to whole bags and nothing is loose.
        if (kgPerBag <= 0) return ((long)Math.Floor(quantityInBags), 0);
        // Rounding to 3 places first absorbs float error: 2.94 bags × 50 kg may come out just
        // under 147, and rounding gives exactly 147.000.
        double totalKg = RoundKg(quantityInBags * kgPerBag);
        var bags = (long)Math.Floor(totalKg / kgPerBag);
        double loose = RoundKg(totalKg - bags * kgPerBag);
        // A remainder within 0.001 kg of a full bag counts as one more whole bag, so 2.99999 bags
        // of 50 kg is 3 bags, not 2 bags + 50 Kg.
        if (Math.Abs(kgPerBag - loose) < KgEpsilonD) { bags++; loose = 0; }
        if (loose < KgEpsilonD) loose = 0;
        return (bags, loose);
    }

    /// <summary>A quantity in bags as the screens say it.</summary>
    public static string Label(decimal quantityInBags, decimal? kgPerBag, string unit = "bag") =>
        Label(Dec.ToReal(quantityInBags), kgPerBag is { } value ? Dec.ToReal(value) : null, unit);

    /// <summary>The label without the decimal conversion.</summary>
    internal static string Label(double quantityInBags, double? kgPerBag, string unit = "bag")
    {
        if (kgPerBag is not { } kg || kg <= 0) return Trim(quantityInBags);
        var (bags, loose) = Split(quantityInBags, kg);
        string unitLabel = bags == 1 ? unit : unit + "s";
        if (loose < KgEpsilonD) return Int(bags) + " " + unitLabel;
        return bags == 0
            ? $"{Trim(loose)} {LooseLine.LooseUnit}"
            : $"{Int(bags)} {unitLabel} + {Trim(loose)} {LooseLine.LooseUnit}";
    }

    /// <summary>
    /// What selling <paramref name="kgWanted"/> loose does to a batch — and
    /// whether it can be done at all. Pure: it never alters stock, so it can be
    /// asked on every keystroke as well as once.
    /// </summary>
    public static LooseSale PlanLooseSale(decimal quantityInBags, decimal kgPerBag, decimal kgWanted)
    {
        double quantity = Dec.ToReal(quantityInBags);
        double perBag = Dec.ToReal(kgPerBag);
        double wanted = Dec.ToReal(kgWanted);
        // Loose kg come first; bags are opened only for what the loose kg cannot cover.
        double available = Split(quantity, perBag).LooseKg;
        double stockKg = RoundKg(quantity * perBag);
        // Wanting more than the whole stock by over 0.001 kg is impossible; the quantity stays
        // unchanged and no bags are opened.
        if (perBag <= 0 || wanted <= 0 || wanted - stockKg > KgEpsilonD)
            return new LooseSale(quantityInBags, 0, Dec.FromReal(available), IsPossible: false);
        // With 3 bags + 47 Kg at 50 kg per bag and 120 kg wanted, 73 kg must come from new bags,
        // so ceil(73/50) = 2 bags are opened.
        double bagsOpened = wanted - available;
        long bags = bagsOpened > KgEpsilonD ? (long)Math.Ceiling(bagsOpened / perBag) : 0;
        return new LooseSale(
            Dec.FromReal(DartText.Parse(DartText.ToStringAsFixed(quantity - wanted / perBag, 6))),
            bags,
            Dec.FromReal(available),
            IsPossible: true);
    }

    /// <summary>Loose kg as a bag quantity at this kg-per-bag.</summary>
    public static decimal KgToBags(decimal kg, decimal kgPerBag)
    {
        double perBag = Dec.ToReal(kgPerBag);
        return perBag <= 0
            ? 0
            : Dec.FromReal(DartText.Parse(DartText.ToStringAsFixed(Dec.ToReal(kg) / perBag, 6)));
    }

    internal static string Int(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>3-place rounding.</summary>
    internal static double RoundKg(double kg) => DartText.Parse(DartText.ToStringAsFixed(kg, 3));

    /// <summary>3-place rounding for a display, trailing zeros dropped.</summary>
    internal static string Trim(double value)
    {
        double rounded = DartText.Parse(DartText.ToStringAsFixed(value, 3));
        // A whole number prints with no decimals, so 47.000 shows as "47".
        if (rounded == Math.Round(rounded)) return DartText.ToStringAsFixed(rounded, 0);
        string text = DartText.ToDartString(rounded);
        int end = text.Length;
        while (end > 0 && text[end - 1] == '0') end--;
        return text[..end];
    }
}
