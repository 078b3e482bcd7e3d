/*
 * Turns a JSON request from a 1.x counter into a SqlStatement. Raw passes the counter's SQL
 * through, while Query, Insert, Update and Delete build the SQL from the request's properties,
 * quoting table and value-column names with Quote and reading fields through Text, Number, Row and
 * Values. Every path ends with parameters named ?1, ?2 and so on, either from Name directly or
 * from Numbered rewriting bare ? marks, so the names in the SQL match those in the argument list.
 * Update numbers its SET values first and its WHERE arguments after them. WriteValue goes the
 * other way and writes one result value into JSON.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using QuavaRix.Data.Remote;

namespace QuavaRix.Counters.Host;

/// <summary>
/// A 1.x counter's request, in the shape of the sqflite call it made on its own file (rawQuery, query,
/// insert, update, delete), as the statement the main counter runs; and a value written back the way
/// 1.x reads it. sqflite's <c>?</c> placeholders are numbered (<c>?1</c>, <c>?2</c>, ...) so each
/// argument binds by name.
/// </summary>
internal static class LegacySqlBuilder
{
    /// <summary>
    /// These are the only accepted conflictAlgorithm names, matched ignoring case; any other string
    /// gives no OR clause, so it never reaches the SQL.
    /// </summary>
    private static readonly HashSet<string> Conflicts = new(StringComparer.OrdinalIgnoreCase)
    {
        "rollback", "abort", "fail", "ignore", "replace",
    };

    /// <summary><c>{sql, arguments}</c>: the counter's own statement.</summary>
    public static SqlStatement Raw(JsonElement req) =>
        Numbered(Text(req, "sql") ?? throw new FormatException("The request has no SQL."), Values(req, "arguments"), 0);

    /// <summary><c>{table, distinct, columns, where, whereArgs, groupBy, having, orderBy, limit, offset}</c>.</summary>
    public static SqlStatement Query(JsonElement req)
    {
        var sql = new StringBuilder("SELECT ");
        if (req.TryGetProperty("distinct", out var d) && d.ValueKind == JsonValueKind.True) sql.Append("DISTINCT ");
        // Column strings are appended as given, without quoting. A null entry becomes an empty
        // string, and a missing or empty list selects *.
        var columns = req.TryGetProperty("columns", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().Select(e => e.GetString() ?? string.Empty).ToList() : [];
        sql.Append(columns.Count == 0 ? "*" : string.Join(", ", columns));
        sql.Append(" FROM ").Append(Quote(Table(req)));
        // Each clause is the request's raw text and is added only when it has non-whitespace
        // content; its bare ? marks are numbered later, when Numbered scans the whole statement.
        Clause(sql, " WHERE ", Text(req, "where"));
        Clause(sql, " GROUP BY ", Text(req, "groupBy"));
        Clause(sql, " HAVING ", Text(req, "having"));
        Clause(sql, " ORDER BY ", Text(req, "orderBy"));
        // Number accepts only whole numbers that fit a long, so a limit of 10.5 or "10" is left
        // out.
        if (Number(req, "limit") is { } limit) sql.Append(" LIMIT ").Append(limit.ToString(CultureInfo.InvariantCulture));
        if (Number(req, "offset") is { } offset) sql.Append(" OFFSET ").Append(offset.ToString(CultureInfo.InvariantCulture));
        // whereArgs bind from ?1 because the SELECT has no other parameters.
        return Numbered(sql.ToString(), Values(req, "whereArgs"), 0);
    }

    /// <summary><c>{table, values, conflictAlgorithm}</c>.</summary>
    public static SqlStatement Insert(JsonElement req)
    {
        // Row keeps the JSON property order, which fixes both the column list and the numbering:
        // {"a":1,"b":2} gives ("a", "b") VALUES (?1, ?2).
        var values = Row(req);
        var sql = new StringBuilder("INSERT ");
        if (Conflict(req) is { } conflict) sql.Append("OR ").Append(conflict).Append(' ');
        sql.Append("INTO ").Append(Quote(Table(req)));
        // With no values, SQLite's DEFAULT VALUES form is used and the statement has no arguments.
        if (values.Count == 0) return SqlStatement.Plain(sql.Append(" DEFAULT VALUES").ToString());
        sql.Append(" (").Append(string.Join(", ", values.Select(v => Quote(v.Key)))).Append(") VALUES (")
            .Append(string.Join(", ", values.Select((_, i) => Name(i)))).Append(')');
        return new SqlStatement(sql.ToString(), [.. values.Select((v, i) => new SqlArgument(Name(i), v.Value))]);
    }

    /// <summary><c>{table, values, where, whereArgs, conflictAlgorithm}</c>.</summary>
    public static SqlStatement Update(JsonElement req)
    {
        var values = Row(req);
        // Unlike Insert, an empty values object is rejected, since SET needs at least one column.
        if (values.Count == 0) throw new FormatException("The update has no values.");
        var sql = new StringBuilder("UPDATE ");
        if (Conflict(req) is { } conflict) sql.Append("OR ").Append(conflict).Append(' ');
        // With values {"n":5} on table t this gives UPDATE "t" SET "n" = ?1.
        sql.Append(Quote(Table(req))).Append(" SET ")
            .Append(string.Join(", ", values.Select((v, i) => Quote(v.Key) + " = " + Name(i))));
        var set = values.Select((v, i) => new SqlArgument(Name(i), v.Value)).ToList();
        var where = Text(req, "where");
        if (string.IsNullOrWhiteSpace(where)) return new SqlStatement(sql.ToString(), set);
        // WHERE arguments are numbered after the SET ones: with two values, "id = ?" becomes "id =
        // ?3", which binds to the first whereArg.
        var filter = Numbered(where, Values(req, "whereArgs"), values.Count);
        return new SqlStatement(sql.Append(" WHERE ").Append(filter.Sql).ToString(), [.. set, .. filter.Arguments]);
    }

    /// <summary><c>{table, where, whereArgs}</c>.</summary>
    public static SqlStatement Delete(JsonElement req)
    {
        // As in Query, an empty where leaves out the WHERE clause, so the statement deletes every
        // row.
        var sql = new StringBuilder("DELETE FROM ").Append(Quote(Table(req)));
        Clause(sql, " WHERE ", Text(req, "where"));
        return Numbered(sql.ToString(), Values(req, "whereArgs"), 0);
    }

    /// <summary>A SQLite value as 1.x reads it: a blob as a list of bytes.</summary>
    public static void WriteValue(Utf8JsonWriter w, object? value)
    {
        // Only long, int, double, string and byte[] keep their own JSON type; any other value is
        // written as its invariant-culture string.
        switch (value)
        {
            case null or DBNull: w.WriteNullValue(); break;
            case long l: w.WriteNumberValue(l); break;
            case int i: w.WriteNumberValue(i); break;
            case double r: w.WriteNumberValue(r); break;
            case string s: w.WriteStringValue(s); break;
            // A blob becomes an array of numbers from 0 to 255, the same shape that Value reads
            // back into a byte array.
            case byte[] bytes:
                w.WriteStartArray();
                foreach (var b in bytes) w.WriteNumberValue(b);
                w.WriteEndArray();
                break;
            default: w.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
        }
    }

    // ------------------------------------------------------------------ pieces

    /// <summary>Numbers each bare <c>?</c> outside quotes and comments, from <paramref name="first"/> + 1.</summary>
    private static SqlStatement Numbered(string sql, IReadOnlyList<object?> arguments, int first)
    {
        var text = new StringBuilder(sql.Length + 8);
        var n = first;
        // Scans the text once and copies quoted strings, quoted names and comments whole, so a ?
        // inside them stays literal; with first 0, "a = ? AND b = '?'" becomes "a = ?1 AND b =
        // '?'".
        for (var i = 0; i < sql.Length; i++)
        {
            var ch = sql[i];
            char? close = ch switch { '\'' => '\'', '"' => '"', '`' => '`', '[' => ']', _ => null };
            if (close is { } end)
            {
                var stop = sql.IndexOf(end, i + 1);
                // An unclosed quote copies the rest of the text unchanged.
                stop = stop < 0 ? sql.Length - 1 : stop;
                text.Append(sql, i, stop - i + 1);
                i = stop;
            }
            else if (ch == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                var stop = sql.IndexOf('\n', i);
                stop = stop < 0 ? sql.Length - 1 : stop;
                text.Append(sql, i, stop - i + 1);
                i = stop;
            }
            else if (ch == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                var stop = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                stop = stop < 0 ? sql.Length - 1 : stop + 1;
                text.Append(sql, i, stop - i + 1);
                i = stop;
            }
            else if (ch == '?' && (i + 1 >= sql.Length || !char.IsAsciiDigit(sql[i + 1])))
            {
                // Only a ? that is not followed by a digit gets numbered, so ?3 is copied
                // unchanged; n counts up from first.
                text.Append(Name(n++));
            }
            else text.Append(ch);
        }
        // Arguments are named from first + 1 in list order, however many ? marks were replaced.
        return new SqlStatement(text.ToString(), [.. arguments.Select((v, i) => new SqlArgument(Name(first + i), v))]);
    }

    private static string Name(int index) => "?" + (index + 1).ToString(CultureInfo.InvariantCulture);

    private static void Clause(StringBuilder sql, string keyword, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text)) sql.Append(keyword).Append(text);
    }

    /// <summary>
    /// Double-quotes an identifier and doubles any quote inside it: my"t becomes "my""t".
    /// </summary>
    private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// A missing, non-string or empty table throws FormatException before any SQL is built.
    /// </summary>
    private static string Table(JsonElement req) =>
        Text(req, "table") is { Length: > 0 } table ? table : throw new FormatException("The request names no table.");

    private static string? Conflict(JsonElement req) =>
        Text(req, "conflictAlgorithm") is { } c && Conflicts.Contains(c) ? c.ToUpperInvariant() : null;

    private static List<KeyValuePair<string, object?>> Row(JsonElement req) =>
        req.TryGetProperty("values", out var v) && v.ValueKind == JsonValueKind.Object
            ? [.. v.EnumerateObject().Select(p => new KeyValuePair<string, object?>(p.Name, Value(p.Value)))]
            : [];

    private static List<object?> Values(JsonElement req, string name) =>
        req.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? [.. a.EnumerateArray().Select(Value)] : [];

    /// <summary>sqflite's values: a bool is stored as 1 or 0, a list of bytes as a blob.</summary>
    private static object? Value(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        JsonValueKind.Array => e.EnumerateArray().Select(b => b.GetByte()).ToArray(),
        _ => throw new FormatException("Not a value 1.x sends."),
    };

    private static string? Text(JsonElement req, string name) =>
        req.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static long? Number(JsonElement req, string name) =>
        req.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var n) ? n : null;
}
