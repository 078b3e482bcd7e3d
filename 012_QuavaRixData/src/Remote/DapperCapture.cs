using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Dapper;

namespace QuavaRix.Data.Remote;

/// <summary>
/// Drives Dapper's real command pipeline and keeps what it emits.
/// </summary>
/// <remarks>
/// Dapper creates its command through the connection's command factory. This class
/// supplies a connection whose commands hold a throwaway command of the engine's type;
/// Dapper configures the parameters on it exactly as it would on a live one, and each
/// execution entry point reports the configured command back instead of running it.
/// What is captured is what execution would receive, including the value an input
/// parameter is configured with when its converter runs.
/// </remarks>
internal static class DapperCapture
{
    /// <summary>
    /// Runs the statement through Dapper on a capture connection and returns one snapshot per command.
    /// </summary>
    /// <param name="holder">Builds a throwaway command of the engine's type.</param>
    /// <param name="snapshot">Reads the configured command into a value.</param>
    public static IReadOnlyList<T> Run<T>(
        string sql,
        object? parameters,
        SqlBinder.Kind kind,
        Func<DbCommand> holder,
        Func<string, DbCommand, T> snapshot)
    {
        // The connection lives only for this call; disposing it drops the capture commands along
        // with their throwaway holders.
        using var connection = new CaptureConnection<T>(holder, snapshot);
        // The kind picks the Dapper entry point, so the command lands on the matching reader,
        // scalar or non-query override of the capture command.
        switch (kind)
        {
            case SqlBinder.Kind.Query:
                connection.Query(sql, parameters);
                break;
            case SqlBinder.Kind.Scalar:
                connection.ExecuteScalar(sql, parameters);
                break;
            default:
                connection.Execute(sql, parameters);
                break;
        }

        // A sequence of parameter objects makes Dapper run the command once per element, so the
        // list can hold more than one snapshot.
        return connection.Captured;
    }

    /// <summary>
    /// A connection that never reaches a database and records each command.
    /// </summary>
    /// <remarks>
    /// Its commands record themselves at every execution entry point before returning
    /// an empty result, so Dapper's pipeline runs to completion and nothing executes.
    /// </remarks>
    private sealed class CaptureConnection<T>(
        Func<DbCommand> holder,
        Func<string, DbCommand, T> snapshot) : DbConnection
    {
        public List<T> Captured { get; } = [];

        public override string ConnectionString { get; set; } = "";
        public override string Database => "main";
        public override string DataSource => "capture";
        public override string ServerVersion => "capture";
        /// <summary>
        /// Reporting Open keeps Dapper from calling Open and Close around the command; both are
        /// no-ops here anyway.
        /// </summary>
        public override ConnectionState State => ConnectionState.Open;

        /// <summary>Builds the throwaway command Dapper configures.</summary>
        public DbCommand NewHolder() => holder();

        /// <summary>Snapshots the configured command.</summary>
        public void Record(string sql, DbCommand parameters) => Captured.Add(snapshot(sql, parameters));

        public override void ChangeDatabase(string databaseName)
        {
        }

        public override void Close()
        {
        }

        public override void Open()
        {
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            throw new NotSupportedException("A capture connection has no transactions.");

        /// <summary>
        /// Every command Dapper asks for is a capture command, so no statement built on this
        /// connection can reach a database.
        /// </summary>
        protected override DbCommand CreateDbCommand() => new CaptureCommand<T>(this);
    }

    /// <summary>
    /// The command the capture connection hands Dapper's pipeline.
    /// </summary>
    /// <remarks>
    /// Dapper sets its text and adds each parameter to it, then
    /// <see cref="ExecuteDbDataReader"/> and its scalar and non-query entry points
    /// record it. The parameters live on an inner holder, a separate throwaway of the
    /// engine's type, asked for through <see cref="CaptureConnection{T}.NewHolder"/>.
    /// </remarks>
    private sealed class CaptureCommand<T>(CaptureConnection<T> connection) : DbCommand
    {
        /// <summary>
        /// Each capture command gets its own holder, so parameters added for one command never show
        /// up on another.
        /// </summary>
        private readonly DbCommand _parameters = connection.NewHolder();

        public override string CommandText { get; set; } = "";
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            // The setter ignores assignments, so the command always reports the capture
            // connection, whatever Dapper sets.
            get => connection;
            set
            {
            }
        }

        /// <summary>
        /// Parameters go straight onto the engine's own collection, so the engine's parameter type
        /// does the binding rules and type mapping.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection => _parameters.Parameters;
        protected override DbTransaction? DbTransaction { get; set; }

        public override void Cancel()
        {
        }

        public override int ExecuteNonQuery()
        {
            Capture();
            return 0;
        }

        public override object? ExecuteScalar()
        {
            Capture();
            return null;
        }

        public override void Prepare()
        {
        }

        /// <inheritdoc />
        protected override DbParameter CreateDbParameter() => _parameters.CreateParameter();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            Capture();
            // An empty, zero-column reader lets a query mapping finish with no rows instead of
            // failing on a null reader.
            return new DataTable { Locale = CultureInfo.InvariantCulture }.CreateDataReader();
        }

        /// <summary>
        /// The snapshot reads the holder as it is now, so it must be taken before the holder is
        /// disposed with this command.
        /// </summary>
        private void Capture() => connection.Record(CommandText, _parameters);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _parameters.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
