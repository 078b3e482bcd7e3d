using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using QuavaRix.Data.Mirror;

namespace QuavaRix.Data.Replication;

/// <summary>
/// A set of changed rows, and the stored shape a row is written in on the other side.
/// </summary>
public sealed class ChangeSet
{
    /// <summary>
    /// What this set of changes is written as. A reader that holds another format neither
    /// reads these nor advances the cursor past them.
    /// </summary>
    public const int Format = 2;

    /// <summary>
    /// Together with Writer, identifies the transaction; every piece of one change carries the same
    /// value, and reassembly takes it from the first piece.
    /// </summary>
    public required string Txn { get; init; }

    public required long Writer { get; init; }

    public required IReadOnlyList<RowChange> Rows { get; init; }

    /// <summary>
    /// Every table the set changed, each once. An operator's log shows what changed without
    /// reading each row; the server's own receive filter does not.
    /// </summary>
    public IReadOnlyList<string> Tables =>
        [.. Rows.Select(r => r.Table).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal)];

    /// <summary>
    /// One piece of a change: the same transaction, in the shape everything else is read in,
    /// with just some of its rows. A change is cut into pieces no bigger than a request can
    /// carry (<see cref="PcOutboxSink.Accept"/>), so <paramref name="part"/> and
    /// <paramref name="parts"/> let the pieces be put back together — and noticed when one
    /// does not arrive.
    /// </summary>
    public static string Payload(string txn, long writer, int part, int parts, IReadOnlyList<byte[]> rows)
    {
        // Built by hand, because the rows are already text: routed through JsonSerializer the
        // whole change payload would be parsed and written twice.
        ArrayBufferWriter<byte> buffer = new(rows.Sum(r => r.Length + 1) + 160);
        // The writer only frames the rows; each row's bytes are copied in as they are, so a row
        // must already be complete, valid JSON from Serialize.
        using (Utf8JsonWriter json = new(buffer, MirrorRows.WriterOptions))
        {
            json.WriteStartObject();
            json.WriteNumber("format", Format);
            json.WriteString("txn", txn);
            json.WriteNumber("writer", writer);
            json.WriteNumber("part", part);
            json.WriteNumber("parts", parts);
            json.WriteStartArray("rows");
            foreach (byte[] row in rows)
            {
                // Validation is skipped because every row came from Serialize; a malformed row
                // here would pass straight into the payload unchecked.
                json.WriteRawValue(row, skipInputValidation: true);
            }

            json.WriteEndArray();
            json.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// The whole change as a single piece, part 1 of 1, which is the only shape Parse accepts
    /// without assembly.
    /// </summary>
    public string ToJson() => Payload(Txn, Writer, 1, 1, [.. Rows.Select(Serialize)]);

    /// <summary>One row in the culture-neutral shape both sides persist unchanged (<see cref="WireValue"/>).</summary>
    public static byte[] Serialize(RowChange row)
    {
        StringBuilder text = new(256);
        // The table name goes through JsonSerializer so quotes or control characters in it are
        // escaped; the short keys t, id, k, op, v, o and d are what ParseRow reads back.
        text.Append("{\"t\":").Append(JsonSerializer.Serialize(row.Table));
        if (row.Id is { } id)
        {
            // A row with a stable id is addressed by it alone, written invariantly so a culture's
            // digit grouping never reaches the wire.
            text.Append(",\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            // A row without an id is addressed by its key values instead; a null key is written as
            // an empty array, never omitted.
            text.Append(",\"k\":[").Append(string.Join(",", (row.Key ?? []).Select(WireValue.Write))).Append(']');
        }

        // Anything that is not Insert or Update is written as a delete, so a new RowOp value would
        // travel as 'd'.
        text.Append(",\"op\":\"").Append(row.Op switch
        {
            RowOp.Insert => 'i',
            RowOp.Update => 'u',
            _ => 'd',
        }).Append('"');
        text.Append(",\"v\":");
        AppendValues(text, row.Values);
        // Old and Delta are written only when non-empty; ParseRow reads their absence back as
        // null, not as an empty dictionary.
        if (row.Old is { Count: > 0 } old)
        {
            text.Append(",\"o\":");
            AppendValues(text, old);
        }

        if (row.Delta is { Count: > 0 } delta)
        {
            text.Append(",\"d\":{");
            bool first = true;
            foreach ((string column, string change) in delta)
            {
                text.Append(first ? string.Empty : ",").Append(JsonSerializer.Serialize(column))
                    .Append(':').Append(JsonSerializer.Serialize(change));
                first = false;
            }

            text.Append('}');
        }

        text.Append('}');
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    internal static void AppendValues(StringBuilder text, IReadOnlyDictionary<string, object?> values)
    {
        text.Append('{');
        bool first = true;
        foreach ((string column, object? value) in values)
        {
            text.Append(first ? string.Empty : ",").Append(JsonSerializer.Serialize(column))
                .Append(':').Append(WireValue.Write(value));
            first = false;
        }

        text.Append('}');
    }

    /// <summary>
    /// Reads one piece of a change. Refuses a format this build does not hold, so a change
    /// that means one thing to the writer cannot be applied as if it meant another.
    /// </summary>
    public static Part ParsePart(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        return ParsePart(document.RootElement);
    }

    /// <inheritdoc cref="ParsePart(string)"/>
    public static Part ParsePart(JsonElement root)
    {
        // A missing format counts the same as a wrong one, and a non-numeric format throws from
        // GetInt32 instead.
        if (!root.TryGetProperty("format", out JsonElement format) || format.GetInt32() != Format)
        {
            // A change written in another format does not apply; advancing the cursor past it
            // would leave this machine in silent disagreement.
            throw new FormatException("Not a format-2 change.");
        }

        string txn = root.GetProperty("txn").GetString()
            ?? throw new FormatException("A change without its txn.");
        long writer = root.GetProperty("writer").GetInt64();
        // A payload without part/parts reads as part 1 of 1, the whole change in a single piece.
        int number = root.TryGetProperty("part", out JsonElement part) ? part.GetInt32() : 1;
        int parts = root.TryGetProperty("parts", out JsonElement count) ? count.GetInt32() : 1;
        List<RowChange> rows = [.. root.GetProperty("rows").EnumerateArray().Select(ParseRow)];
        return new Part(txn, writer, number, parts, rows);
    }

    /// <summary>
    /// One piece of a change: the same transaction, in the shape everything else is read in,
    /// with just some of its rows. A change is cut into pieces no bigger than a request can
    /// carry (<see cref="PcOutboxSink.Accept"/>), so <paramref name="Number"/> and
    /// <paramref name="Parts"/> let the pieces be put back together — and noticed when one
    /// does not arrive.
    /// </summary>
    public sealed record Part(string Txn, long Writer, int Number, int Parts, IReadOnlyList<RowChange> Rows);

    /// <summary>
    /// Puts the pieces of a change back together — but only when they are all of it, in
    /// order. A piece that did not arrive is waited for, not applied past.
    /// </summary>
    public static ChangeSet? Assemble(IEnumerable<Part> parts)
    {
        // Parts may arrive in any order; they are sorted by number before checking.
        List<Part> ordered = [.. parts.OrderBy(p => p.Number)];
        // The first part's declared count must equal the number held and numbers must run 1..n
        // with no gap or duplicate. For example parts 1, 3 of 3 gives null, and 1, 2, 2 of 3 also
        // gives null, because the third is not numbered 3.
        if (ordered.Count == 0 || ordered[0].Parts != ordered.Count ||
            ordered.Select((p, i) => p.Number == i + 1).Any(ok => !ok))
        {
            return null;
        }

        // Txn and Writer are taken from the first part only; the parts are not checked to agree
        // with each other.
        return new ChangeSet
        {
            Txn = ordered[0].Txn,
            Writer = ordered[0].Writer,
            Rows = [.. ordered.SelectMany(p => p.Rows)],
        };
    }

    /// <summary>
    /// Reads a change that is expected to be all of itself — what a device writes. One that
    /// is arriving in pieces is read with <see cref="ParsePart(string)"/> and
    /// <see cref="Assemble"/>.
    /// </summary>
    public static ChangeSet Parse(string json)
    {
        Part part = ParsePart(json);
        // A multi-part piece read here alone would silently drop the other parts' rows.
        if (part.Parts != 1)
        {
            throw new FormatException("A change of several parts must be assembled from them.");
        }

        return new ChangeSet { Txn = part.Txn, Writer = part.Writer, Rows = part.Rows };
    }

    public static RowChange ParseRow(JsonElement row)
    {
        string table = row.GetProperty("t").GetString() ?? throw new FormatException("A row without its table.");
        long? id = row.TryGetProperty("id", out JsonElement keep) && keep.ValueKind == JsonValueKind.Number
            ? keep.GetInt64()
            : null;
        IReadOnlyList<object?>? key = row.TryGetProperty("k", out JsonElement columns) && columns.ValueKind == JsonValueKind.Array
            ? [.. columns.EnumerateArray().Select(WireValue.Read)]
            : null;
        RowOp op = row.GetProperty("op").GetString() switch
        {
            "i" => RowOp.Insert,
            "u" => RowOp.Update,
            "d" => RowOp.Delete,
            var other => throw new FormatException($"'{other}' is not a row operation."),
        };
        return new RowChange
        {
            Table = table,
            Id = id,
            Key = key,
            Op = op,
            Values = ReadValues(row.GetProperty("v")),
            Old = row.TryGetProperty("o", out JsonElement old) && old.ValueKind == JsonValueKind.Object
                ? ReadValues(old)
                : null,
            Delta = row.TryGetProperty("d", out JsonElement delta) && delta.ValueKind == JsonValueKind.Object
                ? delta.EnumerateObject().ToDictionary(e => e.Name, e => e.Value.GetString() ?? "0", StringComparer.OrdinalIgnoreCase)
                : null,
        };
    }

    internal static Dictionary<string, object?> ReadValues(JsonElement values)
    {
        Dictionary<string, object?> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty property in values.EnumerateObject())
        {
            result[property.Name] = WireValue.Read(property.Value);
        }

        return result;
    }
}
