/*
 * Brings an older database up to the baseline schema and provides the SQL helpers that the legacy
 * steps use. BringToBaseline runs LegacyUpgrade, and only when that upgraded or opened the
 * database does it run LegacyOpenRepairs in a write session, appending the repair journal to the
 * result. LegacySql routes each statement one of three ways: to a remote session, to PostgreSQL
 * through Dapper inside a savepoint, or to SQLite through a SqliteCommand on the session's
 * transaction. Values are bound positionally as @p0, @p1 and so on, and update filters as @w0,
 * @w1. LegacyJournal collects step names and swallowed SQLite errors for one pass.
 */
using QuavaRix.Core;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Legacy;

public sealed record LegacySchemaResult(long FromVersion, long ToVersion, LegacySchemaOutcome Outcome, IReadOnlyList<string> StepsRun, IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// AlreadyCurrent counts as baseline together with the two outcomes that did work.
    /// </summary>
    public bool IsAtBaseline => Outcome is LegacySchemaOutcome.AlreadyCurrent or LegacySchemaOutcome.Upgraded or LegacySchemaOutcome.UndefeatedOpen;
}

public sealed class LegacySchemaException : Exception
{
    /// <summary>
    /// Step names the legacy step or table that failed, so callers can report where.
    /// </summary>
    public LegacySchemaException(string message, string step, Exception? inner = null) : base(message, inner) => Step = step;
    public string Step { get; }
}

public static class LegacySchemaService
{
    public static LegacySchemaResult BringToBaseline(AgroDatabase database) => BringToBaseline(database, LegacyLineage.SingleCounter);

    public static LegacySchemaResult BringToBaseline(AgroDatabase database, LegacyLineage lineage)
    {
        LegacySchemaResult result = LegacyUpgrade.Run(database, lineage);
        // Any other outcome is returned unchanged and skips the repairs.
        if (result.Outcome is not (LegacySchemaOutcome.Upgraded or LegacySchemaOutcome.UndefeatedOpen))
            return result;

        LegacyJournal journal = new();
        database.Write(session => LegacyOpenRepairs.Run(session, journal, lineage));
        // The with expression copies the record; journal entries are appended after the upgrade's
        // own, keeping the order in which the work ran.
        return result with
        {
            StepsRun = [.. result.StepsRun, .. journal.Steps],
            Warnings = [.. result.Warnings, .. journal.Warnings],
        };
    }
}

internal static class LegacySql
{
    /// <summary>
    /// Timestamps come from the database clock's local time, so a test clock controls them.
    /// </summary>
    public static string Now(DbSession session) => LegacyDates.ToIso(session.Database.Clock.LocalNow);

    public static int Execute(DbSession session, string sql, params object?[] args)
    {
        EnsureWrite(session);
        // A remote session receives a batch holding just this one statement.
        if (session.Remote is { } remote) return remote.Execute([Statement(sql, args)]);
        if (session.Engine == DbEngineKind.PostgreSql)
        {
            int changed = 0;
            // On PostgreSQL a failed statement aborts the enclosing transaction unless it is
            // rolled back to a savepoint, so each statement gets its own savepoint.
            session.Savepoint("legacy_statement", () => changed = session.Execute(sql, Named(args)));
            return changed;
        }
        using SqliteCommand command = Command(session, sql, args);
        return command.ExecuteNonQuery();
    }

    public static object? Scalar(DbSession session, string sql, params object?[] args)
    {
        if (session.Remote is { } remote) return remote.Scalar(Statement(sql, args));
        // Reads use a savepoint only inside a write session; see Statement<T>.
        if (session.Engine == DbEngineKind.PostgreSql) return Statement(session, () => session.Scalar(sql, Named(args)));
        using SqliteCommand command = Command(session, sql, args);
        object? value = command.ExecuteScalar();
        // DBNull becomes null so that callers see the same result on every path.
        return value is DBNull ? null : value;
    }

    public static List<Dictionary<string, object?>> Query(DbSession session, string sql, params object?[] args)
    {
        if (session.Remote is { } remote)
        {
            QuavaRix.Data.Remote.SqlRows result = remote.Query(Statement(sql, args));
            return result.Rows.Select(values =>
            {
                Dictionary<string, object?> row = new(StringComparer.Ordinal);
                // Rows are keyed by column name, so if two columns share a name the later value
                // overwrites the earlier one.
                for (int i = 0; i < result.Columns.Count; i++) row[result.Columns[i]] = values[i];
                return row;
            }).ToList();
        }
        if (session.Engine == DbEngineKind.PostgreSql)
            return Statement(session, () => session.Query(sql, Named(args)).Select(r => r.Columns.ToDictionary(c => c, r.Raw, StringComparer.Ordinal)).ToList());
        using SqliteCommand command = Command(session, sql, args);
        using SqliteDataReader reader = command.ExecuteReader();
        List<Dictionary<string, object?>> rows = [];
        while (reader.Read())
        {
            Dictionary<string, object?> row = new(StringComparer.Ordinal);
            // Same mapping as the remote path, with DBNull turned into null.
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    public static long Insert(DbSession session, string table, IReadOnlyList<KeyValuePair<string, object?>> values)
    {
        string columns = string.Join(", ", values.Select(v => v.Key));
        // The placeholders follow the order of the values: three values give "@p0, @p1, @p2",
        // which matches how Execute binds its arguments.
        string placeholders = string.Join(", ", values.Select((_, i) => "@p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        Execute(session, $"INSERT INTO {table} ({columns}) VALUES ({placeholders})", values.Select(v => v.Value).ToArray());
        // last_insert_rowid is read on the same session straight after the insert; the cast
        // assumes it returns a non-null integer.
        return (long)Scalar(session, "SELECT last_insert_rowid()")!;
    }

    public static int Update(DbSession session, string table, IReadOnlyList<KeyValuePair<string, object?>> values, string where, params object?[] whereArgs)
    {
        EnsureWrite(session);
        // For example, a single description value gives "description = @p0"; the where text refers
        // to whereArgs as @w0, @w1 and so on.
        string set = string.Join(", ", values.Select((v, i) => v.Key + " = @p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (session.Remote is { } remote)
        {
            List<KeyValuePair<string, object?>> parameters = [.. values.Select((v, i) => new KeyValuePair<string, object?>("@p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), v.Value)), .. whereArgs.Select((w, i) => new KeyValuePair<string, object?>("@w" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), w))];
            return remote.Execute([QuavaRix.Data.Remote.SqlBinder.Direct($"UPDATE {table} SET {set} WHERE {where}", parameters)]);
        }
        if (session.Engine == DbEngineKind.PostgreSql)
        {
            DynamicParameters parameters = Named([.. values.Select(v => v.Value)]);
            // Dapper takes the names without the @ prefix, so "w0" here matches "@w0" in the SQL.
            for (int i = 0; i < whereArgs.Length; i++) parameters.Add("w" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), whereArgs[i]);
            int changed = 0;
            session.Savepoint("legacy_statement", () => changed = session.Execute($"UPDATE {table} SET {set} WHERE {where}", parameters));
            return changed;
        }
        using SqliteCommand command = Command(session, $"UPDATE {table} SET {set} WHERE {where}", values.Select(v => v.Value).ToArray());
        for (int i = 0; i < whereArgs.Length; i++)
            command.Parameters.AddWithValue("@w" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), whereArgs[i] ?? DBNull.Value);
        return command.ExecuteNonQuery();
    }

    public static bool Try(DbSession session, LegacyJournal journal, string step, Action action)
    {
        // Only SqliteException is caught; any other exception propagates to the caller.
        try { action(); return true; }
        catch (SqliteException error)
        {
            // The transaction is checked before the error is logged, so a dead transaction throws
            // instead of becoming a warning.
            EnsureTransactionAlive(session, step, error);
            journal.Swallowed(step, error);
            return false;
        }
    }

    public static void EnsureTransactionAlive(DbSession session, string step, Exception error)
    {
        if (session.IsRemote) return;
        if (session.Engine == DbEngineKind.PostgreSql) return;
        // sqlite3_get_autocommit returns nonzero when no transaction is open; after an error
        // inside one, that means SQLite rolled it back, and later steps would otherwise run
        // outside any transaction.
        if (SQLitePCL.raw.sqlite3_get_autocommit(session.Connection.Handle) != 0)
            throw new LegacySchemaException($"Legacy step '{step}' failed and SQLite abandoned the transaction.", step, error);
    }

    private static QuavaRix.Data.Remote.SqlStatement Statement(string sql, object?[] args) => QuavaRix.Data.Remote.SqlBinder.Direct(sql, args.Select((a, i) => new KeyValuePair<string, object?>("@p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), a)).ToList());

    private static DynamicParameters Named(object?[] args)
    {
        DynamicParameters parameters = new();
        for (int i = 0; i < args.Length; i++)
            parameters.Add("p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), args[i]);
        return parameters;
    }

    private static T? Statement<T>(DbSession session, Func<T?> read)
    {
        // Outside a write session there is no transaction to protect, so the read runs directly.
        if (!session.IsWrite) return read();
        T? result = default;
        session.Savepoint("legacy_statement", () => result = read());
        return result;
    }

    private static SqliteCommand Command(DbSession session, string sql, object?[] args)
    {
        SqliteCommand command = session.Connection.CreateCommand();
        // Binding to the session's transaction keeps the statement inside the pass's open
        // transaction.
        command.Transaction = session.Transaction;
        command.CommandText = sql;
        for (int i = 0; i < args.Length; i++)
            command.Parameters.AddWithValue("@p" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), args[i] ?? DBNull.Value);
        return command;
    }

    private static void EnsureWrite(DbSession session)
    {
        // A session that is not a write session is rejected before any SQL is sent.
        if (!session.IsWrite) throw new InvalidOperationException("Legacy schema work changes data and must run inside a write session.");
    }
}

/// <summary>Everything a pass does, in the order it did it.</summary>
internal sealed class LegacyJournal
{
    public List<string> Steps { get; } = [];
    public List<string> Warnings { get; } = [];

    public void Step(string name) => Steps.Add(name);
    /// <summary>
    /// Each warning is prefixed with its step name so the step that failed can be found.
    /// </summary>
    public void Swallowed(string step, SqliteException error) => Warnings.Add($"{step}: ignored as legacy does: {error.Message}");
}
