/*
 * Converts change-feed entries to and from one JSON shape. ToJson builds the text by hand: strings
 * go through JsonSerializer, numbers are written in invariant culture, key parts use
 * WireValue.Write and row values use ChangeSet.AppendValues. Parse reverses this with
 * JsonDocument, WireValue.Read and ChangeSet.ReadValues. The derived "tables" array is written but
 * never read back, because Tables is recomputed from the rows.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace QuavaRix.Data.Replication;

/// <summary>One durable row of the change feed, in wire shape.</summary>
public sealed record FeedRow(
    string Table,
    long? Id,
    IReadOnlyList<object?>? Key,
    IReadOnlyDictionary<string, object?>? Values)
{
    /// <summary>The identifier the refusal path names — RowKey.Of over the row.</summary>
    public string Ident => RowKey.Of(Id, Key);
}

/// <summary>One feed entry: a committed change set or a refused one, with the
/// rows it touched, its refusals and its issues. The same JSON shape serves
/// the journal, transit files and replication.</summary>
public sealed record FeedEntry(
    long Seq,
    long Writer,
    string? Origin,
    string Status,
    string At,
    IReadOnlyList<FeedRow> Rows,
    IReadOnlyList<FeedRefusal> Refusals,
    IReadOnlyList<string> Issues)
{
    /// <summary>Distinct touched tables, compared case-insensitively, sorted ordinally.</summary>
    public IReadOnlyList<string> Tables =>
        Rows.Select(r => r.Table)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.Ordinal)
            .ToList();

    // One encoder for journal and transit.
    public string ToJson()
    {
        var sb = new StringBuilder(512);
        // Invariant culture keeps the digits and minus sign the same whatever the current culture
        // is.
        sb.Append("{\"seq\":").Append(Seq.ToString(CultureInfo.InvariantCulture))
          .Append(",\"writer\":").Append(Writer.ToString(CultureInfo.InvariantCulture))
          .Append(",\"origin\":").Append(Origin == null ? "null" : JsonSerializer.Serialize(Origin))
          .Append(",\"status\":").Append(JsonSerializer.Serialize(Status))
          .Append(",\"at\":").Append(JsonSerializer.Serialize(At))
          .Append(",\"tables\":").Append(JsonSerializer.Serialize(Tables))
          .Append(",\"rows\":[");

        for (var i = 0; i < Rows.Count; i++)
        {
            var r = Rows[i];
            sb.Append(i == 0 ? string.Empty : ",").Append("{\"t\":").Append(JsonSerializer.Serialize(r.Table));
            // A row with an Id writes only "id". Otherwise it writes "k", and a null Key becomes
            // "k":[], which Parse reads back as an empty list rather than null.
            if (r.Id is { } id) sb.Append(",\"id\":").Append(id.ToString(CultureInfo.InvariantCulture));
            else sb.Append(",\"k\":[").Append(string.Join(",", (r.Key ?? Array.Empty<object?>()).Select(WireValue.Write))).Append(']');
            sb.Append(",\"v\":");
            // Null Values becomes JSON null, which Parse at the "v" step maps back to null.
            if (r.Values == null) sb.Append("null"); else ChangeSet.AppendValues(sb, r.Values);
            sb.Append('}');
        }

        // The anonymous object gives the lowercase property names that Parse and Str look up. Null
        // table, ident or column values are written as JSON null and read back as null.
        sb.Append("],\"refusals\":").Append(JsonSerializer.Serialize(
              Refusals.Select(r => new { code = r.Code, message = r.Message, table = r.Table, ident = r.Ident, column = r.Column })))
          .Append(",\"issues\":").Append(JsonSerializer.Serialize(Issues)).Append('}');
        return sb.ToString();
    }

    public static FeedEntry Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // The document is disposed on return, so the overload below enumerates rows and refusals
        // with ToList while it is still open.
        return Parse(doc.RootElement);
    }

    public static FeedEntry Parse(JsonElement root)
    {
        var rows = root.GetProperty("rows").EnumerateArray().Select(r =>
        {
            var t = r.GetProperty("t").GetString()!;
            // An id is taken only when it is a JSON number. A row carrying both "id" and "k" keeps
            // both on read.
            long? id = r.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt64() : null;
            IReadOnlyList<object?>? key = r.TryGetProperty("k", out var k) && k.ValueKind == JsonValueKind.Array
                ? k.EnumerateArray().Select(WireValue.Read).ToList() : null;
            // "v" is required: GetProperty throws if it is absent, though an explicit null is
            // allowed.
            var vals = r.GetProperty("v").ValueKind == JsonValueKind.Null ? null : ChangeSet.ReadValues(r.GetProperty("v"));
            return new FeedRow(t, id, key, vals);
        }).ToList();
        // Refusals and issues are optional on read and default to empty lists. Code and message
        // are still required within each refusal.
        var refusals = root.TryGetProperty("refusals", out var rf)
            ? rf.EnumerateArray().Select(x => new FeedRefusal(x.GetProperty("code").GetString()!, x.GetProperty("message").GetString()!,
                  Str(x, "table"), Str(x, "ident"), Str(x, "column"))).ToList()
            : new List<FeedRefusal>();
        var issues = root.TryGetProperty("issues", out var iss) ? iss.EnumerateArray().Select(x => x.GetString()!).ToList() : new List<string>();
        // Seq, writer, origin and status are required. A missing or null "at" becomes an empty
        // string.
        return new FeedEntry(root.GetProperty("seq").GetInt64(), root.GetProperty("writer").GetInt64(),
            root.GetProperty("origin").ValueKind == JsonValueKind.Null ? null : root.GetProperty("origin").GetString(),
            root.GetProperty("status").GetString()!,
            root.TryGetProperty("at", out var at) ? at.GetString() ?? string.Empty : string.Empty, rows, refusals, issues);
    }

    /// <summary>
    /// Missing or non-string properties yield null rather than throwing.
    /// </summary>
    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
