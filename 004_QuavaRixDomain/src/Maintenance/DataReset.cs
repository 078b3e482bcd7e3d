using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Domain.Ledger;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Domain.Maintenance;

/// <summary>
/// A dealer resetting their own POS back to a state they test on demand.
/// Not tied to onboarding - same work wherever they are in the lifecycle.
/// </summary>
public static class DataReset
{
    public const string ActivationSecureKey = "srv_token";

    /// <summary>Local table reset must not remove this watermark.</summary>
    public const string SeenMaxDateKey = "srv_seen_max_date";

    /// <summary>
    /// Transaction tables only. Catalogue and identity are excluded by
    /// construction - nothing here may overlap either set.
    /// </summary>
    public static readonly IReadOnlyList<string> TransactionTables =
    [
        "sale_items", "sale_return_items", "sale_returns", "sales",
        "wholesale_sale_items", "wholesale_return_items", "wholesale_returns", "wholesale_sales",
        "parked_sales",
        "purchase_items", "purchase_return_items", "purchase_returns", "purchases",
        "ledgers", "daily_khata", "day_book", "expenses",
        "cheques", "bank_transactions", "supplier_payments", "supplier_notes",
        "party_settlements", "recovery_promises", "credit_score_resets",
        "booking_liftings", "booking_items", "bookings",
        "stock_movements", "product_batches",
    ];

    public static readonly IReadOnlyList<string> V2TransactionTables =
    [
        "v2_drawer_days", "v2_open_returns", "v2_wholesale_open_returns",
    ];

    /// <summary>Per-customer wholesale terms - master-data governance, not transaction history.</summary>
    public static readonly IReadOnlyList<string> V2CatalogueTables = ["v2_customer_profiles"];

    /// <summary>What the dealer set up.</summary>
    public static readonly IReadOnlyList<string> CatalogueTables =
    [
        "products", "categories", "customers", "suppliers", "shops", "bank_accounts",
    ];

    /// <summary>What machine and grant state the data depends on.</summary>
    public static readonly IReadOnlyList<string> ProtectedTables =
    [
        "users", "roles", "role_permissions", "settings", "audit_log",
    ];

    /// <summary>Only ever touched by a factory reset.</summary>
    public static readonly IReadOnlyList<string> IdentityTables =
        ["role_permissions", "users", "roles", "settings"];

    /// <summary>Machine preferences the reset never clears.</summary>
    public static readonly IReadOnlyList<string> MachinePreferenceKeys =
    [
        "counter_role", "main_counter_host", "counter_name", "counter_printer_name",
        "paired_counter_tokens", "my_pairing_token", "dashboard_figures_hidden",
    ];

    /// <summary>Activation data; only a factory reset clears them.</summary>
    public static readonly IReadOnlyList<string> ActivationPreferenceKeys =
    [
        "srv_customer_id", "srv_license_key", "srv_shop_name",
        "srv_machine_id", "srv_expires_at", "srv_is_trial",
    ];

    /// <summary>Settings a factory reset seeds back when they are missing.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> DefaultSettings =
    [
        new("shop_name", "My Agriculture Shop"), new("shop_phone", ""), new("shop_phone2", ""),
        new("shop_address", ""), new("shop_city", ""), new("shop_ntn", ""),
        new("owner_name", ""), new("shop_email", ""), new("currency_symbol", "Rs."),
        new("low_stock_threshold", "10"), new("expiry_alert_days", "30"),
        new("tax_percent", "0"), new("invoice_prefix", "INV"), new("invoice_next_seq", "1"),
        new("invoice_footer", "Thank you for your business!"),
        new("thermal_printer_name", ""), new("auto_backup", "true"), new("backup_path", ""),
        new("auto_print_receipt", "false"), new("dealer_license_no", ""),
    ];

    public static readonly IReadOnlyList<string> DefaultCategories =
    [
        "Pesticide", "Fertilizer", "Seeds", "Herbicide", "Fungicide", "Insecticide",
        "Plant Growth Regulator", "Agricultural Tools", "Machine Parts",
        "Spray Machines", "Other",
    ];

    public static ResetPreview Preview(DbSession session)
    {
        // A table that is missing counts as 0, so the preview works on older schemas. The parties
        // total adds customers, suppliers and shops.
        int Count(string table) => TableExists(session, table)
            ? (int)Convert.ToInt64(session.Scalar($"SELECT COUNT(*) AS n FROM {table}") ?? 0L)
            : 0;

        return new ResetPreview(
            Count("sales"), Count("purchases"), Count("ledgers"), Count("products"),
            Count("customers") + Count("suppliers") + Count("shops"));
    }

    /// <summary>
    /// The shop name is the confirmation, so when it cannot be read the dialog
    /// shows something to type in rather than an empty target.
    /// </summary>
    public static string ShopName(DbSession session)
    {
        if (!TableExists(session, "settings")) return "this shop";
        // When the row or its value is missing the trimmed text is empty, and the placeholder is
        // returned instead.
        string value = DartText.Trim(session.QuerySingleOrDefault("SELECT * FROM settings WHERE key = @key LIMIT 1",
            new { key = "shop_name" })?.Text("value"));
        return value.Length == 0 ? "this shop" : value;
    }

    /// <summary>
    /// Leading and trailing space and letter case are ignored, so "  Green Farm " matches "green
    /// farm".
    /// </summary>
    public static bool ShopNameMatches(string typed, string shopName) =>
        string.Equals(DartText.Trim(typed).ToLowerInvariant(), DartText.Trim(shopName).ToLowerInvariant(),
            StringComparison.Ordinal);

    /// <summary>
    /// The slice of the schema a scope drops. Tables the scope does not name
    /// are never touched; a name that matches none of the known sets - a table
    /// added since - is left alone rather than cleared.
    /// </summary>
    public static IReadOnlyList<string> WantedTables(ResetScope scope) =>
        [.. TransactionTables,
         .. scope != ResetScope.TransactionsOnly ? CatalogueTables : [],
         .. scope == ResetScope.FactoryReset ? IdentityTables : []];

    /// <summary>
    /// Children first, derived rather than guessed: list the tables, then take
    /// whatever still references one that has not yet gone. A dependent is
    /// added without being asked for because a NO ACTION constraint refuses
    /// the delete otherwise.
    ///
    /// Kept pure - no writes, no deferral - so the preview can run inside
    /// a rolled-back transaction against the live local database.
    /// </summary>
    public static IReadOnlyList<string> DeleteOrder(DbSession session, IReadOnlyList<string> wanted)
    {
        List<string> present = [.. wanted.Where(t => TableExists(session, t))];
        present.AddRange(DependentsOf(session, present));
        Dictionary<string, HashSet<string>> parents = new(StringComparer.Ordinal);
        foreach (string table in present)
            parents[table] = [.. ForeignKeyTargets(session, table).Select(p => p.ToLowerInvariant())
                              .Where(p => p != table && present.Contains(p))];

        List<string> ordered = [];
        HashSet<string> done = new(StringComparer.Ordinal);
        // Builds the order leaf-first: each pass takes every table whose in-set parents are
        // already placed and inserts it at the front, so parents end up after their children. For
        // example, sales then sale_items become sale_items, sales.
        while (ordered.Count < present.Count)
        {
            List<string> ready = [.. present.Where(t => !done.Contains(t) && parents[t].All(done.Contains))];
            // A foreign-key cycle leaves nothing ready. The remaining tables are appended in list
            // order so the loop still ends, and the deferral in Clear covers their order.
            if (ready.Count == 0) { ordered.AddRange(present.Where(t => !done.Contains(t))); break; }
            foreach (string table in ready) { ordered.Insert(0, table); done.Add(table); }
        }
        return ordered;
    }

    /// <summary>Every table holding a foreign key into a wanted one.</summary>
    public static IReadOnlyList<string> DependentsOf(DbSession session, IReadOnlyList<string> targets)
    {
        // Keeps scanning until a pass adds nothing, so dependents of dependents are pulled in too.
        // Protected tables are never added, even when they reference a cleared table.
        IReadOnlyList<string> every = SchemaInfo.TablesInCreationOrder(session);
        HashSet<string> known = new(targets, StringComparer.Ordinal);
        List<string> added = [];
        bool changed = true;
        while (changed)
        {
            changed = false;
            foreach (string table in every.Where(
                         t => !known.Contains(t) && !ProtectedTables.Contains(t)))
            {
                if (ForeignKeyTargets(session, table).Select(p => p.ToLowerInvariant())
                    .Any(known.Contains))
                { added.Add(table); known.Add(table); changed = true; }
            }
        }
        return added;
    }

    // ---------- the wipe ----------

    public static IReadOnlyList<ClearedTable> Clear(DbSession session, ResetScope scope)
    {
        // The v2 tables are added here and not in WantedTables, so they are never part of what
        // that method returns. v2_customer_profiles goes only when catalogue tables go as well.
        List<string> wanted = [.. WantedTables(scope),
                               .. V2TransactionTables,
                               .. scope != ResetScope.TransactionsOnly ? V2CatalogueTables : []];
        IReadOnlyList<string> order = DeleteOrder(session, wanted);
        // Deferral is applied after the order is computed, so DeleteOrder itself stays free of
        // writes.
        SchemaInfo.DeferForeignKeys(session);
        bool sequences = TableExists(session, "sqlite_sequence");
        List<ClearedTable> cleared = [];
        foreach (string table in order)
        {
            // audit_log is never deleted, not even by a factory reset. Other protected tables
            // survive unless the scope is FactoryReset, even when DependentsOf listed them.
            if (table == "audit_log") continue;
            if (scope != ResetScope.FactoryReset && ProtectedTables.Contains(table)) continue;
            // Checked again because DeleteOrder keeps a table missing from the schema only when it
            // was named by a dependent scan, and a cycle fallback may also carry one through.
            if (!TableExists(session, table)) continue;
            cleared.Add(new ClearedTable(table, session.Execute($"DELETE FROM {TableDigest.Quote(table)}")));
            if (sequences)
            {
                // Resetting the AUTOINCREMENT counter runs in its own savepoint, so a failure
                // rolls back just this step. The SqliteException is swallowed and the row delete
                // above it still stands.
                try
                {
                    session.Savepoint("v2_reset_sequence", () =>
                    {
                        session.Execute("DELETE FROM sqlite_sequence WHERE name = @table", new { table });
                    });
                }
                catch (SqliteException)
                {
                }
            }
        }

        // Only a transactions-only reset keeps parties and products, so only then do balances,
        // opening rows and invoice counters need rebuilding. Other scopes have already deleted
        // those rows.
        if (scope == ResetScope.TransactionsOnly)
        {
            ZeroBalances(session);
            WriteOpeningRows(session);
            ResetInvoiceCounters(session);
        }

        if (scope == ResetScope.FactoryReset) DetachFromDeletedUsers(session);

        return cleared;
    }

    /// <summary>
    /// Party balances fall back to their opening balance (or zero where there
    /// is none) and product stock to zero, once the history behind them is gone.
    /// </summary>
    internal static void ZeroBalances(DbSession session)
    {
        foreach (string table in new[] { "customers", "suppliers", "shops", "bank_accounts" })
        {
            if (!TableExists(session, table) || !HasColumn(session, table, "balance")) continue;
            bool openingExists = HasColumn(session, table, "opening_balance");
            // When opening_balance is NULL the balance becomes 0. bank_accounts is zeroed here but
            // gets no opening ledger row in WriteOpeningRows.
            session.Execute(openingExists
                ? $"UPDATE {table} SET balance = COALESCE(opening_balance, 0)"
                : $"UPDATE {table} SET balance = 0");
        }
        if (TableExists(session, "products") && HasColumn(session, "products", "quantity"))
            session.Execute("UPDATE products SET quantity = 0");
    }

    /// <summary>
    /// The ledger was just cleared, so every party with a non-zero opening
    /// balance gets its opening ledger row written back.
    /// </summary>
    internal static void WriteOpeningRows(DbSession session)
    {
        // No opening rows are written unless v2_identity_space exists, even when ledgers was
        // cleared.
        if (!TableExists(session, "ledgers") || !TableExists(session, "v2_identity_space")) return;
        string now = LedgerPosting.Now(session);
        // Bank accounts are left out, so only customers, suppliers and shops get an opening ledger
        // row. Both amount fields of the row carry the opening balance.
        foreach ((string table, string kind) in new[]
                 { ("customers", "customer"), ("suppliers", "supplier"), ("shops", "shop") })
        {
            if (!TableExists(session, table) || !HasColumn(session, table, "opening_balance")) continue;
            // Rows are processed by id so the ledger entries go in a repeatable order. Rows with a
            // zero or NULL opening balance are skipped.
            foreach (DbRow row in session.Query(
                         $"SELECT id, opening_balance FROM {table} WHERE COALESCE(opening_balance, 0) <> 0 ORDER BY id"))
            {
                decimal balance = row.Dec("opening_balance");
                LedgerPosting.Insert(session, new LedgerRow(kind, row.Long("id"), "OpeningBalance",
                    balance, balance, "Opening balance", now, now));
            }
        }
    }

    /// <summary>
    /// Invoice prefixes are dealer configuration and stay; the counter is
    /// reuse state and goes.
    /// </summary>
    internal static void ResetInvoiceCounters(DbSession session)
    {
        if (!TableExists(session, "settings")) return;
        // The string 'invoice_next_seq_' is 17 characters long, so this also resets every
        // per-prefix counter such as invoice_next_seq_WS. The bare key needs its own test because
        // it has no trailing underscore.
        session.Execute(
            "UPDATE settings SET value = '1' WHERE key = 'invoice_next_seq' OR SUBSTR(key, 1, 17) = 'invoice_next_seq_'");
    }

    /// <summary>
    /// Protected tables other than users keep their rows when the users go,
    /// so their nullable references to users are cleared. The columns are
    /// checked, not assumed.
    /// </summary>
    internal static void DetachFromDeletedUsers(DbSession session)
    {
        foreach (string table in SchemaInfo.TablesInCreationOrder(session))
        {
            // The users table itself is skipped because its rows are already gone. Only protected
            // tables are walked, since every other table that referenced users was cleared or left
            // untouched.
            if (!ProtectedTables.Contains(table) || table == "users") continue;
            List<string> columns = [.. SchemaInfo.ForeignKeys(session, table)
                .Where(f => string.Equals(f.Table, "users", StringComparison.OrdinalIgnoreCase))
                .SelectMany(f => f.From)
                .Distinct(StringComparer.Ordinal)];
            if (columns.Count == 0) continue;
            IReadOnlyList<SchemaInfo.Column> present = session.Columns(table);
            foreach (string column in columns)
            {
                SchemaInfo.Column? found = present.FirstOrDefault(
                    c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
                // A NOT NULL column, or one that is no longer present, keeps its value, because
                // setting it to NULL would violate the constraint.
                if (found is null || found.NotNull) continue;
                session.Execute($"UPDATE \"{table}\" SET \"{column}\" = NULL");
            }
        }
    }

    public sealed record Reseeded(
        bool AdminRestored,
        IReadOnlyList<string> SettingsRestored,
        IReadOnlyList<long> CategoriesRestored);

    public static Reseeded RestoreDefaults(DbSession session, ResetScope scope)
    {
        string now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        bool admin = false;
        List<string> settings = [];
        if (scope == ResetScope.FactoryReset && TableExists(session, "users"))
        {
            // The admin is seeded only when no user rows remain, so running this twice does not
            // add a second one. The fixed id of 1 depends on sqlite_sequence having been cleared
            // for users.
            long userCount = Convert.ToInt64(session.Scalar("SELECT COUNT(*) AS n FROM users") ?? 0L);
            if (userCount == 0L)
            {
                session.Execute(
                    "INSERT INTO users (id, name, username, password, role, is_active, created_at) " +
                    "VALUES (1, 'Admin', 'admin', @password, 'Admin', 1, @now)",
                    new { password = LegacyBaseline.HashPassword("admin123"), now });
                admin = true;
                // Settings lost with the user rows.
                if (TableExists(session, "settings"))
                {
                    // Only missing keys are inserted. Keys that survived, such as the activation
                    // or machine preference keys, keep their values.
                    HashSet<string> present = [.. session.Query("SELECT key FROM settings").Select(r => r.TextOrEmpty("key"))];
                    foreach ((string key, string value) in DefaultSettings)
                        if (!present.Contains(key))
                        {
                            session.Execute("INSERT INTO settings (key, value) VALUES (@key, @value)", new { key, value });
                            settings.Add(key);
                        }
                }
            }
        }
        List<long> categories = [];
        // The && binds to the FactoryReset branch of the pattern only. A MasterDataIncluded reset
        // therefore reaches the inserts without the categories-exists check.
        if (scope is ResetScope.MasterDataIncluded or ResetScope.FactoryReset &&
            TableExists(session, "categories"))
        {
            for (int i = 0; i < DefaultCategories.Count; i++)
            {
                // Ids run from 1 in list order, so Pesticide is 1 and Other is 11. A conflict on
                // either id or name counts as still present, and that id is left out of the
                // result.
                long id = i + 1;
                // A category that is still there keeps its row.
                if (session.Execute(
                        "INSERT INTO categories (id, name, created_at) VALUES (@id, @name, @now) " +
                        "ON CONFLICT DO NOTHING",
                        new { id, name = DefaultCategories[i], now }) > 0)
                    categories.Add(id);
            }
        }
        return new Reseeded(admin, settings, categories);
    }

    internal static bool TableExists(DbSession session, string name) => session.TableExists(name);
    internal static bool HasColumn(DbSession session, string table, string column) =>
        session.ColumnExists(table, column);

    private static IEnumerable<string> ForeignKeyTargets(DbSession session, string table) =>
        SchemaInfo.ForeignKeys(session, table).Select(f => f.Table);
}
