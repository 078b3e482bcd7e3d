using System.Linq;
using System.Text.RegularExpressions;
using QuavaRix.Data.Engines;
using Npgsql;

namespace QuavaRix.Data.Postgres;

/// <summary>
/// Metadata reads against the target's migrated schema (<see cref="SchemaReader"/>).
/// </summary>
/// <remarks>
/// <para>
/// Tables are schema-qualified (<c>«data schema».«table»</c>); indexes and constraints live in that
/// schema too, but their <i>names</i> are unqualified, so every pairing is on the table.
/// </para>
/// <para>
/// Column types are rendered to SQLite's vocabulary: <c>bigint</c>, <c>integer</c> and <c>smallint</c>
/// become <c>INTEGER</c>, <c>double precision</c> and <c>real</c> become <c>REAL</c>, <c>text</c> becomes
/// <c>TEXT</c>, <c>bytea</c> becomes <c>BLOB</c>, and anything else is passed through in upper case.
/// </para>
/// </remarks>
internal sealed partial class PgSchemaReader : SchemaReader
{
    private readonly PgBackend backend;

    private const string InSchema = "c.relnamespace = (SELECT n.oid FROM pg_catalog.pg_namespace n WHERE n.nspname = @schema)";

    private const string HeaderTable = "sqlite_header";

    private const string UserVersionField = "user_version";

    public PgSchemaReader(PgBackend backend) => this.backend = backend;

    /// <summary>
    /// Sorted ordinally so the listing matches across stores regardless of server collation.
    /// </summary>
    public override IReadOnlyList<string> Tables() =>
        AllTables().Select(t => t.name).Where(t => !IsInternal(t)).OrderBy(t => t, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Ordering by oid gives creation order, because each new table gets a higher oid, provided the
    /// oid counter has not wrapped.
    /// </summary>
    public override IReadOnlyList<string> TablesInCreationOrder() =>
        AllTables().Select(t => t.name).Where(t => !IsInternal(t)).ToList();

    public override bool TableExists(string table) => Read(
        $"SELECT 1 FROM pg_catalog.pg_class c WHERE {InSchema} AND c.relkind IN ('r', 'p') AND c.relname = @table",
        r => true, ("table", table)).Count > 0;

    public override IReadOnlyList<SchemaInfo.Column> Columns(string table) => Read(
        // `format_type` for the rendering (`bigint`, `double precision`, `bytea` …) and `pg_get_expr`
        //  for the default; the primary-key position is the column's place in the key, not its place
        //  in the table
        $@"SELECT a.attname, pg_catalog.format_type(a.atttypid, a.atttypmod), a.attnotnull,
       pg_catalog.pg_get_expr(d.adbin, d.adrelid),
       -- the column's place in the primary key, 1-based (indkey is an int2vector, whose subscripts start at 0)
       COALESCE((SELECT k.n::int FROM unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, n) WHERE k.attnum = a.attnum), 0)
  FROM pg_catalog.pg_attribute a
  JOIN pg_catalog.pg_class c ON c.oid = a.attrelid
  LEFT JOIN pg_catalog.pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
  LEFT JOIN pg_catalog.pg_index i ON i.indrelid = c.oid AND i.indisprimary
 WHERE {InSchema} AND c.relkind IN ('r', 'p') AND c.relname = @table AND a.attnum > 0 AND NOT a.attisdropped
 ORDER BY a.attnum",
        r =>
        {
            // The raw rendering is kept because DefaultValue needs the server type, not the SQLite
            // name, to decide on unquoting.
            var pg = r.GetString(1);
            return new SchemaInfo.Column(
                r.GetString(0),
                DeclaredType(pg),
                r.GetBoolean(2),
                // `pg_get_expr` may render a literal with a trailing cast; `DefaultValue` keeps the literal
                r.IsDBNull(3) ? null : DefaultValue(r.GetString(3), pg),
                r.GetInt32(4));
        },
        ("table", table));

    public override IReadOnlyList<SchemaInfo.ForeignKey> ForeignKeys(string table) =>
        // `conkey` and `confkey` line up position for position; each constraint is one FOREIGN KEY
        //  of the table, since a constraint on another table's keys belongs to that other table
        Read(
            @"SELECT con.oid::bigint, p.relname, a.attname, pa.attname, con.confupdtype::text, con.confdeltype::text
  FROM pg_catalog.pg_constraint con
  JOIN pg_catalog.pg_class c ON c.oid = con.conrelid
  JOIN pg_catalog.pg_class p ON p.oid = con.confrelid
  CROSS JOIN LATERAL unnest(con.conkey, con.confkey) WITH ORDINALITY AS k(from_num, to_num, n)
  JOIN pg_catalog.pg_attribute a ON a.attrelid = con.conrelid AND a.attnum = k.from_num
  JOIN pg_catalog.pg_attribute pa ON pa.attrelid = con.confrelid AND pa.attnum = k.to_num
 WHERE con.contype = 'f' AND c.relnamespace = (SELECT n.oid FROM pg_catalog.pg_namespace n WHERE n.nspname = @schema) AND c.relname = @table
 ORDER BY con.oid, k.n",
            r => (id: r.GetInt64(0), parent: r.GetString(1), from: r.GetString(2), to: r.GetString(3), update: r.GetString(4), delete: r.GetString(5)),
            ("table", table))
        .GroupBy(p => p.id)
        .Select(g => new SchemaInfo.ForeignKey(
            g.First().parent,
            g.Select(p => p.from).ToList(),
            g.Select(p => p.to).ToList(),
            Action(g.First().update),
            Action(g.First().delete)))
        .ToList();

    /// <summary>
    /// An index on several columns yields one row per key, regrouped by name in key order.
    /// </summary>
    public override IReadOnlyList<SchemaInfo.Index> Indexes(string table) =>
        Read(
            // an expression key has no column and comes back as ''
            $@"SELECT ic.relname, i.indisunique, i.indisprimary, con.oid IS NOT NULL, COALESCE(a.attname, ''), k.n
  FROM pg_catalog.pg_index i
  JOIN pg_catalog.pg_class c ON c.oid = i.indrelid
  JOIN pg_catalog.pg_class ic ON ic.oid = i.indexrelid
  LEFT JOIN pg_catalog.pg_constraint con ON con.conindid = i.indexrelid AND con.contype IN ('u', 'p')
  CROSS JOIN LATERAL unnest(i.indkey::int2[]) WITH ORDINALITY AS k(attnum, n)
  LEFT JOIN pg_catalog.pg_attribute a ON a.attrelid = c.oid AND a.attnum = k.attnum
 WHERE {InSchema} AND c.relname = @table
 ORDER BY ic.relname, k.n",
            r => (name: r.GetString(0), unique: r.GetBoolean(1), pk: r.GetBoolean(2), uc: r.GetBoolean(3), column: r.GetString(4)),
            ("table", table))
        .GroupBy(p => p.name)
        .Select(g =>
        {
            // Uniqueness, primary-key flag and constraint link are per index, so the first row of
            // the group carries them for all its keys.
            var (_, unique, pk, uc, _) = g.First();
            // Origins follow SQLite's index_list: "pk" for the primary key, "u" for a UNIQUE
            // constraint, "c" for an index made by CREATE INDEX.
            var origin = pk ? "pk" : uc ? "u" : "c";
            return new SchemaInfo.Index(g.Key, unique, origin, g.Select(p => p.column).ToList());
        })
        .OrderBy(i => i.Name, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Internal tables stay in this map, unlike Tables(); callers look up by exact name.
    /// </summary>
    public override IReadOnlyDictionary<string, bool> Autoincrement() =>
        AllTables().ToDictionary(t => t.name, t => t.auto, StringComparer.Ordinal);

    public override long UserVersion()
    {
        // A schema never stamped has no header table and reports version 0, as SQLite does for a
        // fresh file.
        if (!TableExists(HeaderTable))
            return 0;

        // A header table without the user_version row also yields 0 through FirstOrDefault.
        return Read($"SELECT value FROM {Qualified(HeaderTable)} WHERE field = @field", r => r.GetInt64(0), ("field", UserVersionField))
            .FirstOrDefault();
    }

    /// <summary>
    /// The table is created on first use and the row upserted, so calling this repeatedly leaves
    /// one row holding the latest version.
    /// </summary>
    public override void SetUserVersion(long version) => Run(
        $@"CREATE TABLE IF NOT EXISTS {Qualified(HeaderTable)} (field text PRIMARY KEY, value bigint NOT NULL);
INSERT INTO {Qualified(HeaderTable)} (field, value) VALUES (@field, @value)
    ON CONFLICT (field) DO UPDATE SET value = excluded.value",
        ("field", UserVersionField),
        ("value", version));

    /// <summary>
    /// Only constraints declared DEFERRABLE are affected, and only until the current transaction
    /// ends.
    /// </summary>
    public override void DeferForeignKeys() => Run("SET CONSTRAINTS ALL DEFERRED");

    /// <summary>
    /// Every table of the schema, ordered by `oid`, with whether it carries the autoincrement trigger.
    /// </summary>
    private List<(string name, bool auto)> AllTables() => Read(
        $@"SELECT c.relname, EXISTS (SELECT 1 FROM pg_catalog.pg_trigger t WHERE t.tgrelid = c.oid AND t.tgname = 'sqlite_autoincrement')
  FROM pg_catalog.pg_class c
 WHERE {InSchema} AND c.relkind IN ('r', 'p')
 ORDER BY c.oid",
        r => (r.GetString(0), r.GetBoolean(1)));

    /// <summary>Renders <c>pg_type.format_type</c> in the SQLite vocabulary (see the type notes above).</summary>
    internal static string DeclaredType(string pgType) => pgType switch
    {
        "bigint" or "integer" or "smallint" => "INTEGER",
        "double precision" or "real" => "REAL",
        "text" => "TEXT",
        "bytea" => "BLOB",
        "numeric" => "NUMERIC",
        _ => pgType.ToUpperInvariant()
    };

    /// <inheritdoc cref="CastLiteral"/>
    internal static string DefaultValue(string expression, string pgType)
    {
        // An expression that is not a plain literal, such as a function call, is returned
        // unchanged.
        var match = CastLiteral().Match(expression);
        if (match.Success)
        {
            var literal = match.Groups[1].Value;
            var numeric = pgType is "bigint" or "integer" or "smallint" or "double precision" or "real" or "numeric";
            // A numeric column whose default is a quoted literal ('5'::bigint) loses its quotes so
            // it reads 5, as SQLite reports it; text defaults keep their quotes. The length check
            // keeps a lone quote from being sliced.
            return numeric && literal.Length >= 2 && literal[0] == '\''
                ? literal[1..^1]
                : literal;
        }

        return expression;
    }

    /// <summary>
    /// Codes come from pg_constraint's confupdtype and confdeltype; "a" and any unknown code map to
    /// NO ACTION.
    /// </summary>
    private static string Action(string code) => code switch
    {
        "c" => "CASCADE",
        "n" => "SET NULL",
        "d" => "SET DEFAULT",
        "r" => "RESTRICT",
        _ => "NO ACTION"
    };

    /// <summary>
    /// Both parts are quoted so mixed-case or reserved names resolve exactly.
    /// </summary>
    private string Qualified(string table) => TableDigest.Quote(this.backend.DataSchema) + "." + TableDigest.Quote(table);

    private List<T> Read<T>(string sql, Func<NpgsqlDataReader, T> row, params (string Name, object? Value)[] parameters) => this.backend.Run(sql, () =>
    {
        // The data schema is added only when the text names @schema, so statements without it are
        // not handed an unused parameter.
        using var command = this.backend.Internal(sql, sql.Contains("@schema", StringComparison.Ordinal)
            ? [("schema", this.backend.DataSchema), .. parameters]
            : parameters);
        using var reader = command.ExecuteReader();
        var list = new List<T>();
        while (reader.Read())
            list.Add(row(reader));
        return list;
    });

    private void Run(string sql, params (string Name, object? Value)[] parameters) => this.backend.Run(sql, () =>
    {
        using var command = this.backend.Internal(sql, parameters);
        return command.ExecuteNonQuery();
    });

    /// <summary>
    /// Matches a literal — quoted or numeric, optionally parenthesized — followed by an optional
    ///  cast such as <c>::bigint</c>. Captures the literal.
    /// </summary>
    [GeneratedRegex(@"^\(?('(?:[^']|'')*'|-?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)\)?(?:::[a-z ]+(?:\[\])?)?$")]
    private static partial Regex CastLiteral();
}
