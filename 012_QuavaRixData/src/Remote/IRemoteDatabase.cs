using System.Data;
using QuavaRix.Core;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Data.Remote;

/// <summary>
/// Executes statements against whichever engine the connection targets.
/// </summary>
public interface IRemoteDatabase
{
    public string Description { get; }

    /// <summary>Runs reads against the database.</summary>
    IStatementExecutor Reads { get; }

    /// <summary>Starts a write against the database.</summary>
    IRemoteWrite BeginWrite();

    /// <summary>
    /// Which engine this connection targets.
    /// </summary>
    public DbEngineKind Engine => DbEngineKind.Sqlite;

    /// <summary>
    /// True for the engine the local file uses, where a bound statement is the
    /// same text and the same parameters the session would have run.
    /// </summary>
    public bool BindsLikeSqlite => Engine == DbEngineKind.Sqlite;
}

/// <summary>
/// Identifies the counter by name, without needing it to be running.
/// </summary>
public sealed record CounterIdentity(string Id, string Tag, string Name)
{
    /// <summary>The well-known id of the main counter.</summary>
    public const string MainId = "main";

    /// <summary>The name a main counter gets when a setup did not choose one.</summary>
    public const string DefaultMainName = "Main Counter";

    /// <summary>The main counter, under whatever name this setup uses for it.</summary>
    /// <param name="name">
    /// The name to record; a blank one records <see cref="DefaultMainName"/>.
    /// </param>
    public static CounterIdentity Main(string? name = null) =>
        new(MainId, string.Empty, string.IsNullOrWhiteSpace(name) ? DefaultMainName : name.Trim());

    /// <summary>True when this record names the main counter itself.</summary>
    public bool IsMain => Id == MainId;
}

/// <summary>
/// The main counter could not be reached.
/// </summary>
public sealed class MainCounterUnavailableException(string message, Exception? inner = null)
    : DomainException("main_counter_unreachable", message)
{
    public const string DefaultMessage =
        "Could not reach the main counter. Check that the main counter computer is switched on, " +
        "that QuavaRix is open on it, and that both computers are on the same network.";

    /// <summary>
    /// Kept as a property so the underlying failure survives even when it is not passed on as an
    /// inner exception.
    /// </summary>
    public Exception? Cause { get; } = inner;
}

/// <summary>
/// The main counter was reached but refused the request.
/// </summary>
/// <remarks>
/// Distinct from <see cref="MainCounterUnavailableException"/> on purpose: one means
/// the call never arrived, the other means it did and was declined.
/// </remarks>
public sealed class MainCounterRefusedException(string code, string message)
    : DomainException(code, message);

/// <summary>
/// The main counter stopped answering after a statement was sent, so whether it was
/// saved is not knowable here.
/// </summary>
public sealed class RemoteOutcomeUnknownException()
    : DomainException("remote_outcome_unknown",
        "The main counter stopped answering while saving. It may have been saved: check Sale History on this till before entering it again.");

/// <summary>
/// An action that only the main counter can carry out was asked for on another
/// counter.
/// </summary>
/// <remarks>
/// Distinct from <see cref="MainCounterUnavailableException"/> and
/// <see cref="MainCounterRefusedException"/> on purpose: the request is not one to
/// retry, it has to be made on the main counter.
/// </remarks>
public sealed class MainCounterOnlyException(string? what = null)
    : DomainException("main_counter_only",
        $"{(what is null ? "This" : what)} is done on the main counter, where the shop's data is kept. Open QuavaRix on the main counter to do it.");

/// <summary>
/// Turns statements into Dapper's command shape, and back again.
/// </summary>
/// <remarks>
/// Dapper offers no "build me the command you would hand a connection" entry point:
/// it always executes. The connection handed to it is therefore a substitute — one
/// that never reaches a database and reports each command as it is produced.
///
/// Binding is always done against the local engine, whatever the statement is later
/// run on.
/// </remarks>
public static class SqlBinder
{
    /// <summary>
    /// One per thread, because a SqliteConnection cannot serve commands from two threads at once;
    /// each thread opens its own and keeps it.
    /// </summary>
    [ThreadStatic]
    private static SqliteConnection? _memory;

    /// <summary>What the statement being bound does, which decides how it is run.</summary>
    public enum Kind
    {
        /// <summary>Rows come back, so a query dispatch is chosen.</summary>
        Query,

        /// <summary>Exactly one value comes back.</summary>
        Scalar,

        /// <summary>Nothing comes back.</summary>
        NonQuery
    }

    /// <summary>
    /// Binds <paramref name="sql"/> the way <c>SqliteConnection</c> would bind it.
    /// </summary>
    public static IReadOnlyList<SqlStatement> Bind(string sql, object? parameters, Kind kind)
    {
        ArgumentNullException.ThrowIfNull(sql);

        if (parameters is null)
        {
            // With no parameter object Dapper would add nothing, so the text is returned as it is,
            // without a capture run.
            return [SqlStatement.Plain(sql)];
        }

        // webadmin:disable-next-line P1038 - the statement never runs here; only its
        // parameters are read back, so WAL / foreign_keys would do nothing on it.
        return DapperCapture.Run(sql, parameters, kind,
            () => new SqliteCommand(),
            (text, holder) => Snapshot(text, (SqliteCommand)holder));
    }

    /// <inheritdoc cref="Bind" />
    public static SqlStatement BindOne(string sql, object? parameters, Kind kind)
    {
        var bound = Bind(sql, parameters, kind);
        // A sequence parameter expands into one statement per element, which only Bind can return.
        if (bound.Count != 1)
        {
            throw new InvalidOperationException(
                $"Dapper produced {bound.Count} statements for a {kind}.");
        }

        return bound[0];
    }

    /// <summary>Builds a statement from text and named values, without going through Dapper.</summary>
    public static SqlStatement Direct(string sql, IReadOnlyList<KeyValuePair<string, object?>> values)
    {
        using var command = new SqliteCommand();
        foreach (var (name, value) in values)
        {
            // A null value is sent as DBNull so that SQLite binds NULL instead of rejecting an
            // unset value.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return Snapshot(sql, command);
    }

    /// <summary>
    /// One in-memory connection per thread, opened on first use.
    /// </summary>
    private static SqliteConnection Memory()
    {
        if (_memory is null)
        {
            _memory = new SqliteConnection("Data Source=:memory:");
            _memory.Open();
        }

        return _memory;
    }

    private static SqlStatement Snapshot(string sql, SqliteCommand parameters)
    {
        // With nothing bound there is nothing to select back, and an empty SELECT list would not
        // parse.
        if (parameters.Parameters.Count == 0)
        {
            return SqlStatement.Plain(sql);
        }

        // The names are read before CommandText is overwritten, and they keep the order of the
        // arguments array below.
        var names = parameters.Parameters.Cast<SqliteParameter>()
            .Select(p => p.ParameterName)
            .ToList();

        // Selecting the parameters back is the only way to get the values SQLite binds (converters run).
        parameters.Connection = Memory();
        // For example, names "id" and "$qty" give "SELECT @id, $qty", one column per parameter, in
        // order.
        parameters.CommandText = "SELECT " + string.Join(", ", names.Select(Reference));

        try
        {
            using var reader = parameters.ExecuteReader();
            // A SELECT with no FROM always yields exactly one row, so this single Read lands on
            // it.
            _ = reader.Read();
            var arguments = new SqlArgument[names.Count];
            for (var i = 0; i < names.Count; i++)
            {
                arguments[i] = new SqlArgument(
                    names[i],
                    reader.IsDBNull(i) ? null : reader.GetValue(i));
            }

            return new SqlStatement(sql, arguments);
        }
        finally
        {
            // Detaching in finally leaves the holder free of the shared per-thread connection even
            // when reading fails.
            parameters.Connection = null;
        }
    }

    /// <summary>The same name written where the engine reads it, whatever SQLite calls it.</summary>
    // A name that already carries a prefix ($, : or @) is used as it stands; a bare name gets @.
    private static string Reference(string name) =>
        name.Length > 0 && name[0] is '$' or ':' or '@' ? name : '@' + name;
}

/// <summary>
/// Runs bound statements against a session's database, through the PostgreSQL
/// backend when the session uses one and through SQLite otherwise.
/// </summary>
public static class StatementRunner
{
    /// <summary>
    /// Every row the statement produces, untyped and detached from the connection.
    /// </summary>
    public static SqlRows Query(DbSession session, SqlStatement statement)
    {
        // A PostgreSQL backend takes precedence; the session's SQLite connection is used only when
        // no such backend is active.
        return session.Backend is Postgres.PgBackend engine
            ? engine.WireQuery(statement)
            : Query(session.Connection, session.Transaction, statement);
    }

    public static object? Scalar(DbSession session, SqlStatement statement)
    {
        return session.Backend is Postgres.PgBackend engine
            ? engine.WireScalar(statement)
            : Scalar(session.Connection, session.Transaction, statement);
    }

    public static int Execute(DbSession session, IReadOnlyList<SqlStatement> statements)
    {
        // The write check runs before anything is sent, on either engine.
        session.EnsureWrite();
        if (session.Backend is Postgres.PgBackend engine)
        {
            var count = 0;
            foreach (var statement in statements)
            {
                // Statements are sent one by one and their row counts are added up; a failure
                // partway leaves the earlier ones sent.
                count += engine.WireExecute(statement);
            }

            return count;
        }

        return Execute(session.Connection, session.Transaction, statements);
    }

    public static long LastInsertRowId(DbSession session)
    {
        return session.Backend is Postgres.PgBackend engine
            ? engine.LastInsertRowid()
            : (long)Scalar(session.Connection, session.Transaction, SqlStatement.Plain("SELECT last_insert_rowid()"))!;
    }

    public static SqlRows Query(SqliteConnection connection, SqliteTransaction? transaction, SqlStatement statement)
    {
        using var command = Command(connection, transaction, statement);

        // SequentialAccess means each column is read only once, left to right, which is how the
        // loop below reads them.
        using var reader = command.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.SequentialAccess);
        var columns = new string[reader.FieldCount];
        for (var i = 0; i < columns.Length; i++)
        {
            columns[i] = reader.GetName(i);
        }

        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[columns.Length];
            for (var i = 0; i < row.Length; i++)
            {
                var value = reader.GetValue(i);
                // DBNull becomes null so that rows can be read without knowledge of ADO.NET.
                row[i] = value is DBNull ? null : value;
            }

            rows.Add(row);
        }

        // Completing: a statement that leaves a result set open can refuse the next command.
        while (reader.NextResult()) { }
        return new SqlRows(columns, rows);
    }

    public static object? Scalar(SqliteConnection connection, SqliteTransaction? transaction, SqlStatement statement)
    {
        using var command = Command(connection, transaction, statement);
        var value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    public static int Execute(SqliteConnection connection, SqliteTransaction? transaction, IReadOnlyList<SqlStatement> statements)
    {
        var affected = 0;
        foreach (var statement in statements)
        {
            using var command = Command(connection, transaction, statement);
            affected += command.ExecuteNonQuery();
        }

        return affected;
    }

    /// <summary>Runs the statements and returns the last inserted row id.</summary>
    public static long Insert(SqliteConnection connection, SqliteTransaction? transaction, IReadOnlyList<SqlStatement> statements)
    {
        // The row id is read on the same connection right after the statements, so it comes from
        // the last insert they made.
        _ = Execute(connection, transaction, statements);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT last_insert_rowid()";
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>An executor that runs statements on the session.</summary>
    public static IStatementExecutor On(DbSession session) => new SessionExecutor(session);

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, SqlStatement statement)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = statement.Sql;
        foreach (var argument in statement.Arguments)
        {
            // A null argument goes back to DBNull, undoing the conversion done in Snapshot.
            command.Parameters.Add(new SqliteParameter(argument.Name, argument.Value ?? DBNull.Value));
        }

        return command;
    }

    private sealed class SessionExecutor(DbSession session) : IStatementExecutor
    {
        public SqlRows Query(SqlStatement statement) => StatementRunner.Query(session, statement);
        public object? Scalar(SqlStatement statement) => StatementRunner.Scalar(session, statement);
        public int Execute(IReadOnlyList<SqlStatement> statements) => StatementRunner.Execute(session, statements);

        public long Insert(IReadOnlyList<SqlStatement> statements)
        {
            // Going through the session keeps the insert and the row-id read on the same engine.
            _ = StatementRunner.Execute(session, statements);
            return StatementRunner.LastInsertRowId(session);
        }
    }
}
