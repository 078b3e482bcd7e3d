/*
 * Translates Npgsql failures into Microsoft.Data.Sqlite exceptions so callers written against
 * SQLite error codes can handle PostgreSQL errors the same way. Map picks a SQLite primary code,
 * extended code and message from the PostgreSQL SQL state. For unique violations it rebuilds the
 * column list from the error detail. Attach then stores the SQL state and the original exception
 * in the result's Data.
 */
using System.Text.RegularExpressions;
using Npgsql;

namespace QuavaRix.Data.Postgres;

internal static partial class PgErrors
{
    // SQLite's primary constraint code, so one try block serves both engines.
    public const int Constraint = 19;

    public static Microsoft.Data.Sqlite.SqliteException Map(Exception error, string? sql)
    {
        // Anything that is not a server-reported PostgresException is reported as code 10 and
        // carries no SQL state.
        if (error is not PostgresException pg)
        {
            return Attach(
                new Microsoft.Data.Sqlite.SqliteException(
                    "SQLite Error 10: 'PostgreSQL connection failed: " + error.Message + "'.",
                    10,
                    10),
                null, error);
        }

        // A unique violation is split on the constraint name, for example 23505 on "users_pkey"
        // gives (19, 1555, "UNIQUE constraint failed: users.id"), while 23505 on any other
        // constraint gives extended code 2067.
        var (code, extended, message) = pg.SqlState switch
        {
            "23505" when pg.ConstraintName?.EndsWith("_pkey", StringComparison.Ordinal) == true
                => (Constraint, 1555, "UNIQUE constraint failed: " + UniqueColumns(pg)),
            "23505" => (Constraint, 2067, "UNIQUE constraint failed: " + UniqueColumns(pg)),

            "23503" => (Constraint, 787, "FOREIGN KEY constraint failed"),
            "23502" => (Constraint, 1299, "NOT NULL constraint failed: " + pg.TableName + "." + pg.ColumnName),
            "23514" => (Constraint, 275, "CHECK constraint failed: " + pg.ConstraintName),

            // 55P03 lock_not_available, 40P01 deadlock, 40001 serialisation:
            // every way this engine can lose a lock race is busy, not broken.
            "55P03" or "40P01" or "40001"
                => (5, 5, $"database is locked ({pg.SqlState}: {pg.MessageText})"),

            // 57014 query_canceled.
            "57014" => (9, 9, $"interrupted ({pg.SqlState}: {pg.MessageText})"),

            "53100" => (13, 13, $"database or disk is full ({pg.SqlState}: {pg.MessageText})"),

            _ => (1, 1, Describe(pg, sql)),
        };

        // The message copies the "SQLite Error N: '...'" shape that Microsoft.Data.Sqlite uses.
        return Attach(
            new Microsoft.Data.Sqlite.SqliteException(
                $"SQLite Error {code}: '{message}'.",
                code,
                extended),
            pg.SqlState, pg);
    }

    // Kept so callers that know no better still see what actually happened.
    private static Microsoft.Data.Sqlite.SqliteException Attach(
        Microsoft.Data.Sqlite.SqliteException e, string? sqlState, Exception cause)
    {
        // Only PostgreSQL errors record a SQL state, but every mapped exception records its cause.
        if (sqlState is not null)
        {
            e.Data[DbErrors.SqlStateKey] = sqlState;
        }
        e.Data[DbErrors.CauseKey] = cause;
        return e;
    }

    /// <summary>
    /// The statement text is appended in brackets only when the caller supplied it.
    /// </summary>
    private static string Describe(PostgresException pg, string? sql)
        => sql is null
            ? pg.SqlState + ": " + pg.MessageText
            : $"{pg.SqlState}: {pg.MessageText} [{sql.Trim()}]";

    // Detail reads `Key (a, b)=(...)`: plain and quoted identifiers, each
    // reported as `table.column`; anything else falls back to the constraint name.
    private static string UniqueColumns(PostgresException pg)
    {
        var detail = pg.Detail;
        if (detail is not null)
        {
            var match = KeyDetail().Match(detail);
            if (match.Success)
            {
                // Doubled quotes inside a quoted identifier are undone, so `Key (a, "B")=(1, 2)`
                // on table t gives "t.a, t.B".
                var names = match.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries)
                    .Select(c => c.Length > 1 && c[0] == '"' && c[^1] == '"'
                        ? c[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal)
                        : c);
                return string.Join(", ", names.Select(c => pg.TableName + "." + c));
            }
        }
        return pg.TableName + "." + pg.ConstraintName;
    }

    /// <summary>
    /// The key list may not contain parentheses, so expression keys fail to match and fall back to
    /// the constraint name.
    /// </summary>
    [GeneratedRegex("^Key \\(([^()]*)\\)=")]
    private static partial Regex KeyDetail();
}
