using System.Globalization;
using QuavaRix.Data.Remote;

namespace QuavaRix.Data.Engines;

// The catalog as the remote engine describes it; every question is passed
// on to IRemoteCatalog.
internal sealed class RemoteCatalogReader : SchemaReader
{
    private IRemoteCatalog _catalog;

    public RemoteCatalogReader(IRemoteCatalog catalog)
    {
        this._catalog = catalog;
    }

    public override IReadOnlyList<string> Tables() => this._catalog.Tables(false);

    /// <summary>
    /// True selects creation order.
    /// </summary>
    public override IReadOnlyList<string> TablesInCreationOrder() => this._catalog.Tables(true);

    public override bool TableExists(string table) => this._catalog.TableExists(table);

    public override IReadOnlyList<SchemaInfo.Column> Columns(string table) => this._catalog.Columns(table);

    public override IReadOnlyList<SchemaInfo.ForeignKey> ForeignKeys(string table) => this._catalog.ForeignKeys(table);

    public override IReadOnlyList<SchemaInfo.Index> Indexes(string table) => this._catalog.Indexes(table);

    public override IReadOnlyDictionary<string, bool> Autoincrement() => this._catalog.Autoincrement();

    public override long UserVersion() => this._catalog.UserVersion();

    public override void SetUserVersion(long version) => this._catalog.SetUserVersion(version);

    public override void DeferForeignKeys() => this._catalog.DeferForeignKeys();
}

// The SQLite catalog, read through sqlite_master and PRAGMAs.
internal sealed class SqliteSchemaReader : SchemaReader
{
    private DbBackend _backend;

    public SqliteSchemaReader(DbBackend backend)
    {
        this._backend = backend;
    }

    public override IReadOnlyList<string> Tables()
    {
        // In LIKE the underscore matches any one character and, by default, ASCII case is ignored,
        // so this drops every name of seven or more characters that begins with sqlite. That is
        // the same set IsInternal reports.
        return this._backend.Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name", null)
            .Select(r => r.TextOrEmpty("name")).ToList();
    }

    // rowid follows creation, not spelling: a referenced table has to be
    // created before its referencer or a load fails on the first FOREIGN KEY
    // constraint.
    public override IReadOnlyList<string> TablesInCreationOrder()
    {
        return this._backend.Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY rowid", null)
            .Select(r => r.TextOrEmpty("name")).ToList();
    }

    public override bool TableExists(string table)
    {
        // COUNT(*) comes back as a long. Anything else, null included, makes the lifted comparison
        // false.
        return this._backend.Scalar(
                @"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @table",
                new { table }) as long? > 0;
    }

    public override IReadOnlyList<SchemaInfo.Column> Columns(string table)
    {
        // The table name is spliced into the statement text after TableDigest.Quote. pk is 0 for a
        // column outside the primary key and otherwise its 1-based place in it: PRIMARY KEY(a, b)
        // gives a 1 and b 2.
        return this._backend.Query("PRAGMA table_info(" + TableDigest.Quote(table) + ")", null)
            .Select(r => new SchemaInfo.Column(
                r.TextOrEmpty("name"),
                r.Text("type") ?? string.Empty,
                r.Long("notnull", 0) == 1,
                r.Text("dflt_value"),
                (int)r.Long("pk", 0)))
            .ToList();
    }

    public override IReadOnlyList<SchemaInfo.ForeignKey> ForeignKeys(string table)
    {
        // One PRAGMA row per column; columns of one constraint share an id.
        return this._backend.Query("PRAGMA foreign_key_list(" + TableDigest.Quote(table) + ")", null)
            .GroupBy(r => r.Long("id", 0))
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Sorting by seq keeps from and to aligned. FOREIGN KEY(x, y) REFERENCES p(a, b)
                // yields two rows with the same id and seq 0 and 1, so from is [x, y] and to is
                // [a, b]. The target table and the actions repeat on every row, so the first row
                // supplies them.
                List<DbRow> parts = [.. g.OrderBy(r => r.Long("seq", 0))];
                return new SchemaInfo.ForeignKey(
                    parts[0].TextOrEmpty("table"),
                    parts.Select(p => p.TextOrEmpty("from")).ToList(),
                    parts.Select(p => p.Text("to")).ToList(), // null when the reference omits its column list
                    parts[0].TextOrEmpty("on_update"),
                    parts[0].TextOrEmpty("on_delete"));
            })
            .ToList();
    }

    public override IReadOnlyList<SchemaInfo.Index> Indexes(string table)
    {
        var indexes = new List<SchemaInfo.Index>();
        foreach (DbRow row in this._backend.Query("PRAGMA index_list(" + TableDigest.Quote(table) + ")", null))
        {
            string name = row.TextOrEmpty("name");
            var columns = this._backend.Query("PRAGMA index_info(" + TableDigest.Quote(name) + ")", null)
                .OrderBy(r => r.Long("seqno", 0))
                .Select(r => r.Text("name") ?? string.Empty) // null for an expression column
                .ToList();
            indexes.Add(new SchemaInfo.Index(
                name,
                row.Long("unique", 0) == 1,
                row.TextOrEmpty("origin"),
                columns));
        }

        return indexes.OrderBy(i => i.Name, StringComparer.Ordinal).ToList();
    }

    public override IReadOnlyDictionary<string, bool> Autoincrement()
    {
        // True when the stored CREATE text contains AUTOINCREMENT in any ASCII case. There is no
        // name filter here, so engine tables such as sqlite_sequence also appear, with false.
        return this._backend.Query("SELECT name, sql LIKE '%AUTOINCREMENT%' AS is_autoincrement FROM sqlite_master WHERE type = 'table'", null)
            .ToDictionary(r => r.TextOrEmpty("name"), r => r.Long("is_autoincrement", 0) == 1, StringComparer.Ordinal);
    }

    public override long UserVersion()
    {
        // A missing or non-long result reads as version 0.
        return this._backend.Scalar("PRAGMA user_version", null) as long? ?? 0L;
    }

    public override void SetUserVersion(long version)
    {
        // The value is written into the text with invariant formatting, so -5 always becomes "-5"
        // with an ASCII minus.
        this._backend.Execute("PRAGMA user_version = " + version.ToString(CultureInfo.InvariantCulture), null);
    }

    public override void DeferForeignKeys()
    {
        // SQLite switches this off again at every COMMIT or ROLLBACK, so it has to be issued
        // inside each transaction that needs it.
        this._backend.Execute("PRAGMA defer_foreign_keys = ON", null);
    }
}
