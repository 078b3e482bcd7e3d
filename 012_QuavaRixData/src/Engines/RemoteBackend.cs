/*
 * Runs DbBackend's operations through a remote IStatementExecutor, turning SQL plus a parameter
 * object into SqlStatement values with one of two binders picked at construction. Query and Scalar
 * bind a single statement, while Execute and Insert bind a list that goes to the executor in one
 * call. Rows come back as a shared column list plus value arrays and are wrapped into DbRow. The
 * catalog is read through the executor's own IRemoteCatalog on PostgreSQL, and otherwise by SQLite
 * catalog queries sent back through this backend.
 */
using System.Data;
using QuavaRix.Data.Postgres;
using QuavaRix.Data.Remote;

namespace QuavaRix.Data.Engines;

// Commands over a remote executor. Parameters are bound through SqlBinder, or
// through PgParameters when the statements are not bound the SQLite way.
internal sealed class RemoteBackend : DbBackend
{
    private readonly IStatementExecutor _executor;
    private readonly bool _bindLikeSqlite;

    // A SQLite engine is always bound the SQLite way. A PostgreSQL executor that
    // also reads its own catalog supplies the schema reader.
    public RemoteBackend(IStatementExecutor executor, DbEngineKind engine = DbEngineKind.Sqlite, bool bindLikeSqlite = true)
    {
        this._executor = executor;
        this.Engine = engine;
        // The flag is ignored for a SQLite engine: Sqlite with bindLikeSqlite false still binds
        // the SQLite way.
        this._bindLikeSqlite = bindLikeSqlite || engine == DbEngineKind.Sqlite;
        // Any other case, including a PostgreSQL executor without IRemoteCatalog, gets a
        // SqliteSchemaReader whose queries run through this backend's Query and Scalar.
        this.Schema = engine == DbEngineKind.PostgreSql && executor is IRemoteCatalog catalog
            ? new RemoteCatalogReader(catalog) : new SqliteSchemaReader(this);
    }

    public override DbEngineKind Engine { get; }

    /// <summary>
    /// The PostgreSQL binder's output goes through AsWire before it reaches the executor.
    /// </summary>
    private SqlStatement BindOne(string sql, object? parameters, SqlBinder.Kind kind) => this._bindLikeSqlite
        ? SqlBinder.BindOne(sql, parameters, kind)
        : PgParameters.AsWire(PgParameters.BindOne(sql, parameters, kind));

    private IReadOnlyList<SqlStatement> Bind(string sql, object? parameters, SqlBinder.Kind kind) => this._bindLikeSqlite
        ? SqlBinder.Bind(sql, parameters, kind)
        : PgParameters.Bind(sql, parameters, kind).Select(PgParameters.AsWire).ToList();

    public override IStatementExecutor? Remote => this._executor;

    public override SchemaReader Schema { get; }

    public override IReadOnlyList<DbRow> Query(string sql, object? parameters)
    {
        SqlRows result = this._executor.Query(this.BindOne(sql, parameters, SqlBinder.Kind.Query));
        // Every DbRow built here shares the one Columns list of the result.
        var rows = new List<DbRow>(result.Rows.Count);
        foreach (object?[] values in result.Rows)
        {
            rows.Add(new DbRow(result.Columns, values));
        }

        return rows;
    }

    public override object? Scalar(string sql, object? parameters) => this._executor.Scalar(this.BindOne(sql, parameters, SqlBinder.Kind.Scalar));

    public override int Execute(string sql, object? parameters) => this._executor.Execute(this.Bind(sql, parameters, SqlBinder.Kind.NonQuery));

    public override long Insert(string sql, object? parameters) => this._executor.Insert(this.Bind(sql, parameters, SqlBinder.Kind.NonQuery));

    /// <summary>
    /// Sends the SQL unbound. The executor's Query finishes before the first row is handed out.
    /// </summary>
    public override IEnumerable<object[]> Stream(string sql) => this._executor.Query(SqlStatement.Plain(sql)).Rows;
}
