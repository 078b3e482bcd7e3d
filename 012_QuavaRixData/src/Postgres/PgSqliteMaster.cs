using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Data.Postgres;

/// <summary>
/// The shop's SQLite rendering as selectable <c>type, name, tbl_name, sql</c> rows:
///
/// <list type="number">
/// <item><description>The rows recorded in the data schema's master view, with their own SQL
/// text and in their recorded order.</description></item>
/// <item><description>Filtered against the catalog: an index that is no longer present, or a row
/// for a table the schema does not declare, is left out; internal <c>sqlite_</c> rows
/// stay.</description></item>
/// <item><description>Every declared table without a recorded row is added, either from its
/// additive SQLite statement or re-rendered from the session's catalog.</description></item>
/// </list>
/// </summary>
internal static class PgSqliteMaster
{
  /// <summary>The view in the data schema that holds the recorded master rows.</summary>
  public const string Table = "sqlite_move_master";

  /// <summary>
  /// The SQLite statements for the tables later versions add, used for a declared table that has
  /// no recorded row.
  /// </summary>
  internal static readonly IReadOnlyDictionary<string, string> V2SqliteDdl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
  {
    ["v2_drawer_days"] =
      "CREATE TABLE IF NOT EXISTS v2_drawer_days (\r\n" +
      "  id INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
      "  book_date TEXT NOT NULL,\r\n" +
      "  counter_id TEXT NOT NULL,\r\n" +
      "  counter_name TEXT NOT NULL,\r\n" +
      "  opening_cash REAL NOT NULL DEFAULT 0,\r\n" +
      "  counted_cash REAL,\r\n" +
      "  bank_deposit REAL NOT NULL DEFAULT 0,\r\n" +
      "  notes TEXT,\r\n" +
      "  opened_at TEXT NOT NULL,\r\n" +
      "  opened_by INTEGER,\r\n" +
      "  closed_at TEXT,\r\n" +
      "  closed_by INTEGER,\r\n" +
      "  UNIQUE (book_date, counter_id)\r\n" +
      ")",
    ["v2_customer_profiles"] =
      "CREATE TABLE IF NOT EXISTS v2_customer_profiles (\r\n" +
      "  id INTEGER PRIMARY KEY,\r\n" +
      "  photo TEXT,\r\n" +
      "  cheque_number TEXT,\r\n" +
      "  cheque_bank TEXT,\r\n" +
      "  cheque_amount REAL,\r\n" +
      "  cheque_date TEXT,\r\n" +
      "  cheque_status TEXT,\r\n" +
      "  cheque_photo TEXT,\r\n" +
      "  cheque_note TEXT,\r\n" +
      "  updated_at TEXT\r\n" +
      ")",
    ["v2_bill_adjustments"] =
      "CREATE TABLE IF NOT EXISTS v2_bill_adjustments (\r\n" +
      "  uuid TEXT PRIMARY KEY,\r\n" +
      "  adjustment_number TEXT NOT NULL,\r\n" +
      "  book TEXT NOT NULL DEFAULT 'retail',\r\n" +
      "  bill_id INTEGER NOT NULL,\r\n" +
      "  invoice_number TEXT NOT NULL,\r\n" +
      "  customer_id INTEGER,\r\n" +
      "  customer_name TEXT,\r\n" +
      "  adjustment_date TEXT NOT NULL,\r\n" +
      "  amount REAL NOT NULL,\r\n" +
      "  extra_amount REAL NOT NULL DEFAULT 0,\r\n" +
      "  mode TEXT NOT NULL,\r\n" +
      "  lines TEXT,\r\n" +
      "  reason TEXT NOT NULL,\r\n" +
      "  balance_after REAL,\r\n" +
      "  created_by INTEGER,\r\n" +
      "  created_at TEXT NOT NULL\r\n" +
      ");\n" +
      "ALTER TABLE v2_bill_adjustments ADD COLUMN cancelled_by_uuid TEXT;\r\n" +
      "ALTER TABLE v2_bill_adjustments ADD COLUMN reverses_uuid TEXT;\n" +
      "ALTER TABLE v2_bill_adjustments ADD COLUMN bill_balance_change REAL",
    ["v2_payment_receipts"] =
      "CREATE TABLE IF NOT EXISTS v2_payment_receipts (\r\n" +
      "  id INTEGER PRIMARY KEY,\r\n" +
      "  pr_number TEXT NOT NULL,\r\n" +
      "  updated_at TEXT\r\n" +
      ")",
    ["v2_urdu_names"] =
      "CREATE TABLE IF NOT EXISTS v2_urdu_names (\r\n" +
      "  name_key TEXT PRIMARY KEY,\r\n" +
      "  kind TEXT NOT NULL,\r\n" +
      "  english TEXT NOT NULL,\r\n" +
      "  urdu TEXT NOT NULL,\r\n" +
      "  source TEXT NOT NULL DEFAULT 'manual',\r\n" +
      "  updated_at TEXT NOT NULL\r\n" +
      ")",
    ["v2_open_returns"] =
      "CREATE TABLE IF NOT EXISTS v2_open_returns (\r\n" +
      "  uuid TEXT PRIMARY KEY,\r\n" +
      "  return_number TEXT NOT NULL,\r\n" +
      "  return_date TEXT NOT NULL,\r\n" +
      "  customer_id INTEGER,\r\n" +
      "  customer_name TEXT,\r\n" +
      "  total REAL NOT NULL,\r\n" +
      "  cost_returned REAL NOT NULL DEFAULT 0,\r\n" +
      "  refund_mode TEXT NOT NULL,\r\n" +
      "  restock INTEGER NOT NULL DEFAULT 1,\r\n" +
      "  reason TEXT NOT NULL,\r\n" +
      "  lines TEXT NOT NULL,\r\n" +
      "  balance_after REAL,\r\n" +
      "  expense_id INTEGER,\r\n" +
      "  created_by INTEGER,\r\n" +
      "  created_at TEXT NOT NULL\r\n" +
      ")",
    ["v2_wholesale_open_returns"] =
      "CREATE TABLE IF NOT EXISTS v2_wholesale_open_returns (\r\n" +
      "  uuid TEXT PRIMARY KEY,\r\n" +
      "  return_number TEXT NOT NULL,\r\n" +
      "  return_date TEXT NOT NULL,\r\n" +
      "  shop_id INTEGER,\r\n" +
      "  shop_name TEXT,\r\n" +
      "  total REAL NOT NULL,\r\n" +
      "  cost_returned REAL NOT NULL DEFAULT 0,\r\n" +
      "  refund_mode TEXT NOT NULL,\r\n" +
      "  restock INTEGER NOT NULL DEFAULT 1,\r\n" +
      "  reason TEXT NOT NULL,\r\n" +
      "  lines TEXT NOT NULL,\r\n" +
      "  balance_after REAL,\r\n" +
      "  expense_id INTEGER,\r\n" +
      "  created_by INTEGER,\r\n" +
      "  created_at TEXT NOT NULL\r\n" +
      ")",
  };

  /// <summary>The shop's <c>sqlite_master</c> rows.</summary>
  public static List<Entry> Entries(DbSession session)
  {
    // The cast assumes the session runs on the PostgreSQL backend; any other backend throws an
    // invalid cast here.
    var backend = (PgBackend)session.Backend;
    var declared = session.Backend.Schema.TablesInCreationOrder();
    var declaredSet = new HashSet<string>(declared, StringComparer.Ordinal);
    // Index names are compared ordinally, so a recorded index only survives if its name matches
    // the catalog's case exactly.
    var indexes = IndexNames(backend);

    var entries = new List<Entry>();
    foreach (var entry in Kept(backend))
    {
      // The catalog decides which rows are live; the recorded rows keep their SQL text and order.
      var exists = entry.Type == "index"
        ? indexes.Contains(entry.Name) && declaredSet.Contains(entry.TableName)
        : declaredSet.Contains(entry.TableName);
      // Internal sqlite_ rows are kept even when their table is not declared, since the schema
      // never declares them.
      if (exists || IsInternal(entry.TableName)) entries.Add(entry);
    }

    // Every declared table without a recorded row is added from its additive statement, or
    // re-rendered from the catalog.
    var parsedTables = new HashSet<string>(
      entries.Where(e => e.Type == "table").Select(e => e.Name), StringComparer.Ordinal);
    // Only recorded rows of type table count as present, so a table with only index rows recorded
    // is still added here.
    foreach (var missing in declared.Where(t => !parsedTables.Contains(t)))
    {
      // An additive statement can yield several rows, so the whole list is appended. Its ALTER
      // TABLE lines fold into the single table row SQLite stores.
      var sql = V2SqliteDdl.TryGetValue(missing, out var ddl) ? AsSqliteStores(ddl) : [FromCatalog(session, missing)];
      entries.AddRange(sql);
    }

    return entries;
  }

  private static bool IsInternal(string table) =>
    table.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase);

  /// <summary>The recorded master rows, in their recorded order.</summary>
  private static List<Entry> Kept(PgBackend backend)
  {
    // The schema name is quoted but the view name is interpolated as is, which relies on it being
    // a plain constant.
    var sql = $"SELECT type, name, tbl_name, sql FROM {PgCapture.Quote(backend.DataSchema)}.{PgSqliteMaster.Table} ORDER BY seq";
    return backend.Run(sql, () =>
    {
      // A schema without the view reads as empty rather than failing.
      using (var exists = backend.Internal("SELECT to_regclass(@t) IS NOT NULL", []))
      {
        // to_regclass takes a quoted qualified name, so the lookup matches the same spelling the
        // query reads from.
        exists.Parameters.Add(new NpgsqlParameter("t", NpgsqlTypes.NpgsqlDbType.Text)
        { Value = PgCapture.Quote(backend.DataSchema) + ".sqlite_move_master" });
        // The scalar must be exactly boolean true; a null or any other value is treated as absent
        // and returns an empty list.
        if (exists.ExecuteScalar() is not true) return [];
      }
      using var command = backend.Internal(sql, []);
      using var reader = command.ExecuteReader();
      var entries = new List<Entry>();
      // The first three columns are read as non-null strings; a null in them throws rather than
      // being skipped.
      while (reader.Read()) entries.Add(new Entry(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
      return entries;
    });
  }

  /// <summary>The names of the indexes in the data schema.</summary>
  private static HashSet<string> IndexNames(PgBackend backend) => backend.Run(IndexesSql, () =>
  {
    using var command = backend.Internal(IndexesSql, []);
    // The schema is compared to nspname as raw text here, unquoted, unlike the quoted name used
    // for to_regclass.
    command.Parameters.Add(new NpgsqlParameter("schema", NpgsqlTypes.NpgsqlDbType.Text) { Value = backend.DataSchema });
    using var reader = command.ExecuteReader();
    var names = new HashSet<string>(StringComparer.Ordinal);
    while (reader.Read()) names.Add(reader.GetString(0));
    return names;
  });

  private static readonly string IndexesSql =
    "SELECT c.relname FROM pg_catalog.pg_class c WHERE c.relkind = 'i' AND c.relnamespace = (SELECT n.oid FROM pg_catalog.pg_namespace n WHERE n.nspname = @schema)";

  /// <summary>A SQLite database's master rows for one statement's text, in its own order.</summary>
  internal static List<Entry> AsSqliteStores(string ddl)
  {
    // Each call opens a fresh in-memory database, so statements from different calls never see
    // each other's tables.
    using var source = new SqliteConnection("Data Source=:memory:");
    source.Open();
    using (var create = source.CreateCommand()) { create.CommandText = ddl; create.ExecuteNonQuery(); }
    using var command = source.CreateCommand();
    // Ordering by rowid keeps SQLite's own creation order, e.g. a table before the autoindex its
    // UNIQUE clause creates.
    command.CommandText = "SELECT type, name, tbl_name, sql FROM sqlite_master WHERE name NOT LIKE 'sqlite_%' ORDER BY rowid";
    using var reader = command.ExecuteReader();
    var entries = new List<Entry>();
    while (reader.Read()) entries.Add(new Entry(
      reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
    return entries;
  }

  /// <summary>
  /// A table without a recorded row, re-rendered from the session's catalog: its columns, their
  /// types, constraints and defaults, and its primary key.
  /// </summary>
  private static Entry FromCatalog(DbSession session, string table)
  {
    var columns = session.Columns(table);
    // AUTOINCREMENT applies only when the schema marks the table true; a missing entry means no
    // AUTOINCREMENT.
    var autoincrement = session.Backend.Schema.Autoincrement().TryGetValue(table, out var aliased) && aliased;
    var keys = columns.Where(c => c.PrimaryKeyIndex > 0).OrderBy(c => c.PrimaryKeyIndex).ToList();
    // Only a single-column INTEGER key becomes an inline PRIMARY KEY, matching SQLite's rowid
    // alias. Composite or non-INTEGER keys go into a table-level clause.
    var integerAlias = keys is [var single] && single.DeclaredType == "INTEGER";

    var sql = new StringBuilder("CREATE TABLE ").Append(TableDigest.Quote(table)).Append(" (");
    for (var i = 0; i < columns.Count; i++)
    {
      var column = columns[i];
      sql.Append(i == 0 ? "" : ", ").Append(TableDigest.Quote(column.Name)).Append(' ').Append(column.DeclaredType);
      // An inline primary key column gets no NOT NULL or DEFAULT, since those are written only for
      // other columns.
      switch (integerAlias && column.PrimaryKeyIndex > 0)
      {
        case true: sql.Append(autoincrement ? " PRIMARY KEY AUTOINCREMENT" : " PRIMARY KEY"); break;
        default:
          if (column.NotNull) sql.Append(" NOT NULL");
          if (column.DefaultValue is { } d) sql.Append(" DEFAULT ").Append(d);
          break;
      }
    }
    // For example, keys a (index 1) and b (index 2) give ", PRIMARY KEY (a, b)" in key-index
    // order.
    if (!integerAlias && keys.Count > 0)
      sql.Append(", PRIMARY KEY (").Append(string.Join(", ", keys.Select(k => TableDigest.Quote(k.Name)))).Append(')');
    return new Entry("table", table, table, sql.Append(')').ToString());
  }

  /// <summary>One row, described for messages.</summary>
  internal static string Describe(Entry e) => string.Create(CultureInfo.InvariantCulture, $"{e.Type} {e.Name} on {e.TableName}");

  /// <summary>
  /// A master row: the columns a selection projects, in their defined order. <c>Sql</c> is
  /// <c>null</c> where the row carries no statement.
  /// </summary>
  public sealed record Entry(string Type, string Name, string TableName, string Sql);
}
