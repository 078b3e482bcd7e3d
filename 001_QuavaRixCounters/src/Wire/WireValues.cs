/*
 * Converts SQLite values, parameterised statements and result sets to JSON for the wire and parses
 * them back from JsonElement. ToNode and FromElement are the value pair the other methods build
 * on: integers and text travel as plain JSON, reals and blobs as one-property objects tagged r and
 * b, and null as JSON null. Arguments, Statement and Statements produce what ReadStatement and
 * ReadStatements consume, and Rows produces what ReadRows consumes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuavaRix.Data.Remote;

namespace QuavaRix.Counters.Wire;

/// <summary>
/// SQLite values and SQL rows in their JSON form.
///
/// Typed tags keep the types SQLite hands back intact: strings that look like numbers stay
/// strings, and reals keep their full precision.
/// </summary>
public static class WireValues
{
    /// <summary>
    /// An int is widened to long, so both read back as long. A real is written as a round-trip
    /// string, so 0.1 becomes {"r":"0.1"} and parses back to the same double. Any other type
    /// throws.
    /// </summary>
    public static JsonNode? ToNode(object? value) => value switch
    {
        null or DBNull          => null,
        long integer            => JsonValue.Create(integer),
        int integer             => JsonValue.Create((long)integer),
        double real             => new JsonObject { ["r"] = real.ToString("R", CultureInfo.InvariantCulture) },
        string text             => JsonValue.Create(text),
        byte[] bytes            => new JsonObject { ["b"] = Convert.ToBase64String(bytes) },
        _ => throw new InvalidOperationException($"A {value.GetType().Name} is not a SQLite value.")
    };

    public static object? FromElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Null or JsonValueKind.Undefined:
                return null;
            // Only bare numbers that fit a long are accepted; 1.5 or 1e30 falls through to
            // FormatException, since reals are expected under the r tag.
            case JsonValueKind.Number when element.TryGetInt64(out var integer):
                return integer;
            case JsonValueKind.String:
                return element.GetString();
            // An object is checked for r before b; an object with neither property is rejected.
            case JsonValueKind.Object when element.TryGetProperty("r", out var real):
                return double.Parse(real.GetString()!, NumberStyles.Float, CultureInfo.InvariantCulture);
            case JsonValueKind.Object when element.TryGetProperty("b", out var b64):
                return Convert.FromBase64String(b64.GetString()!);
            default:
                throw new FormatException("Not a wire value.");
        }
    }

    public static JsonArray Arguments(IReadOnlyList<SqlArgument> arguments)
    {
        var node = new JsonArray();
        foreach (var argument in arguments)
            node.Add(new JsonObject { ["n"] = argument.Name, ["v"] = ToNode(argument.Value) });
        return node;
    }

    public static JsonObject Statement(SqlStatement statement) => new()
    {
        ["sql"]  = statement.Sql,
        ["args"] = Arguments(statement.Arguments)
    };

    public static JsonArray Statements(IReadOnlyList<SqlStatement> statements)
    {
        var node = new JsonArray();
        foreach (var statement in statements) node.Add(Statement(statement));
        return node;
    }

    public static SqlStatement ReadStatement(JsonElement element)
    {
        var sql = element.GetProperty("sql").GetString()
            ?? throw new FormatException("A statement has no SQL.");
        var arguments = new List<SqlArgument>();

        // When args is absent or is not an array, the statement has no arguments.
        if (element.TryGetProperty("args", out var args) && args.ValueKind == JsonValueKind.Array)
            foreach (var argument in args.EnumerateArray())
                arguments.Add(new SqlArgument(
                    argument.GetProperty("n").GetString()!,
                    argument.TryGetProperty("v", out var v) ? FromElement(v) : null));

        return new SqlStatement(sql, arguments);
    }

    public static IReadOnlyList<SqlStatement> ReadStatements(JsonElement element) =>
        element.EnumerateArray().Select(ReadStatement).ToList();

    public static JsonObject Rows(SqlRows rows)
    {
        var columns = new JsonArray();
        foreach (var column in rows.Columns) columns.Add(column);

        var data = new JsonArray();
        foreach (var row in rows.Rows)
        {
            var cells = new JsonArray();
            foreach (var cell in row) cells.Add(ToNode(cell));
            data.Add(cells);
        }

        return new JsonObject { ["columns"] = columns, ["rows"] = data };
    }

    public static SqlRows ReadRows(JsonElement element)
    {
        var columns = element.GetProperty("columns").EnumerateArray()
            .Select(c => c.GetString()!).ToList();

        var rows = new List<object?[]>();
        foreach (var row in element.GetProperty("rows").EnumerateArray())
        {
            // Each row is sized by the column count: extra cells are skipped and missing ones stay
            // null, so columns [a, b] with row [1] read as {1, null}.
            var values = new object?[columns.Count];
            var index = 0;
            foreach (var cell in row.EnumerateArray())
            {
                if (index < values.Length) values[index] = FromElement(cell);
                index++;
            }
            rows.Add(values);
        }

        return new SqlRows(columns, rows);
    }
}
