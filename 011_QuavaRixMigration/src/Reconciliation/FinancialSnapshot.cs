using QuavaRix.Core;
using QuavaRix.Data;
using Dapper;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Migration.Reconciliation;

/// <summary>Totals derived solely from a tenant database, reusing the shared
/// decimal helpers (<c>QuavaRix.Core</c>). Numbers are handled as decimals, never
/// floats, because the whole point of the reconciliation is an exact comparison
/// against the old system.</summary>
/// <param name="Figures">Dictionary parameter.</param>
public sealed record FinancialSnapshot(
    IReadOnlyDictionary<string, decimal> Figures)
{
    // What is asserted, and how it is derived: a figure name, the table and
    // column summed, and an optional row filter.
    private static readonly (string Name, string Table, string Column,
        string? Filter)[] Definitions =
    [
        ("sales.completed.total", "sales", "total", "status <> 'Deleted'"),
        ("sales.completed.paid", "sales", "paid_amount", "status <> 'Deleted'"),
        ("sales.completed.balance", "sales", "balance", "status <> 'Deleted'"),
        ("sales.deleted.total", "sales", "total", "status = 'Deleted'"),

        ("wholesale_sales.completed.total", "wholesale_sales", "total",
            "status <> 'Deleted'"),
        ("wholesale_sales.completed.paid", "wholesale_sales", "paid_amount",
            "status <> 'Deleted'"),
        ("wholesale_sales.deleted.total", "wholesale_sales", "total",
            "status = 'Deleted'"),

        ("purchases.completed.total", "purchases", "total", "status = 'Completed'"),
        ("purchases.completed.paid", "purchases", "paid_amount",
            "status = 'Completed'"),
        ("purchases.ordered.total", "purchases", "total", "status = 'Ordered'"),
        ("purchases.deleted.total", "purchases", "total", "status = 'Deleted'"),

        ("sale_returns.total", "sale_returns", "total", null),
        ("wholesale_returns.total", "wholesale_returns", "total", null),
        ("purchase_returns.total", "purchase_returns", "total", null),
        ("expenses.amount", "expenses", "amount", null),
        ("supplier_payments.amount", "supplier_payments", "amount", null),

        ("ledgers.customer.amount", "ledgers", "amount", "entity_type = 'customer'"),
        ("ledgers.supplier.amount", "ledgers", "amount", "entity_type = 'supplier'"),
        ("ledgers.shop.amount", "ledgers", "amount", "entity_type = 'shop'"),
        ("customers.balance", "customers", "balance", null),
        ("suppliers.balance", "suppliers", "balance", null),
        ("shops.balance", "shops", "balance", null),
        ("bank_accounts.balance", "bank_accounts", "balance", null),
        ("bank_transactions.in", "bank_transactions", "amount", "direction = 'in'"),
        ("bank_transactions.out", "bank_transactions", "amount", "direction = 'out'"),

        ("product_batches.active.quantity", "product_batches", "quantity",
            "is_active = 1"),
        ("products.quantity", "products", "quantity", null),
        ("stock_movements.quantity", "stock_movements", "quantity", null),
        ("bookings.advance_held", "bookings", "advance_held", null),
        ("booking_items.lifted_quantity", "booking_items", "lifted_quantity", null),
        ("party_settlements.amount", "party_settlements", "amount", null),
    ];

    /// <summary>Performs the Of operation.</summary>
    /// <param name="path">Path parameter.</param>
    /// <returns>The result.</returns>
    public static FinancialSnapshot Of(string path)
    {
        // The connection is disposed after Build returns, so the snapshot holds no open handle to
        // the file.
        using var session = ReadOnlyDb.Open(path);
        return Build(session);
    }

    /// <summary>Performs the Build operation.</summary>
    /// <param name="db">Db parameter.</param>
    /// <returns>The result.</returns>
    public static FinancialSnapshot Build(IFigureSource db)
    {
        // Ordinal sorting keeps figure order stable, independent of culture, so two snapshots list
        // their figures in the same order.
        var figures = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var (name, table, column, filter) in Definitions)
        {
            // A database without the table or column simply has no such figure —
            // it is absent, not zero.
            if (!db.HasColumns(table, column))
            {
                // Skipping rather than recording zero lets DifferencesFrom report a figure that
                // exists on only one side.
                continue;
            }
            if (filter is not null && !FilterColumnsExist(db, table, filter))
            {
                continue;
            }
            // Names are quoted as identifiers; filters are appended verbatim, so they come only
            // from the fixed Definitions list.
            var sql = $"SELECT \"{column}\" AS v FROM \"{table}\"" +
                      (filter is null ? "" : " WHERE " + filter);
            // Every row is pulled and summed in C# as decimal, not SUM() in SQL, whose
            // floating-point result would break the exact before/after comparison. An empty table
            // or a filter matching nothing yields 0, which is still recorded as a figure.
            var sum = db.Query(sql).Aggregate(decimal.Zero, (acc, r) => acc + r.Dec("v"));
            figures[name] = sum;
        }
        // Counts, not just sums, for the tables a silent truncation would drop.
        foreach (var table in new[]
        {
            "sales", "wholesale_sales", "purchases", "ledgers", "stock_movements",
            "sale_items", "customers", "suppliers", "shops", "products",
            "product_batches",
        })
        {
            // Row counts are stored in the same decimal dictionary, so they are compared exactly
            // like money figures.
            if (db.HasTable(table))
            {
                figures[table + ".rows"] =
                    db.Query($"SELECT COUNT(*) AS c FROM \"{table}\"")[0].Long("c");
            }
        }
        // Stock value at cost of the active batches.
        if (db.HasColumns("product_batches", "quantity", "purchase_price", "is_active"))
        {
            // Each batch product is rounded to 6 places before it is added, so the total is the
            // sum of rounded terms, e.g. 3 × 1.3333333 adds 3.9999999 rounded to 6 places, not a
            // rounded grand total.
            var value = db.Query(
                "SELECT quantity, purchase_price FROM product_batches WHERE is_active = 1")
                .Aggregate(decimal.Zero, (acc, r) => acc +
                    Dec.Round(r.Dec("quantity") * r.Dec("purchase_price"), 6));
            figures["stock.value_at_cost"] = value;
        }
        return new FinancialSnapshot(figures);
    }

    /// <summary>
    /// Only the first space-separated token is checked, so every filter must start with its column
    /// name, e.g. "entity_type = 'customer'" checks entity_type. A filter whose column is missing
    /// makes the figure absent rather than failing the query.
    /// </summary>
    private static bool FilterColumnsExist(IFigureSource db, string table, string where)
    {
        // `column op value` — the column name is the first identifier; if the
        // database lacks it, the figure is skipped.
        var column = where.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        return db.HasColumns(table, column);
    }

    /// <summary>DifferencesFrom operation.</summary>
    /// <param name="other">Other parameter.</param>
    /// <returns>The result.</returns>
    public IReadOnlyList<string> DifferencesFrom(FinancialSnapshot other)
    {
        var diffs = new List<string>();
        // The union of both key sets means a figure missing on either side is reported instead of
        // silently skipped; ordinal ordering keeps the list stable between runs.
        foreach (var key in Figures.Keys.Union(other.Figures.Keys).OrderBy(k => k,
            StringComparer.Ordinal))
        {
            var a = Figures.TryGetValue(key, out var x);
            var b = other.Figures.TryGetValue(key, out var y);
            // Absence is not treated as zero: a figure present on only one side is always listed,
            // even if its value is 0.
            if (!a || !b)
            {
                diffs.Add(key + ": present only " + (a ? "before" : "after"));
            }
            else if (x != y)
            {
                // Invariant formatting makes the values read the same regardless of the machine's
                // culture.
                diffs.Add($"{key}: {Dec.ToInvariant(x)} before, {Dec.ToInvariant(y)} after");
            }
        }
        return diffs;
    }
}

/// <summary>A read-only, never-pooled connection to one tenant database, so no
/// write can ever reach the file being read.</summary>
internal sealed class ReadOnlyDb : IDisposable, IFigureSource
{
    private ReadOnlyDb(SqliteConnection connection)
    {
        Connection = connection;
    }

    /// <summary>Gets the Connection.</summary>
    /// <returns>The result of the operation.</returns>
    public SqliteConnection Connection { get; }

    /// <summary>Performs the Open operation.</summary>
    /// <param name="path">Path parameter.</param>
    /// <returns>The result.</returns>
    public static ReadOnlyDb Open(string path)
    {
        // ReadOnly mode makes SQLite reject any write on this connection; with pooling off,
        // disposing it really closes the file handle.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        var connection = new SqliteConnection(builder.ToString());
        // Opening here means a missing or unreadable file fails at Open, before any figure is
        // read.
        connection.Open();
        return new ReadOnlyDb(connection);
    }

    /// <inheritdoc cref="IFigureSource.HasTable"/>
    public bool HasTable(string table)
    {
        return SchemaInfo.TableExists(Connection, table);
    }

    /// <inheritdoc cref="IFigureSource.HasColumns"/>
    public bool HasColumns(string table, params string[] columns)
    {
        if (!HasTable(table))
        {
            return false;
        }
        // Column lookup ignores case, matching how SQLite resolves column names.
        var existing = SchemaInfo.Columns(Connection, table)
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no columns requested this is true once the table exists.
        return columns.All(existing.Contains);
    }

    /// <inheritdoc cref="IFigureSource.Query(string, object?)"/>
    public IReadOnlyList<DbRow> Query(string sql, object? parameters = null) =>
        Connection.Query(sql, parameters)
            .Select(r => new DbRow((IDictionary<string, object?>)r))
            .ToList();

    /// <inheritdoc cref="IDisposable.Dispose"/>
    public void Dispose()
    {
        Connection.Dispose();
    }
}

/// <summary>SessionFigureSource type.</summary>
public sealed class SessionFigureSource : IFigureSource
{
    private readonly DbSession _session;

    /// <summary>Initializes a new instance of the SessionFigureSource class.</summary>
    /// <param name="session">Session parameter.</param>
    public SessionFigureSource(DbSession session)
    {
        _session = session;
    }

    /// <summary>HasTable operation.</summary>
    /// <param name="table">Table parameter.</param>
    /// <returns>The result.</returns>
    public bool HasTable(string table) => _session.TableExists(table);

    /// <summary>HasColumns operation.</summary>
    /// <param name="table">Table parameter.</param>
    /// <param name="columns">Columns parameter.</param>
    /// <returns>The result.</returns>
    public bool HasColumns(string table, params string[] columns)
    {
        if (!_session.TableExists(table))
        {
            return false;
        }
        // Same case-insensitive rule as ReadOnlyDb.HasColumns, so both sources agree on which
        // figures exist.
        var existing = _session.Columns(table)
            .Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return columns.All(existing.Contains);
    }

    /// <summary>Performs the Query operation.</summary>
    /// <param name="sql">Sql parameter.</param>
    /// <param name="parameters">Parameters parameter.</param>
    /// <returns>The result.</returns>
    public IReadOnlyList<DbRow> Query(string sql, object? parameters = null) =>
        _session.Query(sql, parameters);
}
