using System.Globalization;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Returns;

namespace QuavaRix.Domain.Adjustments;

/// <summary>Which balance a bill adjustment writes to, passing through to returns.</summary>
public static class AdjustmentBooks
{
    /// <summary>The walk-in book.</summary>
    /// <returns>The literal stored on the adjustment.</returns>
    public const string Retail = "retail";

    /// <summary>The spine book.</summary>
    /// <returns>The literal stored on the adjustment.</returns>
    public const string Wholesale = "wholesale";

    /// <summary>Maps the stored literal to the typed return book.</summary>
    /// <param name="book">retail or wholesale; null reads as retail.</param>
    /// <returns>The return book; throws for a value outside the table.</returns>
    public static ReturnBook Of(string book) => book switch
    {
        null or Retail => ReturnBook.Retail,
        Wholesale => ReturnBook.Wholesale,
        _ => throw new DomainException("adjustment_book_invalid", "The book is retail or wholesale.")
    };
}

/// <summary>Serialisation of an adjustment's line pairs.</summary>
public static class AdjustmentLines
{
    /// <summary>Null for an empty list, which the column takes as not recorded.</summary>
    /// <param name="lines">The pairs.</param>
    /// <returns>The JSON.</returns>
    public static string? ToJson(IReadOnlyList<AdjustmentLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        // An empty list is stored as null rather than "[]", so FromJson treats both the same and a
        // stationery note has no JSON to parse.
        if (lines.Count == 0) { return null; }
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            // The lines are written as an array of objects, one per pair, in the list's order.
            w.WriteStartArray();
            // Written as text, the same as every other decimal these pages write, so no
            // precision is lost to a JSON number's float reading.
            foreach (var l in lines)
            {
                w.WriteStartObject();
                // The sale item id is the only number written as a JSON number, since it is a
                // whole long and reads back without loss through GetInt64.
                w.WriteNumber("sale_item_id", l.SaleItemId);
                w.WriteString("product_name", l.ProductName);
                // Invariant culture keeps the decimal point a dot whatever the server's culture,
                // so 12.5 is written as "12.5" and FromJson, parsing with the same culture, reads
                // back exactly 12.5.
                w.WriteString("quantity", l.Quantity.ToString(CultureInfo.InvariantCulture));
                // A null unit type is written as JSON null, which FromJson reads back as null
                // because it only accepts a string value.
                w.WriteString("unit_type", l.UnitType);
                // The old and new rates follow the same text rule; the pair's difference is taken
                // from them when the draft is summed.
                w.WriteString("old_rate", l.OldRate.ToString(CultureInfo.InvariantCulture));
                w.WriteString("new_rate", l.NewRate.ToString(CultureInfo.InvariantCulture));
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        // The writer is disposed by the end of the block above, which flushes it, so the stream
        // holds the full array before it is read here.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>A malformed column reads as no lines rather than failing the list.</summary>
    /// <param name="json">The stored lines, null for a stationery note.</param>
    /// <returns>The pairs.</returns>
    public static IReadOnlyList<AdjustmentLine> FromJson(string? json)
    {
        // Null, empty and whitespace-only columns all mean no lines, which is how ToJson stores an
        // empty list.
        if (string.IsNullOrWhiteSpace(json)) { return []; }
        try
        {
            // Parsing follows the key names ToJson writes; a missing required key raises
            // KeyNotFoundException and a root that is not an array raises
            // InvalidOperationException, both caught below.
            using var doc = JsonDocument.Parse(json);
            // The decimals are read back from text, the way they were written.
            return doc.RootElement.EnumerateArray().Select(static e => new AdjustmentLine(
                e.GetProperty("sale_item_id").GetInt64(),
                e.GetProperty("product_name").GetString() ?? string.Empty,
                decimal.Parse(e.GetProperty("quantity").GetString()!, CultureInfo.InvariantCulture),
                e.TryGetProperty("unit_type", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null,
                decimal.Parse(e.GetProperty("old_rate").GetString()!, CultureInfo.InvariantCulture),
                decimal.Parse(e.GetProperty("new_rate").GetString()!, CultureInfo.InvariantCulture))).ToList();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            // Any parse failure drops every line of the note, not just the bad entry, so a single
            // damaged pair hides the whole list; the record still loads with its amount and
            // reason.
            return [];
        }
    }
}

/// <summary>One bill adjustment, as the register, the list and the print read it.</summary>
/// <param name="Uuid">Offline identity.</param>
/// <param name="Number">The adjustment's reference.</param>
/// <param name="BillId">The sale, never reassigned.</param>
/// <param name="InvoiceNumber">The bill's invoice reference at the time.</param>
/// <param name="CustomerId">The money's creditor, null for a walk-in bill.</param>
/// <param name="CustomerName">The customer, for the list and the print.</param>
/// <param name="Date">The date in its legacy text form, as stored.</param>
/// <param name="Amount">The change to the bill, signed; <see cref="IsReduction"/> reads its sign.</param>
/// <param name="ExtraAmount">The handling charge.</param>
/// <param name="Mode">The adjustment's mode.</param>
/// <param name="Lines">Its pairs, or none for a stationery note; taken when first saved.</param>
/// <param name="Reason">Free text.</param>
/// <param name="BalanceAfter">The bill's outstanding after, null when not recorded.</param>
/// <param name="CreatedBy">The staff member, null only for rows inserted from outside
/// the application.</param>
public sealed record BillAdjustment(
    string Uuid,
    string Number,
    long BillId,
    string? InvoiceNumber,
    long? CustomerId,
    string? CustomerName,
    string Date,
    decimal Amount,
    decimal ExtraAmount,
    string Mode,
    IReadOnlyList<AdjustmentLine> Lines,
    string Reason,
    decimal? BalanceAfter,
    long? CreatedBy)
{
    /// <summary>True where the amount is negative.</summary>
    /// <returns>True when the saved change was negative.</returns>
    public bool IsReduction => Amount < 0;

    /// <summary>Debit or credit note.</summary>
    /// <returns>The title the print uses.</returns>
    public string Title => IsReduction ? "Credit Note" : "Debit Note";

    /// <summary>The legacy date parsed for display.</summary>
    /// <returns>The date, null when unrecorded or unparseable.</returns>
    public DateTime? DateValue => LegacyDates.TryParse(Date);

    /// <summary>Which balance the money was carried to.</summary>
    /// <returns><see cref="AdjustmentBooks.Retail"/> or <see cref="AdjustmentBooks.Wholesale"/>
    /// as stored.</returns>
    public string Book { get; init; } = AdjustmentBooks.Retail;

    /// <summary>True for the wholesale book.</summary>
    /// <returns>True when the book is wholesale.</returns>
    public bool IsWholesale => Book == AdjustmentBooks.Wholesale;

    /// <summary>The adjustment that removed this note.</summary>
    /// <returns>The uuid, null for a normal note.</returns>
    public string? CancelledByUuid { get; init; }

    /// <summary>The note this one removes.</summary>
    /// <returns>The uuid, null for a normal note.</returns>
    public string? ReversesUuid { get; init; }

    /// <summary>The stored <c>bill_balance_change</c>: how much the bill's outstanding moved.</summary>
    /// <returns>The signed change, null when not recorded.</returns>
    public decimal? BillBalanceChange { get; init; }

    /// <summary>True when another adjustment has removed this one.</summary>
    /// <returns>True when cancelled.</returns>
    public bool IsCancelled => CancelledByUuid is not null;

    /// <summary>True for a note that removes another.</summary>
    /// <returns>True when reversing.</returns>
    public bool IsReverse => ReversesUuid is not null;

    /// <summary>Reads an adjustment row.</summary>
    /// <param name="r">uuid, adjustment_number, bill_id, invoice_number, customer_id, customer_name,
    /// adjustment_date, amount, extra_amount, mode, lines, reason, balance_after, created_by
    /// and book; cancelled_by_uuid, reverses_uuid and bill_balance_change when present.</param>
    /// <returns>The adjustment.</returns>
    internal static BillAdjustment FromRow(DbRow r) => new(
        r.TextOrEmpty("uuid"),
        r.TextOrEmpty("adjustment_number"),
        r.Long("bill_id"),
        r.Text("invoice_number"),
        r.NullableLong("customer_id"),
        r.Text("customer_name"),
        r.TextOrEmpty("adjustment_date"),
        r.Dec("amount"),
        r.Dec("extra_amount"),
        r.TextOrEmpty("mode"),
        AdjustmentLines.FromJson(r.Text("lines")),
        r.TextOrEmpty("reason"),
        r.NullableDec("balance_after"),
        r.NullableLong("created_by"))
    {
        // A row with no book value falls back to retail, matching AdjustmentBooks.Of, which also
        // reads null as retail.
        Book = r.Text("book") ?? AdjustmentBooks.Retail,
        CancelledByUuid = r.Has("cancelled_by_uuid") ? r.Text("cancelled_by_uuid") : null,
        ReversesUuid = r.Has("reverses_uuid") ? r.Text("reverses_uuid") : null,
        BillBalanceChange = r.Has("bill_balance_change") ? r.NullableDec("bill_balance_change") : null
    };
}
