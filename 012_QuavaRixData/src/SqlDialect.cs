namespace QuavaRix.Data;

/// <summary>
/// The bits of SQL the two engines spell differently. The program's SQL is SQLite's; where
/// PostgreSQL means something else by the same words, the session's dialect writes it.
/// </summary>
public sealed class SqlDialect
{
    public static readonly SqlDialect Sqlite = new(DbEngineKind.Sqlite);
    public static readonly SqlDialect PostgreSql = new(DbEngineKind.PostgreSql);

    private SqlDialect(DbEngineKind engine) => Engine = engine;

    public DbEngineKind Engine { get; }

    /// <summary>
    /// <paramref name="expression"/> LIKE <paramref name="pattern"/> as SQLite means it: ASCII
    /// letters match regardless of case. PostgreSQL's LIKE is case-sensitive, so there it is ILIKE.
    /// Both arguments are SQL text (a column, a parameter, a literal) and are used as given.
    /// </summary>
    public string Like(string expression, string pattern) =>
        $"{expression} {(Engine == DbEngineKind.PostgreSql ? "ILIKE" : "LIKE")} {pattern}";

    /// <summary>The negation of <see cref="Like"/>.</summary>
    public string NotLike(string expression, string pattern) =>
        $"{expression} {(Engine == DbEngineKind.PostgreSql ? "NOT ILIKE" : "NOT LIKE")} {pattern}";
}
