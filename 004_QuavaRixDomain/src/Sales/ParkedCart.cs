/*
 * Writes and reads the JSON document of a parked bill. ToJson assembles the document by hand from
 * the bill-level values and the array that LinesJson builds, using Str to escape text and Int and
 * Dbl to format numbers. Parse walks a JsonDocument back into a ParkedCart, pulling each field
 * with IntOrNull, Number or Text. An absent or null field becomes null, while a field of the wrong
 * JSON kind raises a DomainException through Unreadable. Input that is empty, not JSON, not an
 * object, or an empty object yields the shared Empty cart, whose IsReadable stays false, and only
 * a fully parsed cart sets it true.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using QuavaRix.Core;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// The document a parked bill serialises to - the live screen's lines plus the <b>bill-level</b> entries that live outside them.
/// </summary>
public sealed record ParkedCart(
    IReadOnlyList<ParkedLine> Lines,
    decimal? Discount,
    decimal? Tax,
    decimal? PaidAmount,
    string? PaymentMode,
    string? Notes,
    string ParkedAt)
{
    /// <summary>Whether the cart was read back from a stored document.</summary>
    public bool IsReadable { get; init; }

    /// <summary>The cart this build writes: `{"lines":[...],"discount":..,"tax":..,"paidAmount":..,"paymentMode":"..","notes":"..","parkedAt":".."}`.</summary>
    public static string ToJson(
        IEnumerable<ParkedLine> lines, decimal discount, decimal tax, decimal paidAmount, string paymentMode, string notes, string parkedAt) =>
        new StringBuilder("{\"lines\":").Append(LinesJson(lines)).Append(",\"discount\":").Append(Dbl(discount))
            .Append(",\"tax\":").Append(Dbl(tax)).Append(",\"paidAmount\":").Append(Dbl(paidAmount))
            .Append(",\"paymentMode\":").Append(Str(paymentMode)).Append(",\"notes\":").Append(Str(notes))
            .Append(",\"parkedAt\":").Append(Str(parkedAt)).Append('}').ToString();

    /// <summary>Just the goods half - what the bill-level entries plug into.</summary>
    public static string LinesJson(IEnumerable<ParkedLine> lines)
    {
        // A null sequence throws ArgumentNullException, and an empty one gives "[]".
        ArgumentNullException.ThrowIfNull(lines);
        var sb = new StringBuilder("[");
        // A comma goes before every object except the first, so two lines give [{...},{...}] with
        // no trailing comma.
        bool first = true;
        foreach (ParkedLine line in lines)
        {
            if (!first)
            {
                sb.Append(',');
            }

            first = false;
            // The keys here are the ones Parse reads back, and each null value is written as the
            // JSON literal null.
            sb.Append("{\"productId\":").Append(Int(line.ProductId))
                .Append(",\"batchId\":").Append(Int(line.BatchId))
                .Append(",\"batchNumber\":").Append(Str(line.BatchNumber))
                .Append(",\"packSize\":").Append(Str(line.PackSize))
                .Append(",\"unitType\":").Append(Str(line.UnitType))
                .Append(",\"quantity\":").Append(Dbl(line.Quantity))
                .Append(",\"salePrice\":").Append(Dbl(line.SalePrice))
                .Append(",\"discount\":").Append(Dbl(line.Discount))
                .Append(",\"looseKgPerBag\":").Append(Dbl(line.LooseKgPerBag)).Append('}');
        }

        return sb.Append(']').ToString();
    }

    /// <summary>
    /// The cart this build reads.
    /// </summary>
    public static ParkedCart Parse(string? json)
    {
        // Null or empty input is not an error: it gives Empty, whose IsReadable is false.
        if (string.IsNullOrEmpty(json))
        {
            return Empty;
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            // Text that is not valid JSON also falls back to Empty instead of throwing.
            return Empty;
        }

        // Disposed whether we read it or throw out of the using below
        using (doc)
        {
            JsonElement root = doc.RootElement;
            // A root that is not an object, or the empty object "{}" that ParkedSale.FromRow
            // supplies for a missing cart_json, counts as no stored cart.
            if (root.ValueKind != JsonValueKind.Object || !root.EnumerateObject().Any())
            {
                return Empty;
            }

            var lines = new List<ParkedLine?>();
            // A missing or null lines key leaves the cart with no lines, and a lines value of any
            // other non-array kind is unreadable.
            if (root.TryGetProperty("lines", out JsonElement lineArray) && lineArray.ValueKind != JsonValueKind.Null)
            {
                if (lineArray.ValueKind != JsonValueKind.Array)
                {
                    throw Unreadable("lines");
                }

                foreach (JsonElement item in lineArray.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        // A non-object element is kept as a null entry, so the list has one entry
                        // per array element.
                        lines.Add(null);
                        continue;
                    }

                    // ProductId is lenient and BatchId is strict, so a productId of 3.0 becomes
                    // null while a batchId of 3.0 throws.
                    lines.Add(new ParkedLine(
                        ProductId: IntOrNull(item, "productId", strict: false),
                        BatchId: IntOrNull(item, "batchId", strict: true),
                        BatchNumber: Text(item, "batchNumber"),
                        PackSize: Text(item, "packSize"),
                        UnitType: Text(item, "unitType"),
                        Quantity: Number(item, "quantity"),
                        SalePrice: Number(item, "salePrice"),
                        Discount: Number(item, "discount"),
                        LooseKgPerBag: Number(item, "looseKgPerBag")));
                }
            }

            // Reaching this line means every field had an acceptable kind, and this is the only
            // path that marks a cart readable.
            return new ParkedCart(lines, Number(root, "discount"), Number(root, "tax"), Number(root, "paidAmount"), Text(root, "paymentMode"), Text(root, "notes"), Text(root, "parkedAt"))
            {
                IsReadable = true,
            };
        }
    }

    /// <summary>An integer field; a non-integral value is null, or unreadable when <paramref name="strict"/>.</summary>
    private static long? IntOrNull(JsonElement obj, string name, bool strict)
    {
        if (!obj.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // The literal check rejects 5.0 and 1e2 even though both hold whole values, and
        // TryGetInt64 rejects integers outside the long range, such as 9223372036854775808.
        if (value.ValueKind == JsonValueKind.Number && IsIntegerLiteral(value.GetRawText()) && value.TryGetInt64(out long integer))
        {
            return integer;
        }

        if (!strict)
        {
            return null;
        }

        throw Unreadable(name);
    }

    private static decimal? Number(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.Number)
        {
            throw Unreadable(name);
        }

        // The number passes through a double before Dec.FromReal converts it, so the stored
        // literal is read only at double precision.
        return Dec.FromReal(value.GetDouble());
    }

    private static string? Text(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            throw Unreadable(name);
        }

        return value.GetString();
    }

    /// <summary>Whether a number literal has neither a fraction nor an exponent.</summary>
    private static bool IsIntegerLiteral(string raw) => !raw.Contains('.', StringComparison.Ordinal) && !raw.Contains('e', StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every wrong-kind field surfaces as this one DomainException code, and the message names the
    /// field that failed.
    /// </summary>
    private static DomainException Unreadable(string field) => new(
        "parked_cart_unreadable", $"This held bill cannot be read ({field}). Discard it and enter the goods again.");

    private static string Int(long? value) => value is long n ? n.ToString(CultureInfo.InvariantCulture) : "null";

    /// <summary>
    /// A decimal is converted to a real before DartText formats it.
    /// </summary>
    private static string Dbl(decimal? value) => value is decimal d ? DartText.ToDartString(Dec.ToReal(d)) : "null";

    /// <summary>A JSON string literal.</summary>
    internal static string Str(string? s)
    {
        if (s is null)
        {
            return "null";
        }

        var sb = new StringBuilder(s.Length + 2).Append('"');
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Every char above the backslash skips the control and quote checks below. All
            // surrogates (U+D800 to U+DFFF) fall in this range, which is why pairing is checked
            // only here.
            if (c > '\\')
            {
                // A lone surrogate is written as a \u escape
                bool unpaired = char.IsHighSurrogate(c) && (i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1]))
                    || char.IsLowSurrogate(c) && (i <= 0 || !char.IsHighSurrogate(s[i - 1]));
                if (unpaired)
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }

                continue;
            }

            if (c < ' ')
            {
                sb.Append(c switch
                {
                    '\b' => "\\b",
                    '\t' => "\\t",
                    '\n' => "\\n",
                    '\f' => "\\f",
                    '\r' => "\\r",
                    _ => "\\u00" + ((int)c).ToString("x2", CultureInfo.InvariantCulture),
                });
                continue;
            }

            // Only the quote and the backslash remain to be escaped here, and every other char
            // from the space up to the backslash is copied as it is.
            if (c == '"' || c == '\\')
            {
                sb.Append('\\').Append(c);
                continue;
            }

            sb.Append(c);
        }

        return sb.Append('"').ToString();
    }

    /// <summary>The cart with no goods in it.</summary>
    public static readonly ParkedCart Empty = new([], null, null, null, null, null, null!);
}
