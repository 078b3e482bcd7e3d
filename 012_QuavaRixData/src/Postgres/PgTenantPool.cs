using System.Text.RegularExpressions;
using Npgsql;

namespace QuavaRix.Data.Postgres;

/// <summary>
/// The engine's pooled connections to one PostgreSQL cluster, for every tenant.
///
/// <para>Each tenant is a schema and a role on the cluster; <see cref="Tenant"/> describes one of
/// them, and its connections carry that role and schema from the moment they open.</para>
/// </summary>
public sealed partial class PgTenantPool : IDisposable
{
  /// <summary>The <c>search_path</c> every session starts from — with nothing scoped, nothing resolves.</summary>
  public const string NeutralSearchPath = "pg_catalog";

  private readonly NpgsqlDataSource _dataSource;

  public PgTenantPool(string connectionString, int maxConnections = 20, string timeZone = "Asia/Karachi", int commandTimeoutSeconds = 60)
    : this(connectionString, maxConnections, timeZone, commandTimeoutSeconds, resetOnClose: true) { }

  /// <summary>
  /// The pool with a choice of whether a connection is reset when it is returned. The public
  /// constructors always reset.
  /// </summary>
  internal PgTenantPool(string connectionString, int maxConnections, string timeZone, int commandTimeoutSeconds, bool resetOnClose)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
    ArgumentOutOfRangeException.ThrowIfLessThan(maxConnections, 1);

    // Settings given here override the same keys in the caller's string, so the caller cannot turn
    // pooling off or keep its own search path.
    var builder = new NpgsqlConnectionStringBuilder(connectionString)
    {
      Pooling = true,
      MaxPoolSize = maxConnections,
      MinPoolSize = 0,
      // Every session starts from the neutral search path, whatever the caller supplied.
      SearchPath = NeutralSearchPath,
      IncludeErrorDetail = true,
      Timezone = timeZone,
      CommandTimeout = commandTimeoutSeconds,
      // Without a reset, a returned connection keeps its session state for its next use.
      NoResetOnClose = !resetOnClose,
    };
    // An application name the caller supplied is kept; only a missing one is filled in.
    if (string.IsNullOrEmpty(builder.ApplicationName)) builder.ApplicationName = "QuavaRix engine";

    // The normalized string is kept, so tenants built from it inherit the neutral search path,
    // time zone and timeout.
    ConnectionString = builder.ToString();
    Login = builder.Username ?? string.Empty;
    MaxConnections = maxConnections;
    _dataSource = NpgsqlDataSource.Create(ConnectionString);
  }

  public string ConnectionString { get; }

  /// <summary>The pool's login role (empty if the string carried none).</summary>
  public string Login { get; }

  public int MaxConnections { get; }

  internal NpgsqlDataSource DataSource => _dataSource;

  /// <summary>A connection with no role and no schema scope — for reads that are not any tenant's.</summary>
  public NpgsqlConnection OpenUnscoped() => _dataSource.OpenConnection();

  /// <summary>
  /// One tenant's scope on this pool's cluster: its schema and the role its connections run under.
  /// </summary>
  public PgTenant Tenant(string schema, string role, bool requireWriter = true) =>
    new(this, schema, role, requireWriter);

  public void Dispose() => _dataSource.Dispose();

  /// <summary>
  /// Whether a name is a plain lower-case identifier of at most 63 characters, safe to interpolate.
  /// </summary>
  public static bool IsPlainName(string name) => PlainName().IsMatch(name);

  /// <summary>
  /// 1 plus up to 62 more characters caps a name at 63, PostgreSQL's identifier limit; a leading
  /// digit is rejected.
  /// </summary>
  [GeneratedRegex("^[a-z_][a-z0-9_]{0,62}$")]
  private static partial Regex PlainName();
}

/// <summary>
/// One user's database — its schema and its role — on a <see cref="PgTenantPool"/>'s cluster.
/// </summary>
public sealed class PgTenant
{
  /// <summary>The table every tenant write is recorded in, one row each.</summary>
  public const string Journal = "sqlite_engine_writes";

  internal PgTenant(PgTenantPool pool, string schema, string role, bool requireWriter)
  {
    ArgumentNullException.ThrowIfNull(pool);
    // The names must be plain because they are interpolated unquoted into the role option and the
    // search path.
    if (!PgTenantPool.IsPlainName(schema)) throw new ArgumentException($"'{schema}' is not a plain lower-case schema name.", nameof(schema));
    if (!PgTenantPool.IsPlainName(role)) throw new ArgumentException($"'{role}' is not a plain lower-case role name.", nameof(role));
    Pool = pool;
    Schema = schema;
    Role = role;
    // Options replaces any startup options from the pool's string, and pooling is off, so each
    // open is a new backend fixed to this role.
    RequireWriter = requireWriter;
    // An unpooled connection string on the same cluster and login, carrying the tenant's scope:
    // role and search path are fixed when the connection opens.
    RoleConnectionString = new NpgsqlConnectionStringBuilder(pool.ConnectionString)
    {
      Options = "-c role=" + role,
      SearchPath = schema + ",sqlite_compat,pg_catalog",
      Pooling = false,
    }.ToString();
  }

  public PgTenantPool Pool { get; }

  /// <summary>The schema holding the tenant's database.</summary>
  public string Schema { get; }

  /// <summary>The role every connection of this tenant runs under.</summary>
  public string Role { get; }

  /// <summary>Whether this tenant's opens require a writer.</summary>
  public bool RequireWriter { get; }

  /// <summary>
  /// The connection string carrying this tenant's scope as startup options (<c>-c role=…</c>) and
  /// its search path (schema, <c>sqlite_compat</c>, <c>pg_catalog</c>).
  /// </summary>
  public string RoleConnectionString { get; }

  /// <summary>The DDL for this tenant's write journal, in its schema.</summary>
  public static string JournalDdl(string schema) => $"""
    CREATE TABLE IF NOT EXISTS "{schema?.Replace("\"", "\"\"")}".{PgTenant.Journal} (
      xid text PRIMARY KEY,
      writer bigint NOT NULL,
      operation text NOT NULL,
      user_id bigint,
      branch bigint,
      request_id text UNIQUE,
      result text,
      committed_at timestamptz NOT NULL DEFAULT clock_timestamp()
    )
    """;

  /// <summary>
  /// Login may be empty when the string carried no user name.
  /// </summary>
  public override string ToString() => $"shop schema {Schema} (role {Role}) on the pool of {Pool.Login}";
}

/// <summary>
/// What a write of one tenant is recorded as: the engine's writer number, the operation's name and
/// the details that go with it.
///
/// <para>The write in effect is carried in an async-local value, set by <see cref="Begin"/> and
/// restored when its scope is disposed.</para>
/// </summary>
public sealed class TenantWrite
{
  private static readonly AsyncLocal<TenantWrite> CurrentWrite = new();

  public TenantWrite(long writer, string operation)
  {
    // Zero is accepted as a writer number; only negatives are rejected.
    ArgumentOutOfRangeException.ThrowIfNegative(writer);
    ArgumentException.ThrowIfNullOrWhiteSpace(operation);
    Writer = writer;
    Operation = operation;
  }

  /// <summary>The write currently declared; what an engine sets before running a statement.</summary>
  public static TenantWrite Current => CurrentWrite.Value;

  /// <summary>The engine's writer number.</summary>
  public long Writer { get; }

  /// <summary>The statement's name, for the journal's record; e.g. <c>AddSale</c>.</summary>
  public string Operation { get; }

  /// <summary>The user performing the write, recorded with it.</summary>
  public long? UserId { get; init; }

  /// <summary>The counter or branch the write took place at, where one applies.</summary>
  public long? Branch { get; init; }

  /// <summary>The client's request identifier, where the write was made on a client's behalf.</summary>
  public string RequestId { get; init; }

  /// <summary>The write's <c>result</c>, set once its statement has run — where one belongs.</summary>
  public string Result { get; set; }

  /// <summary>
  /// Declares this write until the returned scope is disposed, which restores the write declared
  /// before it.
  /// </summary>
  public IDisposable Begin()
  {
    // Scopes nest: disposing restores the outer write, and a later Begin inside an async flow does
    // not leak to its caller.
    var previous = CurrentWrite.Value;
    CurrentWrite.Value = this;
    return new Restore(previous);
  }

  private sealed class Restore(TenantWrite previous) : IDisposable
  {
    private bool _done;
    public void Dispose()
    {
      // A second dispose does nothing, so it cannot restore a stale value over a newer scope.
      if (_done) return;
      _done = true;
      CurrentWrite.Value = previous;
    }
  }
}
