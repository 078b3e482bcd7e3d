using System.Text.RegularExpressions;

namespace QuavaRix.Counters.Host;

/// <summary>
/// Classifies a statement for the journal: which kind of write it is and which table it targets.
/// </summary>
internal static partial class SqlTargets
{
    public enum Kind { Other, Insert, Update, Delete }

    /// <returns>The kind of write the statement performs and its target table, or
    /// (<see cref="Kind.Other"/>, null) for statements the journal does not care about.</returns>
    public static (Kind Kind, string? Table) Of(string sql)
    {
        // The pattern is anchored at the start, so only the first statement of a batch is
        // classified. For example, "SELECT 1; DELETE FROM t" yields (Other, null).
        var match = WritePattern().Match(sql);
        if (!match.Success) return (Kind.Other, null);

        // The verb is matched case-insensitively, so it is upper-cased before the switch.
        var verb = match.Groups["verb"].Value.ToUpperInvariant();
        // REPLACE and the OR <conflict> variants still target a single table, so the same
        // pattern recognises them; REPLACE counts as an insert.
        var table = match.Groups["q"].Success ? match.Groups["q"].Value
                  : match.Groups["b"].Success ? match.Groups["b"].Value
                  : match.Groups["s"].Success ? match.Groups["s"].Value
                  : match.Groups["n"].Value;

        // INSERT and REPLACE both fall through to Insert. An OR <conflict> clause does not change
        // the kind.
        var kind = verb switch
        {
            "UPDATE" => Kind.Update,
            "DELETE" => Kind.Delete,
            _ => Kind.Insert,
        };
        // The table keeps the case it was written in, with its quotes or brackets and any "main."
        // prefix removed. Exactly one of the q, b, s and n groups matches on success.
        return (kind, table);
    }

    /// True for a business table (everything except the v2_* bookkeeping tables and sqlite_*
    /// internals).
    public static bool IsBusiness(string? table) =>
        table is not null
        && !table.StartsWith("v2_", StringComparison.OrdinalIgnoreCase)
        && !table.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase);

    // INSERT/REPLACE/UPDATE/DELETE with an optional OR <conflict> clause, then an optional INTO
    // or FROM keyword, then the table — bare, double-quoted, [bracketed], or backticked. A
    // leading run of SQL `--` line comments and `/* */` block comments is skipped first.
    [GeneratedRegex(
        @"^(?:\s|--[^\n]*\n|/\*.*?\*/)*(?<verb>INSERT|REPLACE|UPDATE|DELETE)\s+(?:OR\s+\w+\s+)?(?:INTO\s+|FROM\s+)?(?:main\.)?(?:""(?<q>[^""]+)""|\[(?<b>[^\]]+)\]|`(?<s>[^`]+)`|(?<n>[A-Za-z_][A-Za-z0-9_]*))",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex WritePattern();

    /// <summary>
    /// True for a statement containing ATTACH, DETACH or VACUUM, which may only run against the
    /// main database.
    /// </summary>
    public static bool IsMainCounterOnly(string sql) => MainOnlyPattern().IsMatch(sql);

    // ATTACH/DETACH/VACUUM at the start of the text or after a semicolon, allowing a leading
    // run of comments.
    [GeneratedRegex(
        @"(?:^|;)(?:\s|--[^\n]*\n|/\*.*?\*/)*(?:ATTACH|DETACH|VACUUM)\b",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex MainOnlyPattern();
}
