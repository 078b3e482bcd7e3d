/*
 * Runs SQL for the engine-neutral data layer on a PostgreSQL connection, optionally enlisting
 * commands in one transaction. Each entry point first rewrites its SQL and arguments through
 * PgParameters, then hands the database work to Run. Run maps any NpgsqlException to the engine's
 * exception and keeps the first server error seen inside the transaction in AbortedBy.
 * Statement-carrying calls build their commands through Command, which applies the tenant check
 * when TenantSession is set. Values read by Query, Scalar, Stream and the wire hooks pass through
 * PgValues.ToStorageClass.
 */
using System.Data;
using QuavaRix.Data.Engines;
using QuavaRix.Data.Remote;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Data.Postgres;

internal sealed class PgBackend : DbBackend
{
    /// <summary>
    /// Shared by Insert and LastInsertRowid, and sent as written, without binding or the tenant
    /// check.
    /// </summary>
    internal const string LastInsertRowidSql = "SELECT sqlite_compat.last_insert_rowid()";

    private readonly NpgsqlConnection _connection;
    private readonly NpgsqlTransaction? _transaction;

    /// <summary>
    /// The connection and transaction are stored but never opened or disposed here. DataSchema is
    /// set before PgSchemaReader receives this instance.
    /// </summary>
    public PgBackend(NpgsqlConnection connection, NpgsqlTransaction? transaction, string schema)
    {
        _connection = connection;
        _transaction = transaction;
        DataSchema = schema;
        Schema = new PgSchemaReader(this);
    }

    public override DbEngineKind Engine => DbEngineKind.PostgreSql;
    public override SchemaReader Schema { get; }
    public string DataSchema { get; }

    // Only a tenant session passes its statements through the tenant gate
    // (PgTenantGuard.Check) before they run.
    public bool TenantSession { get; init; }

    public override IReadOnlyList<DbRow> Query(string sql, object? parameters)
    {
        // Query and Scalar bind a single statement. The rewritten SQL is also what Run hands to
        // error mapping.
        var bound = PgParameters.BindOne(sql, parameters, SqlBinder.Kind.Query);
        return Run(bound.Sql, () =>
        {
            using var command = Command(bound);
            using var reader = command.ExecuteReader();
            // Names are read once, and every DbRow shares this one array.
            var names = new string[reader.FieldCount];
            for (var index = 0; index < names.Length; index++) names[index] = reader.GetName(index);

            var rows = new List<DbRow>();
            while (reader.Read())
            {
                var values = new object?[names.Length];
                for (var index = 0; index < values.Length; index++)
                    values[index] = PgValues.ToStorageClass(reader.GetValue(index));
                rows.Add(new DbRow(names, values));
            }
            // Skips any further result sets, so an error they carry is raised while still inside
            // Run.
            while (reader.NextResult()) { }
            return (IReadOnlyList<DbRow>)rows;
        });
    }

    public override object? Scalar(string sql, object? parameters)
    {
        var bound = PgParameters.BindOne(sql, parameters, SqlBinder.Kind.Scalar);
        return Run(bound.Sql, () =>
        {
            using var command = Command(bound);
            // ExecuteScalar yields the first column of the first row, or null when no row comes
            // back.
            return PgValues.ToStorageClass(command.ExecuteScalar());
        });
    }

    public override int Execute(string sql, object? parameters)
    {
        // Each bound statement runs through its own Run call. A failure stops the loop: earlier
        // statements stay applied and their count is lost. For example, statements changing 2, 0
        // and 5 rows return 7.
        var bound = PgParameters.Bind(sql, parameters, SqlBinder.Kind.NonQuery);
        var changed = 0;
        foreach (var statement in bound)
            changed += Run(statement.Sql, () =>
            {
                using var command = Command(statement);
                // ExecuteNonQuery gives -1 when a statement has no row count, and clamping keeps
                // that out of the sum.
                return Math.Max(command.ExecuteNonQuery(), 0);
            });
        return changed;
    }

    public override long Insert(string sql, object? parameters)
    {
        // The id is requested only after Execute returns, so a failed insert sends no follow-up
        // query.
        Execute(sql, parameters);
        // PG has no last_insert_rowid(): it is read back through the
        // compatibility function.
        return Run(LastInsertRowidSql, () =>
        {
            using var command = new NpgsqlCommand(LastInsertRowidSql, _connection, _transaction);
            // A NULL or non-bigint result makes this cast throw.
            return (long)command.ExecuteScalar()!;
        });
    }

    // Raw hooks for statements arriving over the remote wire.
    internal SqlRows WireQuery(SqlStatement wire)
    {
        // A wire statement binds to exactly one statement, and rows come back as plain arrays in
        // SqlRows.
        var bound = PgParameters.Wire(wire);
        return Run(bound.Sql, () =>
        {
            using var command = Command(bound);
            using var reader = command.ExecuteReader();
            var names = new string[reader.FieldCount];
            for (var index = 0; index < names.Length; index++) names[index] = reader.GetName(index);

            var values = new List<object?[]>();
            while (reader.Read())
            {
                var row = new object?[names.Length];
                for (var index = 0; index < row.Length; index++)
                    row[index] = PgValues.ToStorageClass(reader.GetValue(index));
                values.Add(row);
            }
            while (reader.NextResult()) { }
            return new SqlRows(names, values);
        });
    }

    internal object? WireScalar(SqlStatement wire)
    {
        var bound = PgParameters.Wire(wire);
        return Run(bound.Sql, () =>
        {
            using var command = Command(bound);
            return PgValues.ToStorageClass(command.ExecuteScalar());
        });
    }

    internal int WireExecute(SqlStatement wire)
    {
        var bound = PgParameters.Wire(wire);
        return Run(bound.Sql, () =>
        {
            using var command = Command(bound);
            // Clamped like Execute, but this covers one statement only.
            return Math.Max(command.ExecuteNonQuery(), 0);
        });
    }

    /// <summary>
    /// Lets wire callers read the id separately, after their own insert.
    /// </summary>
    internal long LastInsertRowid() => Run(LastInsertRowidSql, () =>
    {
        using var command = new NpgsqlCommand(LastInsertRowidSql, _connection, _transaction);
        return (long)command.ExecuteScalar()!;
    });

    // An early exit simply stops reading rows; disposing the enumerator
    // releases the reader and the command.
    public override IEnumerable<object?[]> Stream(string sql)
    {
        // Being an iterator, this binds, checks and executes only once enumeration starts. Its
        // errors do not go through Run: they reach the caller as NpgsqlException and leave
        // AbortedBy unchanged.
        var bound = PgParameters.BindOne(sql, null, SqlBinder.Kind.Query);
        using var command = Command(bound);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The width is re-read from FieldCount for every row.
            var row = new object?[reader.FieldCount];
            for (var index = 0; index < row.Length; index++)
                row[index] = PgValues.ToStorageClass(reader.GetValue(index));
            yield return row;
        }
    }

    // The framework's few direct commands (catalog scans, the engine's own
    // schema discovery).
    internal NpgsqlCommand Internal(string sql, params (string Name, object? Value)[] parameters)
    {
        // The caller owns and disposes the returned command. It skips the tenant check and Run's
        // error mapping.
        var command = new NpgsqlCommand(sql, _connection, _transaction);
        foreach (var (name, value) in parameters) command.Parameters.Add(PgParameters.Create(name, value));
        return command;
    }

    // Runs one query-layer call, translating an NpgsqlException into the
    // exception type the engine's existing translation already recognises.
    // A server error raised inside a transaction is recorded as the
    // transaction's failure: every statement after it is answered
    // InFailedSqlTransaction rather than running, so the first error is the
    // authoritative answer.
    internal T Run<T>(string sql, Func<T> work)
    {
        try
        {
            var result = work();
            // Any success clears the record, so Aborted reports only a failure that no later call
            // has succeeded after.
            AbortedBy = null;
            return result;
        }
        catch (NpgsqlException e)
        {
            throw Failed(e, sql);
        }
    }

    private Exception Failed(Exception e, string sql)
    {
        var thrown = PgErrors.Map(e, sql);
        // Only server errors inside a transaction are recorded, and only the first of them. For
        // example, after a unique violation, the later InFailedSqlTransaction errors leave
        // AbortedBy set to the violation's mapped exception. Connection-level errors are mapped
        // but not recorded.
        if (_transaction is not null && e is PostgresException && AbortedBy is null)
            AbortedBy = thrown;
        return thrown;
    }

    public Exception? AbortedBy { get; private set; }
    public bool Aborted => AbortedBy is not null;

    private NpgsqlCommand Command(PgParameters.Statement statement)
    {
        // The check sees the SQL after binding, and it runs before the command is created.
        if (TenantSession) PgTenantGuard.Check(statement.Sql);
        var command = new NpgsqlCommand(statement.Sql, _connection, _transaction);
        foreach (var parameter in statement.Parameters) command.Parameters.Add(parameter);
        return command;
    }
}
