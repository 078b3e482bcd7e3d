using System.Data.Common;
using System.Globalization;
using Npgsql;
using QuavaRix.Data.Engines;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Postgres;

/// <summary>The PostgreSQL arm of the database engine. A single-shop
/// database opens plain connections from the pool; a tenant's connections
/// each run inside a transaction scoped to the tenant's role and schema.</summary>
sealed partial class PostgresEngine : DbEngine
{
    /// <summary><c>true</c> once the database has been checked for its
    /// compatibility surface (<see cref="PgCompat"/>) at the version this
    /// build needs. Checked once, under <see cref="_readyLock"/>, and
    /// cleared by <see cref="Forget"/>.</summary>
    private volatile bool _ready;
    /// <summary>
    /// Guards the one-time compatibility check in BeginTenant, so concurrent first opens run it
    /// once; _ready is read outside it first and again inside it.
    /// </summary>
    private readonly object _readyLock = new();

    /// <summary>
    /// Built once in the constructor; ReleaseConnections uses it to find the pool, which Npgsql
    /// keys by the full connection string.
    /// </summary>
    private volatile string _connectionString;

    /// <summary>The PostgreSQL tenant this engine serves, or <c>null</c> for a
    /// single-shop database: every connection it opens is then scoped to its
    /// role and its schema, and a read runs in a read-only transaction.</summary>
    private readonly PgTenant? _tenant;

    public PostgresEngine(PostgreSqlTarget target, string? localZone = null)
    {
        Target = target;
        _tenant = target.Tenant;
        _connectionString = ConnectionString(target, localZone);
    }

    /// <summary>What it is pointed at.</summary>
    public PostgreSqlTarget Target { get; }

    public override DbEngineKind Kind => DbEngineKind.PostgreSql;

    public override string Description => Target.ToString();

    /// <summary>The connection string the engine gives Npgsql: the target's,
    /// with the schema's search path, error detail and pooling switched on.
    /// When the target names no time zone, the session takes
    /// <paramref name="localZone"/>, or else the system clock's zone as an
    /// IANA id, so the server does not resolve it on its own.</summary>
    internal static string ConnectionString(PostgreSqlTarget target, string? localZone = null)
    {
        // The schema comes first on the search path, so its tables shadow any of the same name in
        // sqlite_compat or pg_catalog.
        var builder = new NpgsqlConnectionStringBuilder(target.ConnectionString)
        {
            SearchPath = target.Schema + ",sqlite_compat,pg_catalog",
            IncludeErrorDetail = true,
            Pooling = true,
        };
        // The zone is chosen in order: the target's own, then localZone, then the local Windows
        // zone converted to IANA, then a local zone that already has an IANA id. If none applies,
        // Timezone stays empty.
        if (string.IsNullOrEmpty(builder.Timezone) && localZone is not null)
        {
            builder.Timezone = localZone;
        }
        else if (string.IsNullOrEmpty(builder.Timezone)
             && TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out var zone))
        {
            builder.Timezone = zone;
        }
        else if (string.IsNullOrEmpty(builder.Timezone) && TimeZoneInfo.Local.HasIanaId)
        {
            builder.Timezone = TimeZoneInfo.Local.Id;
        }
        // One software's traffic, identifiable in pg_stat_activity and the
        // server log on its own.
        if (string.IsNullOrEmpty(builder.ApplicationName))
        {
            builder.ApplicationName = "QuavaRix";
        }
        return builder.ToString();
    }

    public override EngineConnection OpenRead()
    {
        if (_tenant is not null)
        {
            // A tenant's read gets the same session setup a write gets,
            // in a read-only transaction.
            var (connection, transaction) = BeginTenant(readOnly: true, write: null);
            // TenantSession marks the backend as running under the tenant's role and path, and the
            // transaction goes with it, so every statement of the read runs inside it.
            return new TenantRead(connection, transaction, new PgBackend(connection, transaction, Target.Schema)
            {
                TenantSession = true,
            });
        }
        var local = Open();
        return new Read(local, new PgBackend(local, null, Target.Schema));
    }

    public override EngineWrite BeginWrite()
    {
        if (_tenant is not null)
        {
            // Taken from the ambient TenantWrite. It may be null when the tenant does not require
            // a writer, and then the journal records writer 0 and operation "write".
            var writer = TenantWrite.Current;
            if (writer is null && _tenant.RequireWriter)
            {
                // The tenant requires every write to name its writer.
                throw new InvalidOperationException(
                    "A write to a shop's master copy must name its writer (CLOUD_WEB_POS_PLAN §3.3): run it inside a TenantWrite.");
            }
            var (connection, transaction) = BeginTenant(readOnly: false, write: writer);
            return new Write(connection, transaction, Target.Schema, new Journal(writer), tenantSession: true);
        }
        // A single-shop write gets no Journal, so Commit records nothing for it.
        var c = Open();
        try
        {
            return new Write(c, c.BeginTransaction(), Target.Schema);
        }
        catch (Exception ex) when (ex is NpgsqlException)
        {
            // The connection is disposed here because the caller never receives a Write that would
            // own it.
            c.Dispose();
            throw PgErrors.Map(ex, "BEGIN");
        }
    }

    public override void ReleaseConnections()
    {
        // A tenant's connections go back to the pool when each read or
        // write ends; otherwise clear the pool for this connection string.
        if (_tenant is not null) return;
        // The probe is never opened; it only gives ClearPool the connection string that identifies
        // the pool.
        using var probe = new NpgsqlConnection(_connectionString);
        NpgsqlConnection.ClearPool(probe);
    }

    /// <summary>Open a transaction and put the session under the tenant's
    /// control before anything else runs in it: <c>SET TRANSACTION READ
    /// ONLY</c> for a read, <c>SET LOCAL ROLE</c> to the tenant's role,
    /// <c>SET LOCAL search_path</c> to its schema, and the writer's id in the
    /// session settings. The compatibility surface is then checked, once,
    /// until <see cref="Forget"/> clears it.</summary>
    private (NpgsqlConnection Connection, NpgsqlTransaction Transaction) BeginTenant(bool readOnly, TenantWrite? write)
    {
        var tenant = _tenant!;
        var c = Open();
        NpgsqlTransaction? transaction = null;
        try
        {
            // The session setup goes to the server as one batch.
            transaction = c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            using (var batch = new NpgsqlBatch(c, transaction))
            {
                if (readOnly)
                {
                    batch.BatchCommands.Add(new NpgsqlBatchCommand("SET TRANSACTION READ ONLY"));
                }
                // The tenant's own role carries its rights, and its schema its
                // tables; the shared functions live in sqlite_compat.
                batch.BatchCommands.Add(new NpgsqlBatchCommand($"SET LOCAL ROLE \"{tenant.Role.Replace("\"", "\"\"")}\""));
                batch.BatchCommands.Add(new NpgsqlBatchCommand($"SET LOCAL search_path TO \"{tenant.Schema.Replace("\"", "\"\"")}\", sqlite_compat, pg_catalog"));
                // The writer's id for the schema's triggers; empty on a read.
                var context = new NpgsqlBatchCommand("SELECT set_config('quavarix.writer', $1, true), set_config('quavarix.last_insert_rowid', '', false)");
                context.Parameters.Add(new NpgsqlParameter
                {
                    Value = readOnly ? "" : (write?.Writer ?? 0).ToString(CultureInfo.InvariantCulture),
                });
                batch.BatchCommands.Add(context);
                batch.ExecuteNonQuery();
            }
            // The check runs after the role and path are set, so it sees the database as the
            // tenant does. A failure leaves _ready false, and the next open checks again.
            if (!_ready)
            {
                lock (_readyLock)
                {
                    if (!_ready)
                    {
                        PgCompat.CheckDatabase(c, tenant.Schema);
                        // The check requires at least version 4 of the installed compatibility
                        // surface.
                        if (PgCompat.InstalledVersion(c, transaction) < 4)
                        {
                            throw new PostgresDatabaseException(
                                $"The database '{c.Database}' has no sqlite_compat version {4}: the engine installs it when it provisions a shop.", null);
                        }
                        _ready = true;
                    }
                }
            }
            return (c, transaction);
        }
        catch (Exception ex) when (ex is NpgsqlException)
        {
            // Every failure disposes the transaction and the connection before rethrowing, so no
            // half-set-up session goes back to the pool while still holding the tenant's role.
            transaction?.Dispose();
            c.Dispose();
            throw PgErrors.Map(ex, "BEGIN");
        }
        catch
        {
            transaction?.Dispose();
            c.Dispose();
            throw;
        }
    }

    public override void Forget() => _ready = false;

    public override SqliteConnection OpenSqlite() => throw new SqliteFileOnlyException("Opening the database file");

    /// <summary>A transaction's outcome from <c>pg_xact_status(xid)</c>:
    /// committed, aborted, or <c>null</c> when the server cannot say or the
    /// id is not one it accepts.</summary>
    public override bool? Committed(string xid)
    {
        // This runs on a fresh connection, outside any tenant transaction, so it can be asked
        // after the writing connection has dropped.
        using var check = Open();
        using var command = new NpgsqlCommand("SELECT pg_xact_status(@xid::xid8)", check);
        command.Parameters.AddWithValue("xid", xid);
        try
        {
            return command.ExecuteScalar() switch
            {
                "committed" => true,
                "aborted" => false,
                _ => null,
            };
        }
        catch (PostgresException ex) when (ex.SqlState is "22023" or "22P02")
        {
            // 22023 and 22P02 are the invalid-parameter and invalid-text-representation errors a
            // malformed or out-of-range id raises; they are answered as unknown rather than
            // thrown.
            return null;
        }
    }

    sealed class Read(NpgsqlConnection connection, PgBackend backend) : EngineConnection
    {
        public override DbBackend Backend { get; } = backend;
        public override void Dispose() => connection.Dispose();
    }

    /// <summary>A tenant's read: one transaction the whole read runs in,
    /// keeping the tenant's role and path for as long as it lasts.</summary>
    private sealed class TenantRead(
        NpgsqlConnection connection, NpgsqlTransaction transaction, PgBackend backend
    ) : EngineConnection
    {
        public override DbBackend Backend { get; } = backend;

        public override void Dispose()
        {
            // A read changes nothing: roll it back.
            try { transaction.Rollback(); }
            catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException) { }
            // Rollback errors are swallowed, because a connection that already dropped cannot roll
            // back. Disposal must still release the transaction and the connection.
            transaction.Dispose();
            connection.Dispose();
        }
    }

    /// <summary>A tenant's write record, written inside the transaction
    /// itself so it commits together with the write.</summary>
    private sealed class Journal(TenantWrite? write)
    {
        private const string Sql =
            "INSERT INTO sqlite_engine_writes (xid, writer, operation, user_id, branch, request_id, result) " +
            "VALUES (@xid, @writer, @operation, @user, @branch, @request, @result)";

        public void Record(PgBackend backend, NpgsqlConnection connection, NpgsqlTransaction transaction, string xid)
        {
            backend.Run(Sql, () =>
            {
                // The insert joins the write's own transaction, so the journal row and the write
                // commit or vanish together.
                using var command = new NpgsqlCommand(Sql, connection, transaction);
                command.Parameters.AddWithValue("xid", xid);
                command.Parameters.AddWithValue("writer", write?.Writer ?? 0);
                command.Parameters.AddWithValue("operation", write?.Operation ?? "write");
                command.Parameters.AddWithValue("user", NpgsqlTypes.NpgsqlDbType.Bigint, (object?)write?.UserId ?? DBNull.Value);
                command.Parameters.AddWithValue("branch", NpgsqlTypes.NpgsqlDbType.Bigint, (object?)write?.Branch ?? DBNull.Value);
                command.Parameters.AddWithValue("request", NpgsqlTypes.NpgsqlDbType.Text, (object?)write?.RequestId ?? DBNull.Value);
                command.Parameters.AddWithValue("result", NpgsqlTypes.NpgsqlDbType.Text, (object?)write?.Result ?? DBNull.Value);
                return command.ExecuteNonQuery();
            });
        }
    }

    sealed class Write(
        NpgsqlConnection connection, NpgsqlTransaction transaction, string schema, Journal? journal = null,
        bool tenantSession = false
    ) : EngineWrite
    {
        private readonly NpgsqlConnection _connection = connection;
        private readonly NpgsqlTransaction _transaction = transaction;
        private readonly PgBackend _backend = new(connection, transaction, schema) { TenantSession = tenantSession };
        private bool _done;
        private bool _xidRead;
        private string? _xid;
        private readonly Journal? _journal = journal;

        public override DbBackend Backend => _backend;

        /// <summary>
        /// A write that changed nothing has no assigned XID, so this also reports false for a
        /// transaction that only read.
        /// </summary>
        public override bool Changed() => Xid() is not null;

        /// <summary>The transaction's XID, if it assigned one — assigned on
        /// its first write, so a read-only transaction has none
        /// (<c>pg_current_xact_id_if_assigned</c>).</summary>
        private string? Xid()
        {
            if (!_xidRead)
            {
                // The XID is cached once the server has assigned one; a null result is asked again,
                // since a later write assigns it. Commit reuses it for the journal row and for the error.
                _xid = _backend.Run("pg_current_xact_id_if_assigned", () =>
                {
                    using var command = new NpgsqlCommand("SELECT pg_current_xact_id_if_assigned()::text", _connection, _transaction);
                    return command.ExecuteScalar() as string;
                });
                _xidRead = _xid is not null;
            }
            return _xid;
        }

        public override void Commit()
        {
            // After a failed statement PostgreSQL rolls the whole transaction
            // back, where SQLite undoes only that statement.
            if (_backend.AbortedBy is { } first)
            {
                throw new InvalidOperationException(
                    "The write was not saved: one of its statements failed and PostgreSQL rolled the whole transaction " +
                    $"back (SQLite undoes only the failed statement; catch it inside a SAVEPOINT to go on). First error: {first.Message}", first);
            }
            var xid = Xid();
            // Only a transaction that wrote is journalled, keyed by its own XID, which lets
            // Committed later resolve that row's outcome.
            if (_journal is not null && xid is not null)
            {
                _journal.Record(_backend, _connection, _transaction, xid);
            }
            try
            {
                _transaction.Commit();
                _done = true;
            }
            catch (Exception ex) when (ex is NpgsqlException)
            {
                // _done is set even when the commit fails, so a later Rollback does not try to
                // roll back a transaction whose fate is unknown.
                _done = true;
                var mapped = PgErrors.Map(ex, "COMMIT");
                // When the connection dropped or the server went down, the
                // outcome is unknown: carry the XID so the caller can look it
                // up (Committed).
                if (xid is not null
                    && (ex is not PostgresException pe
                        || pe.SqlState.StartsWith("08", StringComparison.Ordinal)
                        || pe.SqlState is "57P01" or "57P02" or "57P03"))
                {
                    mapped.Data[DbErrors.CommitXidKey] = xid;
                }
                throw mapped;
            }
        }

        public override void Rollback()
        {
            // Rollback runs at most once and never after a Commit attempt.
            if (_done) return;
            _done = true;
            try { _transaction.Rollback(); }
            catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException) { }
        }

        public override void Dispose()
        {
            _transaction.Dispose();
            _connection.Dispose();
        }
    }
}

/// <summary>Thrown where an operation needs the SQLite database
/// <em>file</em>, which a database running on PostgreSQL does not have.</summary>
public sealed class SqliteFileOnlyException(string what)
    : InvalidOperationException($"{what} needs the SQLite database file, but this database runs on PostgreSQL.");
