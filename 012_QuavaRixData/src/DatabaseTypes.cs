using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data.Engines;
using QuavaRix.Data.Remote;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data;

/// <summary>What <see cref="AgroDatabase.Committed"/> hands its subscribers.</summary>
public sealed class DatabaseCommitEventArgs : EventArgs
{
    /// <summary>
    /// Tables is kept as given. AgroDatabase already hands over its own copy.
    /// </summary>
    public DatabaseCommitEventArgs(string? origin, IReadOnlyCollection<string>? tables)
    {
        Origin = origin;
        Tables = tables;
    }

    /// <summary>The scope of the write that just committed.</summary>
    public string? Origin { get; }

    /// <summary>The tables that write changed; null when the session did not track them.</summary>
    public IReadOnlyCollection<string>? Tables { get; }
}

/// <summary>
/// Which database to serve and how to reach it.
/// </summary>
public abstract class DatabaseTarget
{
    /// <summary>The prefix that marks a configured spelling as PostgreSQL.</summary>
    public const string PostgreSqlPrefix = "postgresql:";

    public abstract DbEngineKind Engine { get; }

    private protected DatabaseTarget() { }

    /// <summary>The bundled SQLite file at <paramref name="path"/>, made absolute.</summary>
    public static SqliteFileTarget SqliteFile(string path) => new(Path.GetFullPath(path));

    /// <summary>A PostgreSQL database, in the given schema ("public" unless configured).</summary>
    public static PostgreSqlTarget PostgreSql(string connectionString, string schema = PostgreSqlTarget.DefaultSchema)
        => new(connectionString, schema);

    /// <summary>A hosted tenant's PostgreSQL database, reached with the tenant's own role and schema.</summary>
    public static PostgreSqlTarget PostgreSqlTenant(QuavaRix.Data.Postgres.PgTenant tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        return new PostgreSqlTarget(tenant.RoleConnectionString, tenant.Schema) { Tenant = tenant };
    }

    /// <summary>
    /// Parse a configured spelling: a <see cref="PostgreSqlPrefix"/> one is PostgreSQL; anything
    /// else is left to <see cref="SqliteFile"/>, relative paths resolved against the current folder.
    /// </summary>
    public static DatabaseTarget Parse(string configured)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configured);
        string trimmed = configured.Trim();
        if (!trimmed.StartsWith(PostgreSqlPrefix, StringComparison.OrdinalIgnoreCase)) return SqliteFile(trimmed);

        // The text after the prefix is passed unchanged as the Npgsql connection string.
        return PostgreSql(trimmed[PostgreSqlPrefix.Length..]);
    }
}

/// <summary>The shop's database is the bundled SQLite file.</summary>
public sealed class SqliteFileTarget : DatabaseTarget
{
    internal SqliteFileTarget(string path)
    {
        Path = path;
    }

    public override DbEngineKind Engine => DbEngineKind.Sqlite;
    public string Path { get; }
    public override string ToString() => Path;
}

/// <summary>
/// The shop's database is a PostgreSQL one: <see cref="ConnectionString"/> is Npgsql's own
/// spelling, and <see cref="Schema"/> is the one schema serving it.
/// </summary>
public sealed partial class PostgreSqlTarget : DatabaseTarget
{
    public const string DefaultSchema = "public";

    /// <summary>
    /// Construction is internal, so targets come only from the DatabaseTarget factories.
    /// </summary>
    internal PostgreSqlTarget(string connectionString, string schema)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        ArgumentException.ThrowIfNullOrWhiteSpace(schema);
        // Interpolated into SQL, so it can only ever be a plain identifier.
        if (!SchemaName().IsMatch(schema))
            throw new ArgumentException($"'{schema}' is not a plain lower-case schema name.", nameof(schema));
        ConnectionString = connectionString;
        Schema = schema;
    }

    public override DbEngineKind Engine => DbEngineKind.PostgreSql;
    public string ConnectionString { get; }
    public string Schema { get; }

    /// <summary>
    /// The hosted tenant this serves, when there is one. Null off the hosted path.
    /// </summary>
    public QuavaRix.Data.Postgres.PgTenant? Tenant { get; internal init; }
    public override string ToString()
    {
        // Only the database, host and port are shown, so the connection string's password never
        // reaches logs.
        var parts = new Npgsql.NpgsqlConnectionStringBuilder(ConnectionString);
        return $"PostgreSQL {parts.Database} on {parts.Host}:{parts.Port} (schema {Schema})";
    }

    [System.Text.RegularExpressions.GeneratedRegex("^[a-z_][a-z0-9_]{0,62}$")]
    private static partial System.Text.RegularExpressions.Regex SchemaName();
}

/// <summary>
/// Classify a database error without caring which engine raised it (ADR-047, ADR-050 §1): the two
/// engines' own exceptions share no base type, so every caller asking "was this a duplicate key?"
/// needs one answer from one place.
/// </summary>
public static class DbErrors
{
    /// <summary>
    /// The kinds of constraint violation every caller matches, beneath the engines' own exception
    /// types.
    /// </summary>
    public enum ConstraintKind
    {
        None,
        Unique,
        PrimaryKey,
        ForeignKey,
        NotNull,
        Check,
        Other,
    }

    /// <summary>SQLite's primary code for any constraint violation.</summary>
    private const int SqliteConstraintViolation = 19;

    private const int SqliteUniqueViolation = 2067;
    private const int SqlitePrimaryKeyViolation = 1555;
    private const int SqliteForeignKeyViolation = 787;
    private const int SqliteNotNullViolation = 1299;
    private const int SqliteCheckViolation = 275;

    /// <summary>
    /// Which constraint a SQLite command broke, read from SQLite's extended error code;
    /// <see cref="ConstraintKind.None"/> for anything that is not a SQLite constraint violation.
    /// </summary>
    public static ConstraintKind ConstraintOf(Exception error)
    {
        // SQLite reports every constraint failure with primary code 19. The extended code picks
        // the kind.
        if (error is not SqliteException { SqliteErrorCode: SqliteConstraintViolation } sqlite)
            return ConstraintKind.None;

        return sqlite.SqliteExtendedErrorCode switch
        {
            SqliteUniqueViolation => ConstraintKind.Unique,
            SqlitePrimaryKeyViolation => ConstraintKind.PrimaryKey,
            SqliteForeignKeyViolation => ConstraintKind.ForeignKey,
            SqliteNotNullViolation => ConstraintKind.NotNull,
            SqliteCheckViolation => ConstraintKind.Check,
            _ => ConstraintKind.Other,
        };
    }

    /// <summary>The five-character SQLSTATE a command failed with, or null: <c>23505</c> duplicate
    /// key, <c>23503</c> foreign key, <c>23514</c> check, <c>57014</c> a statement timeout. Read from
    /// the exception's <see cref="Exception.Data"/> bag, so this never sees a provider type.</summary>
    public static string? SqlState(Exception error) => error.Data[SqlStateKey] as string;

    /// <summary>The PostgreSQL exception underneath a command's failure, or null when there is none.</summary>
    public static Exception? Postgres(Exception error) => error.Data[CauseKey] as Exception;

    /// <summary>
    /// Whether this failure says the database server itself went away mid-statement (ADR-088 §1):
    ///
    ///   · a SQLSTATE of class <c>08</c> (connection exception) or <c>57P01</c>–<c>57P03</c>
    ///     (shutdown, crash, cannot connect now);
    ///   · a PostgreSQL-side <see cref="Npgsql.NpgsqlException"/> that is not a server error
    ///     (a failed open or a broken wire).
    ///
    /// The walk over <see cref="Exception.InnerException"/> absorbs wrappers, whose original failure
    /// survives as an inner exception. SQLite never counts as lost.
    /// </summary>
    public static bool IsServerLost(Exception error)
    {
        for (Exception? pass = error; pass != null; pass = pass.InnerException)
        {
            if (SqlState(pass) is { } sqlState)
                return sqlState.StartsWith("08", StringComparison.Ordinal) ? true : sqlState is "57P01" or "57P02" or "57P03";     // admin shutdown, crash shutdown, cannot connect now

            if (Postgres(pass) is { } cause)
                return cause is Npgsql.NpgsqlException { } npgsql && npgsql is not Npgsql.PostgresException;   // a failed open or a broken reader – the server-side codes arrive typed
        }

        return false;
    }

    internal const string SqlStateKey = "QuavaRix.SqlState";
    internal const string CauseKey = "QuavaRix.EngineError";

    internal const string CommitXidKey = "QuavaRix.CommitXid";

    /// <summary>
    /// The transaction identifier a commit attempt had already prepared when it failed, so a caller
    /// that was cut off can ask about that commit instead of retrying it. Null when the failure had
    /// nothing prepared.
    /// </summary>
    public static string? UncertainCommit(Exception error)
    {
        for (Exception? pass = error; pass != null; pass = pass.InnerException)
        {
            // The first prepared transaction id found walking inward wins.
            if (pass.Data[CommitXidKey] is string xid) return xid;
        }

        return null;
    }
}

/// <summary>One result row, read by column name (case-insensitive) whichever engine produced it.</summary>
public sealed class DbRow
{
    private readonly Dictionary<string, object?> _values;

    public DbRow(IDictionary<string, object?> values)
    {
        // The copy is taken with a case-insensitive comparer. Two keys that differ only by case
        // throw on construction.
        _values = new Dictionary<string, object?>(values, StringComparer.OrdinalIgnoreCase);
    }

    public DbRow(IReadOnlyList<string> columns, IReadOnlyList<object?> values)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(values);

        _values = new Dictionary<string, object?>(columns.Count, StringComparer.OrdinalIgnoreCase);
        // Duplicate column names throw from Add. Extra values past the column count are ignored.
        for (int i = 0; i < columns.Count; i++)
            _values.Add(columns[i], i < values.Count ? values[i] : null);   // a short row reads as nulls
    }

    public IReadOnlyCollection<string> Columns => _values.Keys;

    public bool Has(string column) => _values.ContainsKey(column);

    public object? Raw(string column) => _values.TryGetValue(column, out object? value) ? value : null;

    public bool IsNull(string column) => Raw(column) is null or DBNull;

    /// <summary>The column as an integer, or null when it is empty; anything that is not a whole
    /// number is a <see cref="FormatException"/>.</summary>
    public long? NullableLong(string column)
    {
        object? value = Raw(column);
        switch (value)
        {
            case null or DBNull:
                return null;
            case long whole:
                return whole;
            case int number:
                return number;
            case short small:
                return small;
            case bool flag:
                return flag ? 1 : 0;
            // A fractional decimal skips this case and ends in a FormatException.
            case decimal exact when exact == decimal.Truncate(exact):
                return (long)exact;
            case double real:
                // A double is truncated toward zero, so 2.9 gives 2 instead of failing like a
                // fractional decimal.
                return (long)real;
            case string text:
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
                    return parsed;
                // A blank string reads as null. Any other unparsable text throws.
                if (string.IsNullOrWhiteSpace(text))
                    return null;
                break;
        }

        throw new FormatException($"Column '{column}' holds '{value}', not an integer.");
    }

    public long Long(string column, long fallback = 0L) => NullableLong(column) ?? fallback;

    /// <summary>
    /// A value outside int range wraps silently when cast.
    /// </summary>
    public int Int(string column, int fallback = 0) => (int)(NullableLong(column) ?? fallback);

    public decimal Dec(string column) => QuavaRix.Core.Dec.FromDbOrZero(Raw(column));

    public decimal? NullableDec(string column) => QuavaRix.Core.Dec.FromDb(Raw(column));

    /// <summary>The column as text, formatted invariantly; null when it is empty.</summary>
    public string? Text(string column) => Raw(column) switch
    {
        null or DBNull => null,
        string text => text,
        double real => real.ToString("R", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        var other => other.ToString(),
    };

    public string TextOrEmpty(string column) => Text(column) ?? string.Empty;

    /// <summary>
    /// Only exactly 1 counts as true: 2 and -1 read as false.
    /// </summary>
    public bool Bool(string column, bool fallback = false) => NullableLong(column) is { } value ? value == 1L : fallback;

    public DateTime? Date(string column) => LegacyDates.TryParse(Text(column));
}
