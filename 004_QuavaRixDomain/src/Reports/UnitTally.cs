using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;
using QuavaRix.Core;
namespace QuavaRix.Domain.Reports;

/// <summary>
/// A count of goods that keeps its units apart.
/// </summary>
public sealed class UnitTally
{
    /// <summary>Loose weighed stock.</summary>
    private const string KgKey = "kg";

    /// <summary>
    /// Keeps first-seen order of keys, which the Dictionary does not promise.
    /// </summary>
    private readonly List<string> _order = [];
    private readonly Dictionary<string, (string Word, double Quantity)> _parts =
        new(StringComparer.Ordinal);

    /// <summary>Adds a quantity of a unit, under the unit's own name.</summary>
    public UnitTally Add(double quantity, string? unit)
    {
        // A null unit becomes an empty word, which prints as a bare number.
        var word = (unit ?? string.Empty).Trim();
        var key = word.ToLowerInvariant();

        // "kg" and "kgs" in any case merge into the single loose-stock entry.
        if (key is KgKey or "kgs") return AddKg(quantity);

        // Splittable units are keyed and named in the singular.
        if (StockText.IsSplittableUnit(word))
        {
            // "Bags" and "bag" land under one key, so adding either adds to the same count.
            key = key.TrimEnd('s');
            if (word.EndsWith('s') || word.EndsWith('S')) word = word[..^1];
        }

        Put(key, word, quantity);
        return this;
    }

    /// <summary>Adds loose weighed stock, in kilograms.</summary>
    public UnitTally AddKg(double kg)
    {
        Put(KgKey, "Kg", kg);
        return this;
    }

    /// <summary>Adds one sale line, keeping full units apart from loose measure.</summary>
    public UnitTally Add(SaleItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A loose line carries its real weight in DisplayQuantity.
        if (!item.IsLoose)
            return AddStock(item.Quantity, item.UnitType, item.PackSize);

        return AddKg(Dec.ToReal(item.DisplayQuantity));
    }

    /// <summary>Adds stock of any kind: loose, a full lot, or a lot with one part drawn.</summary>
    public UnitTally AddStock(decimal quantity, string? unitType, string? packSize,
        decimal? bagWeightKg = null)
    {
        var unit = unitType ?? string.Empty;
        var amount = Dec.ToReal(quantity);

        // A broken bag carries both kinds: whole bags under the product's
        // name, and what was shaved off it as kilograms.
        if (amount > 0 && StockText.KgPerBag(packSize, bagWeightKg, unit) is { } perBag)
        {
            // A broken bag splits into whole bags under the unit and the remainder as kilograms.
            var (whole, loose) = ParchoonMath.Split(amount, Dec.ToReal(perBag));
            Add(whole, unit);
            return AddKg(loose);
        }

        return Add(amount, unit);
    }

    /// <summary>
    /// The count for a screen: splittable units by name, then any weighed stock
    /// in kilograms, then counted units.
    /// </summary>
    public string Text
    {
        get
        {
            var parts = new List<string>();

            // Units that split into loose stock lead the count, then any
            // weighed stock, then counted units, so the same line reads the
            // same everywhere.
            var splittable = _order.Where(StockText.IsSplittableUnit);
            var counted    = _order.Where(k => k != KgKey && !StockText.IsSplittableUnit(k));
            // Kilograms come after splittable units and before counted ones whether or not any
            // were added; missing keys are skipped below.
            foreach (var key in splittable.Append(KgKey).Concat(counted))
            {
                if (!_parts.TryGetValue(key, out var part)) continue;
                // Amounts under 0.001 are treated as zero and left out, so cancelling adds do not
                // print "0 Bags".
                if (Math.Abs(part.Quantity) < 0.001) continue;

                parts.Add(key == KgKey
                    ? ParchoonMath.Trim(part.Quantity) + " " + part.Word
                    : Units(part.Quantity, part.Word));
            }

            // An empty tally prints "0" rather than an empty string.
            return parts.Count == 0 ? "0" : string.Join(" + ", parts);
        }
    }

    /// <summary>Renders like <see cref="Text"/>, so a <see cref="UnitTally"/> interpolates as the count it is.</summary>
    public override string ToString() => Text;

    /// <summary>Convenience: the count for a collection of sale lines.</summary>
    public static string Of(IEnumerable<SaleItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var tally = new UnitTally();
        foreach (var item in items) tally.Add(item);
        return tally.Text;
    }

    /// <summary>
    /// A quantity with its unit, pluralised when it is more than one.
    /// </summary>
    private static string Units(double quantity, string word)
    {
        var number = StockText.Qty(quantity);
        if (word.Length == 0) return number;

        // Only splittable units take a plural.
        var spoken = StockText.IsSplittableUnit(word) && quantity != 1
            ? word + "s"
            : word;

        return number + " " + spoken;
    }

    private void Put(string key, string word, double quantity)
    {
        if (_parts.TryGetValue(key, out var existing))
        {
            // The first word seen for a key is kept, so later spellings don't change the label.
            _parts[key] = (existing.Word, existing.Quantity + quantity);
            return;
        }

        _order.Add(key);
        _parts[key] = (word, quantity);
    }
}
