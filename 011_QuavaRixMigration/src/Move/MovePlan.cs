using System.Globalization;
using System.Text.RegularExpressions;

namespace QuavaRix.Migration.Move;

/// <summary>
/// One column as the source holds it. Everything MovePlan needs to decide a type, and
/// nothing it does not.
///
/// Classes is null when the column's storage classes were not read. A column whose
/// affinity none of R1, R2 and R3 covers needs them, because R4 decides by them.
/// </summary>
public sealed record SourceColumn(
    string Name,
    string Declared,
    string Affinity,
    bool NotNull,
    string? Default,
    int PkIndex,
    ClassCounts? Classes);

/// <summary>
/// How many stored values of each class a column holds.
/// </summary>
public sealed record ClassCounts(
    long Null,
    long Integer,
    long Real,
    long Text,
    long Blob,
    long TextWithNul)
{
    /// <summary>
    /// True when every stored, non-NULL value is of exactly one of these classes and there
    /// is at least one value of it.
    /// </summary>
    public bool Only(params string[] classes)
    {
        var present = new[] { ("integer", Integer), ("real", Real), ("text", Text), ("blob", Blob) }
            .Where(pair => pair.Item2 > 0)
            .Select(pair => pair.Item1)
            .ToArray();
        return present.Length == 1 && classes.Contains(present[0]);
    }

    public override string ToString() => $"null={Null} integer={Integer} real={Real} text={Text} blob={Blob}";
}

/// <summary>
/// One FOREIGN KEY of one source table: the columns that reference and the columns
/// referenced, both together and in order.
/// </summary>
public sealed record SourceForeignKey(
    int Id,
    string Parent,
    IReadOnlyList<string> From,
    IReadOnlyList<string> To,
    string OnUpdate,
    string OnDelete);

/// <summary>
/// One column of one table and the type it is to be moved as, with the documented rule
/// that decides the type. Carrying the rule keeps the "no invented conversion" contract
/// auditable: every ALTER that ships names the rule it implements.
/// </summary>
public sealed record ColumnPlan(
    SourceColumn Source,
    PgType Type,
    string Rule)
{
    public string SqlType => Type switch
    {
        PgType.Bigint => "bigint",
        PgType.Double => "double precision",
        PgType.Text => "text",
        _ => "bytea"
    };
}

/// <summary>
/// One table and its planned columns, in the table's own column order.
/// </summary>
public sealed record TablePlan(
    SourceTable Table,
    IReadOnlyList<ColumnPlan> Columns);

/// <summary>
/// The R1-R4 column-type rule from moving-the-data.md, and the rewrite that turns a column
/// DEFAULT from SQLite into Postgres.
///
/// The order is the document order. Do not reorder: the affinity rules R1, R2 and R3 are
/// asked before any stored value is looked at, and an empty column is decided before any
/// single-class rule of R4.
/// </summary>
public static partial class MovePlan
{
    public static TablePlan For(SourceTable table)
    {
        return new TablePlan(table, table.Columns.Select(column => Column(table, column)).ToList());
    }

    public static ColumnPlan Column(SourceTable table, SourceColumn column)
    {
        switch (column.Affinity)
        {
            case "INTEGER": return new ColumnPlan(column, PgType.Bigint, "R1");
            case "REAL": return new ColumnPlan(column, PgType.Double, "R2");
            case "TEXT": return new ColumnPlan(column, PgType.Text, "R3");
        }

        if (column.Classes is not { } classes)
            throw new InvalidOperationException(
                $"{table.Name}.{column.Name}: its storage classes were not read.");

        // An empty column holds no class to decide by: a NUMERIC affinity is moved as
        // double precision, any other as text.
        if (classes.Integer + classes.Real + classes.Text + classes.Blob == 0)
            return new ColumnPlan(column, column.Affinity == "NUMERIC" ? PgType.Double : PgType.Text, "R4-empty");

        if (classes.Only("integer")) return new ColumnPlan(column, PgType.Bigint, "R4");
        if (classes.Only("real")) return new ColumnPlan(column, PgType.Double, "R4");
        if (classes.Only("text")) return new ColumnPlan(column, PgType.Text, "R4");
        if (classes.Only("blob")) return new ColumnPlan(column, PgType.Bytea, "R4");

        throw new MoveRefusedException(
            $"{table.Name}.{column.Name} ({column.Declared}, {classes}): a column without a single storage class.");
    }

    /// <summary>
    /// The Postgres DEFAULT clause for one column, or null when SQLite had none to speak of.
    ///
    /// The shape is decided by the column's planned type, not by the literal's own class:
    /// a quoted default in a numeric column replays as a number, and a bare number in a
    /// text column replays quoted.
    ///
    /// Enclosing parentheses are stripped rather than translated.
    /// </summary>
    public static string? Default(SourceTable table, ColumnPlan plan)
    {
        var raw = plan.Source.Default;
        if (raw is null) return null;

        var text = raw.Trim();
        while (text.StartsWith('(') && text.EndsWith(')'))
            text = text[1..^1].Trim();

        if (text.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return "NULL";

        if (QuotedLiteral().IsMatch(text))
        {
            return plan.Type switch
            {
                PgType.Text => text,
                PgType.Bytea => throw new MoveRefusedException(
                    $"{table.Name}.{plan.Source.Name}: a text default on a BLOB column."),
                _ => double.TryParse(text[1..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    ? text[1..^1]
                    : throw new MoveRefusedException(
                        $"{table.Name}.{plan.Source.Name}: default {raw} on a numeric column."),
            };
        }

        if (NumberLiteral().IsMatch(text))
            return plan.Type == PgType.Text ? "'" + text + "'" : text;

        return text.ToUpperInvariant() switch
        {
            "CURRENT_TIMESTAMP" or "DATETIME('NOW')" =>
                "to_char(now() AT TIME ZONE 'UTC', 'YYYY-MM-DD HH24:MI:SS')",
            "CURRENT_DATE" or "DATE('NOW')" =>
                "to_char(now() AT TIME ZONE 'UTC', 'YYYY-MM-DD')",
            "CURRENT_TIME" => "to_char(now() AT TIME ZONE 'UTC', 'HH24:MI:SS')",
            _ => throw new MoveRefusedException(
                $"{table.Name}.{plan.Source.Name}: default expression {raw} has no rule."),
        };
    }

    [GeneratedRegex(@"^'([^']|'')*'$")]
    private static partial Regex QuotedLiteral();

    [GeneratedRegex(@"^[-+]?(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?$")]
    private static partial Regex NumberLiteral();
}
