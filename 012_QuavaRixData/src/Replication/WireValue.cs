/*
 * Converts synced storage-class values to and from their JSON text on the wire: Write emits the
 * literal, and Read turns the parsed element back into a value. Null, integers and strings stay
 * bare JSON. Reals, infinities and byte strings are wrapped in one-property objects tagged r, f
 * and b, which is how Read tells them apart from texts.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace QuavaRix.Data.Replication;

/// <summary>Literal values on the wire (§3.2): BLOBs are lossless (base64)
/// and reals keep round-trip precision.</summary>
public static class WireValue
{
    /// <summary>
    /// An int goes out as a bare number and so reads back as a long. NaN goes out as null, so it
    /// returns as an empty value, not a real. Any other type throws.
    /// </summary>
    public static string Write(object? value) => value switch
    {
        null or DBNull => "null",
        long i => i.ToString(CultureInfo.InvariantCulture),
        int i => i.ToString(CultureInfo.InvariantCulture),
        double d when double.IsPositiveInfinity(d) => @"{""f"":""Infinity""}",
        double d when double.IsNegativeInfinity(d) => @"{""f"":""-Infinity""}",
        double d when double.IsNaN(d) => "null",
        double d => @"{""r"":""" + d.ToString("R", CultureInfo.InvariantCulture) + @"""}",
        string s => JsonSerializer.Serialize(s),
        byte[] b => @"{""b"":""" + Convert.ToBase64String(b) + @"""}",
        _ => throw new ArgumentException(
            "A synced value must be a storage-class value, not " + value.GetType().Name + "."),
    };

    /// <summary>
    /// A bare number must fit a long, so an unwrapped 1.5 throws. Objects are checked for r, then
    /// b, then f.
    /// </summary>
    public static object? Read(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number when value.TryGetInt64(out var i) => i,
        JsonValueKind.Object when value.TryGetProperty("r", out var r)
            => double.Parse(r.GetString() ?? throw new FormatException("A REAL without its text."),
                System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture),
        JsonValueKind.Object when value.TryGetProperty("b", out var b)
            => Convert.FromBase64String(b.GetString() ?? string.Empty),
        JsonValueKind.Object when value.TryGetProperty("f", out var f)
            => f.GetString() switch
            {
                "Infinity" => double.PositiveInfinity,
                "-Infinity" => double.NegativeInfinity,
                _ => throw new FormatException("An unknown special REAL."),
            },
        _ => throw new FormatException($"A {value.ValueKind} ({value.GetRawText()}) is not a synced value."),
    };
}
