using System.Globalization;
using System.Text.Json;
using QuavaRix.Core;

namespace QuavaRix.Domain.OpenReturns;

/// <summary>
/// One line of a saved return, stored as JSON: the product it put back, how much, at what
/// sale price, and - when it restocked - the batch it went to.
/// </summary>
public sealed record OpenReturnLine(
    long ProductId,
    string ProductName,
    string? UnitType,
    decimal Quantity,
    decimal Rate,
    decimal Total,
    long? BatchId,
    string? BatchNumber,
    decimal Cost,
    bool CreatedBatch);

/// <summary>
/// Writes a return's lines to one JSON document and reads them back. Decimal amounts are
/// written as invariant-culture strings.
/// </summary>
public static class OpenReturnLines
{
    public static string ToJson(IReadOnlyList<OpenReturnLine> lines)
    {
        // An empty list still writes "[]", so an empty return reads back as no lines rather than
        // failing.
        ArgumentNullException.ThrowIfNull(lines);
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartArray();
            foreach (var line in lines)
            {
                w.WriteStartObject();
                w.WriteNumber("product_id", line.ProductId);
                w.WriteString("product_name", line.ProductName);
                w.WriteString("unit_type", line.UnitType);
                // Amounts go out as strings, not JSON numbers, so a decimal such as 12.50 keeps
                // its scale and never passes through a double.
                w.WriteString("quantity", Text(line.Quantity));
                w.WriteString("rate", Text(line.Rate));
                w.WriteString("total", Text(line.Total));
                // The key is always written, as null when there is no batch, so every object has
                // the same shape.
                if (line.BatchId is { } batch) w.WriteNumber("batch_id", batch);
                else w.WriteNull("batch_id");
                w.WriteString("batch_number", line.BatchNumber);
                w.WriteString("cost", Text(line.Cost));
                w.WriteBoolean("created_batch", line.CreatedBatch);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }

        // The writer is disposed first, which flushes it; reading the stream before then could
        // miss bytes.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    public static IReadOnlyList<OpenReturnLine> FromJson(string? json)
    {
        // Null, empty or blank text is treated as a return with no lines.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<OpenReturnLine>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing product_id or product_name throws and drops every line, while other
            // missing fields fall back to defaults.
            return doc.RootElement.EnumerateArray().Select(e => new OpenReturnLine(
                e.GetProperty("product_id").GetInt64(),
                e.GetProperty("product_name").GetString() ?? string.Empty,
                Str(e, "unit_type"),
                Number(e, "quantity"),
                Number(e, "rate"),
                Number(e, "total"),
                e.TryGetProperty("batch_id", out var bid) && bid.ValueKind == JsonValueKind.Number
                    ? bid.GetInt64() : null,
                Str(e, "batch_number"),
                Number(e, "cost"),
                e.TryGetProperty("created_batch", out var cb) && cb.ValueKind == JsonValueKind.True))
                .ToList();
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            // A damaged document yields no lines at all, never a partial list.
            return Array.Empty<OpenReturnLine>();
        }
    }

    /// <summary>
    /// Invariant culture keeps the separator a dot, so 1.5 is not written as "1,5" on another
    /// locale.
    /// </summary>
    private static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A decimal stored as a string and read back with the invariant culture. A property that
    /// is absent, or not a string, reads as zero rather than throwing.
    /// </summary>
    private static decimal Number(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? decimal.Parse(v.GetString()!, CultureInfo.InvariantCulture)
            : 0m;
}
