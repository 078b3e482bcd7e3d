using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Legacy;

/// <summary>
/// Takes an existing legacy Dart <c>quavarix.db</c> and brings its schema to
/// the exact state legacy's <c>onUpgrade</c> ladder produces for that starting
/// version. Runs inside one exclusive transaction; on any
/// failure the file is rolled back and the port refuses to open it. Refusal
/// rules mirror legacy, never the other way round: a file legacy can't open
/// (newer version, unknown table) is not "degraded", it is refused.
/// </summary>
public static class LegacyUpgrade
{
    /// <summary>Upgrades the parity lineage (one receipt counter).</summary>
    public static LegacySchemaResult Run(AgroDatabase database)
        => Run(database, LegacyLineage.SingleCounter);

    /// <summary>
    /// Upgrades a legacy file of the named <see cref="LegacyLineage"/>: the
    /// lineage fixes both the refusal threshold and the baseline a fresh file
    /// gets, as well as the top rungs of the upgrade ladder.
    /// </summary>
    public static LegacySchemaResult Run(AgroDatabase database, LegacyLineage lineage)
        => database.Exclusive(() =>
        {
            // The baseline is the version legacy itself writes for this lineage; both the refusal
            // checks and the final user_version use it.
            var baseline = LegacyLineages.BaselineVersion(lineage);
            using var connection = database.Open();
            try
            {
                // The version is read outside the transaction only to decide whether to start one;
                // it is checked again once the lock is held.
                var oldVersion = SchemaInfo.UserVersion(connection);
                if (oldVersion == baseline)
                    return new LegacySchemaResult(oldVersion, oldVersion,
                        LegacySchemaOutcome.AlreadyCurrent, [], []);
                // A file above the baseline was written by a newer legacy and is returned
                // untouched rather than downgraded.
                if (oldVersion > baseline)
                    return new LegacySchemaResult(oldVersion, oldVersion,
                        LegacySchemaOutcome.NewerThanLegacy, [], []);
                // Version 0 with tables is a database legacy never stamped, so it is refused
                // instead of being seeded on top of foreign tables.
                if (oldVersion < 0 || (oldVersion == 0 && SchemaInfo.Tables(connection).Count > 0))
                    return new LegacySchemaResult(oldVersion, oldVersion,
                        LegacySchemaOutcome.NotLegacy, [], []);

                // Dart's sqflite turns FK enforcement off around its DDL: a
                // copy built inside BEGIN EXCLUSIVE with enforcement on can
                // hit a parent row deleted a moment earlier in the same
                // transaction (customers vs shops v18), which raw SQLite
                // rejects as a mid-statement UPDATE and sqflite's batch split
                // turns into a silent skip. The pragma is connection-level and
                // silently ignored inside a transaction, so it goes before
                // BEGIN, for the whole ladder, and back on once the upgrade
                // is over. This is what defines "legacy's state",
                // constraint cascades included, and why the upgrade's own
                // delete/insert pairs never walk SQLite's FK action triggers.
                Pragma(connection, "PRAGMA foreign_keys = OFF");
                Pragma(connection, "BEGIN EXCLUSIVE");
                // The journal records each step started and each swallowed error; its last step
                // names the failure in the message below.
                var journal = new LegacyJournal();
                try
                {
                    // The session is transactional so statements run inside the BEGIN above rather
                    // than opening their own.
                    var session = new DbSession(database, new Engines.SqliteBackend(connection), isWrite: true);
                    // Legacy reads the version once; a drift here would mean the
                    // file changed between open and upgrade, which exclusive
                    // transaction access rules out. The equality is a backstop.
                    var versionNow = SchemaInfo.UserVersion(connection);
                    if (versionNow != oldVersion)
                        throw new LegacySchemaException(
                            $"user_version changed from {oldVersion} to {versionNow} while the upgrade started.",
                            "start");

                    LegacySchemaOutcome outcome;
                    // Version 0 with no tables is a new file: it gets the full baseline rather
                    // than walking the ladder from v2.
                    if (versionNow == 0)
                    {
                        LegacyBaseline.Create(session, journal, lineage);
                        outcome = LegacySchemaOutcome.Created;
                    }
                    else
                    {
                        Apply(session, versionNow, journal, lineage);
                        // The version stamp is written only after every rung succeeded and before
                        // COMMIT, so a failed ladder never leaves a raised version.
                        LegacySql.Execute(session, $"PRAGMA user_version = {baseline}");
                        outcome = LegacySchemaOutcome.Upgraded;
                    }

                    Pragma(connection, "COMMIT");
                    return new LegacySchemaResult(versionNow, baseline, outcome, journal.Steps, journal.Warnings);
                }
                catch (Exception caught)
                {
                    // A constraint failure may have made SQLite roll back already; ROLLBACK is
                    // sent only while a transaction is still open.
                    if (SQLitePCL.raw.sqlite3_get_autocommit(connection.Handle) == 0)
                    {
                        try { Pragma(connection, "ROLLBACK"); }
                        catch (SqliteException) { /* constraint error: already rolled back */ }
                    }
                    // Upgrade errors with a named step pass through unchanged; casts and any other
                    // exception are rewrapped with the last journalled step.
                    if (caught is LegacySchemaException { Step: not "cast" }) throw;
                    var step = journal.Steps.Count > 0 ? journal.Steps[^1] : "start";
                    throw new LegacySchemaException(
                        $"Legacy upgrade from version {oldVersion} failed in step '{step}' (legacy would refuse to open this database): {caught.Message}",
                        step, caught);
                }
            }
            finally
            {
                // Enforcement is restored on every exit path, including the early returns that
                // never began a transaction.
                Pragma(connection, "PRAGMA foreign_keys = ON");
            }
        });

    // === the ladder, one rung per version, each gated exactly as legacy gates it

    internal static void Apply(DbSession session, long oldVersion, LegacyJournal journal,
        LegacyLineage lineage = LegacyLineage.SingleCounter)
    {
        // The top rungs are where the two lineages part: legacy's ladders agree
        // up to v20 and fork above.
        if (lineage == LegacyLineage.MultiCounter) ApplyMultiCounterTop(session, oldVersion, journal);
        else ApplySingleCounterTop(session, oldVersion, journal);

        // The shared rungs run after the lineage-specific top, keeping legacy's newest-first order
        // across the whole ladder.
        ApplyShared(session, oldVersion, journal);
    }

    // The lineage rungs, ordered exactly as legacy orders them (newest first).
    private static void ApplySingleCounterTop(DbSession session, long oldVersion, LegacyJournal journal)
    {
        // v23 tops out the parity lineage.
        if (oldVersion < LegacySchema.Version23)
        {
            journal.Step("v23");
            // v23 and v22 both seed the defaults; the seeding skips existing names, so running it
            // twice adds nothing.
            EnsureDefaultCategories(session);
        }

        if (oldVersion < LegacySchema.Version22)
        {
            journal.Step("v22");
            EnsureDefaultCategories(session);
        }

        if (oldVersion < LegacySchema.Version21)
        {
            journal.Step("v21");
            LegacySql.Execute(session, LegacyDdl.CreateSupplierNotes);
        }
    }

    private static void ApplyMultiCounterTop(DbSession session, long oldVersion, LegacyJournal journal)
    {
        if (oldVersion < LegacySchema.Version24)
        {
            journal.Step("v24");
            EnsureDefaultCategories(session);
        }

        if (oldVersion < LegacySchema.Version23)
        {
            journal.Step("v23");
            EnsureDefaultCategories(session);
        }

        if (oldVersion < LegacySchema.Version22)
        {
            journal.Step("v22");
            LegacySql.Execute(session, LegacyDdl.CreateSupplierNotes);
        }
    }

    // v20..v2, identical under both lineages.
    private static void ApplyShared(DbSession session, long oldVersion, LegacyJournal journal)
    {
        // Rungs are independent ifs, not else-ifs: a file at v5 runs every rung from v20 down to
        // v5 in one pass.
        if (oldVersion < LegacySchema.Version20)
        {
            journal.Step("v20");
            UpgradeToSupplierSales(session, journal);
        }

        if (oldVersion < LegacySchema.Version19)
        {
            journal.Step("v19");
            // Try records a failure as swallowed and carries on, so an existing table does not
            // stop the upgrade.
            Try(session, journal, "v19", LegacyDdl.CreateWholesaleReturns);
            Try(session, journal, "v19", LegacyDdl.CreateWholesaleReturnItems);
        }

        if (oldVersion < LegacySchema.Version18)
        {
            journal.Step("v18");
            UpgradeToShops(session, journal);
        }

        if (oldVersion < LegacySchema.Version17)
        {
            journal.Step("v17");
            Try(session, journal, "v17", "ALTER TABLE customers ADD COLUMN linked_supplier_id INTEGER");
            Try(session, journal, "v17", "ALTER TABLE suppliers ADD COLUMN linked_customer_id INTEGER");
            Try(session, journal, "v17", "CREATE INDEX IF NOT EXISTS idx_ledgers_entity ON ledgers(entity_type, entity_id)");
        }

        // No rung exists for v16; a file at v16 goes straight from v17 to the earlier rungs.
        if (oldVersion < LegacySchema.Version15)
        {
            journal.Step("v15");
            Try(session, journal, "v15", LegacyDdl.CreateParkedSales);
        }

        if (oldVersion < LegacySchema.Version14)
        {
            journal.Step("v14");
            // The three v14 statements share one Try, so the first failure skips the rest of the
            // rung.
            LegacySql.Try(session, journal, "v14", () =>
            {
                LegacySql.Execute(session, LegacyDdl.CreateBankAccounts);
                LegacySql.Execute(session, LegacyDdl.CreateBankTransactions);
                LegacySql.Execute(session, "CREATE INDEX IF NOT EXISTS idx_bank_txn_account ON bank_transactions(account_id, txn_date)");
            });
        }

        if (oldVersion < LegacySchema.Version13)
        {
            journal.Step("v13");
            LegacySql.Try(session, journal, "v13", () =>
                LegacySql.Update(session, "settings", [new("value", "Thank you for your business!")],
                    "key = @w0 AND value = @w1",
                    "invoice_footer", "Thank you for your business!\nPowered by Fenrelia Technologies | www.fenrelia.pk"));
        }

        if (oldVersion < LegacySchema.Version12)
        {
            journal.Step("v12");
            Try(session, journal, "v12", "ALTER TABLE sale_return_items ADD COLUMN restock_allocations TEXT");
            Try(session, journal, "v12", "ALTER TABLE expenses ADD COLUMN reference_id INTEGER");
            Try(session, journal, "v12", "ALTER TABLE expenses ADD COLUMN reference_type TEXT");
        }

        if (oldVersion < LegacySchema.Version11)
        {
            journal.Step("v11");
            Try(session, journal, "v11", "ALTER TABLE sale_items ADD COLUMN batch_allocations TEXT");
        }

        if (oldVersion < LegacySchema.Version10)
        {
            journal.Step("v10");
            // v10 and v9 run without Try, so any error here fails the whole upgrade and rolls it
            // back.
            LegacySql.Execute(session, LegacyDdl.CreateSaleReturns);
            LegacySql.Execute(session, LegacyDdl.CreateSaleReturnItems);
        }

        if (oldVersion < LegacySchema.Version9)
        {
            journal.Step("v9");
            LegacySql.Execute(session, LegacyDdl.CreatePurchaseReturns);
            LegacySql.Execute(session, LegacyDdl.CreatePurchaseReturnItems);
        }

        if (oldVersion < LegacySchema.Version8)
        {
            journal.Step("v8");
            // Hashing happens after the newer rungs because legacy orders the ladder newest first.
            HashPlaintextPasswords(session);
        }

        if (oldVersion < LegacySchema.Version7)
        {
            journal.Step("v7");
            Try(session, journal, "v7", "ALTER TABLE purchase_items ADD COLUMN item_discount REAL DEFAULT 0");
            Try(session, journal, "v7", "ALTER TABLE purchase_items ADD COLUMN item_discount_is_percent INTEGER DEFAULT 0");
            Try(session, journal, "v7", "ALTER TABLE purchase_items ADD COLUMN item_sale_tax REAL DEFAULT 0");
            Try(session, journal, "v7", "ALTER TABLE purchase_items ADD COLUMN item_sale_tax_is_percent INTEGER DEFAULT 1");
            Try(session, journal, "v7", "ALTER TABLE purchase_items ADD COLUMN item_income_tax REAL DEFAULT 0");
            Try(session, journal, "v7", "ALTER TABLE purchase_items ADD COLUMN item_income_tax_is_percent INTEGER DEFAULT 1");
        }

        if (oldVersion < LegacySchema.Version6)
        {
            journal.Step("v6");
            Try(session, journal, "v6", "ALTER TABLE purchases ADD COLUMN sale_tax REAL DEFAULT 0");
            Try(session, journal, "v6", "ALTER TABLE purchases ADD COLUMN sale_tax_is_percent INTEGER DEFAULT 0");
            Try(session, journal, "v6", "ALTER TABLE purchases ADD COLUMN income_tax REAL DEFAULT 0");
            Try(session, journal, "v6", "ALTER TABLE purchases ADD COLUMN income_tax_is_percent INTEGER DEFAULT 0");
        }

        if (oldVersion < LegacySchema.Version5)
        {
            journal.Step("v5");
            Try(session, journal, "v5", "ALTER TABLE product_batches ADD COLUMN pack_size TEXT");
            Try(session, journal, "v5", "ALTER TABLE sale_items      ADD COLUMN pack_size TEXT");
        }

        if (oldVersion < LegacySchema.Version4)
        {
            journal.Step("v4");
            Try(session, journal, "v4", "ALTER TABLE purchase_items ADD COLUMN pack_size TEXT");
        }

        if (oldVersion < LegacySchema.Version3)
        {
            journal.Step("v3");
            Try(session, journal, "v3", "ALTER TABLE sales ADD COLUMN customer_phone TEXT");
            Try(session, journal, "v3", "ALTER TABLE sales ADD COLUMN customer_address TEXT");
        }

        if (oldVersion < LegacySchema.Version2)
        {
            journal.Step("v2");
            UpgradeToBatches(session, journal);
        }
    }

    // === shared with the baseline: legacy upgrades and fresh installs converge

    private static void EnsureDefaultCategories(DbSession session)
    {
        // Dart's _defaultCategories literal, seeded when absent (v23 adds
        // default categories to databases already on v22).
        foreach (var name in LegacyBaseline.DefaultCategories)
        {
            // Names are matched exactly, so a category differing only in case or spacing gets a
            // second row seeded.
            if (LegacySql.Query(session, "SELECT id FROM categories WHERE name = @p0 LIMIT 1", name).Count == 0)
                LegacySql.Insert(session, "categories", [new("name", name), new("created_at", LegacySql.Now(session))]);
        }
    }

    // === v20: wholesale sales and returns are rebuilt with a party_type column.
    // Ordering matters: the FK pragma is switched off BEFORE a parent table is dropped.

    private static void UpgradeToSupplierSales(DbSession session, LegacyJournal journal)
    {
        // The current enforcement is read first, and the pragma is only
        // switched off (and back on afterwards) when it was ON.
        var foreignKeys = LegacySql.Query(session, "PRAGMA foreign_keys");
        var enforced = foreignKeys.Count > 0
                       && foreignKeys[0].Values.FirstOrDefault() is long { } one
                       && one == 1;
        if (enforced) LegacySql.Execute(session, "PRAGMA foreign_keys = OFF");
        try
        {
            // Inside the upgrade enforcement is already off, so this toggle is normally a no-op;
            // it still guarantees the drop runs unenforced.
            RebuildWholesaleTables(session, journal);
        }
        finally
        {
            if (enforced) LegacySql.Execute(session, "PRAGMA foreign_keys = ON");
        }
    }

    private static void RebuildWholesaleTables(DbSession session, LegacyJournal journal)
    {
        if (!ColumnExists(session, journal, "wholesale_sales", "party_type"))
        {
            // Each table is rebuilt by create-new, copy, drop, rename; the old table is dropped
            // only after its rows are copied.
            LegacySql.Execute(session, LegacyDdl.RebuildCreateWholesaleSalesNew);
            LegacySql.Execute(session, LegacyDdl.RebuildCopyWholesaleSales);
            LegacySql.Execute(session, "DROP TABLE wholesale_sales");
            LegacySql.Execute(session, "ALTER TABLE wholesale_sales_new RENAME TO wholesale_sales");
        }

        if (!ColumnExists(session, journal, "wholesale_returns", "party_type"))
        {
            LegacySql.Execute(session, LegacyDdl.RebuildCreateWholesaleReturnsNew);
            LegacySql.Execute(session, LegacyDdl.RebuildCopyWholesaleReturns);
            LegacySql.Execute(session, "DROP TABLE wholesale_returns");
            LegacySql.Execute(session, "ALTER TABLE wholesale_returns_new RENAME TO wholesale_returns");
        }
    }

    private static bool ColumnExists(DbSession session, LegacyJournal journal, string table, string column)
    {
        try
        {
            var rows = LegacySql.Query(session, "PRAGMA table_info(" + table + ")");
            // No rows means the table does not exist, which is reported as present so no rebuild
            // is attempted on it.
            return rows.Count == 0 || rows.Any(r => Equals(r["name"], column));
        }
        catch (SqliteException caught)
        {
            // Only a dead/dying transaction reaches here now; a raw probe
            // failure in autocommit has no legacy twin (Dart cannot throw).
            LegacySql.EnsureTransactionAlive(session, "v20", caught);
            journal.Swallowed("v20", caught);
            // A swallowed probe counts as present, which skips that rebuild.
            return true;
        }
    }

    // === v18: shops become a real module; marked customers migrate; conversions journal here

    private static void UpgradeToShops(DbSession session, LegacyJournal journal)
    {
        // The new tables are best-effort; the data conversion below is not.
        foreach (var ddl in new[] { LegacyDdl.CreateShops, LegacyDdl.CreateWholesaleSales, LegacyDdl.CreateWholesaleSaleItems })
            Try(session, journal, "v18", ddl);
        // Added before the shop loop, which writes linked_shop_id on suppliers.
        Try(session, journal, "v18", "ALTER TABLE suppliers ADD COLUMN linked_shop_id INTEGER");
        Try(session, journal, "v18", "CREATE INDEX IF NOT EXISTS idx_shops_active ON shops(is_active, shop_name)");
        Try(session, journal, "v18", "CREATE INDEX IF NOT EXISTS idx_wsales_shop ON wholesale_sales(shop_id, sale_date)");
        Try(session, journal, "v18", "CREATE INDEX IF NOT EXISTS idx_wsale_items ON wholesale_sale_items(wholesale_sale_id)");

        var marked = new List<Dictionary<string, object?>>();
        // If reading the marked customers fails, the swallowed error ends v18 with no shops
        // created.
        if (!LegacySql.Try(session, journal, "v18", () =>
            {
                marked = LegacySql.Query(session,
                    "SELECT * FROM customers WHERE customer_type = 'Shop' AND is_active = 1");
            }))
            return; // legacy's own conversion try aborts the migration here

        if (marked.Count == 0) return; // legacy returns before reading the clock

        // Legacy reads one timestamp for the whole migration. A blank shop
        // name falls back to the customer's own name, then to "Shop".
        var now = LegacySql.Now(session);
        foreach (var row in marked)
        {
            // A row without an id cannot be relinked, so the upgrade fails rather than orphan its
            // ledger.
            var sourceId = Dart.AsInt(row, "id") ?? throw new LegacySchemaException(
                "A customer row has no id.", "v18");
            var openingBalance = Dart.AsDouble(row, "balance") ?? 0;
            object? balance = openingBalance; // migrated as the shop's balance, same amount
            var proposedName = Dart.AsString(row, "shop_name");
            // The trimmed shop name is used only when non-empty; a name of only whitespace falls
            // back to the customer name.
            var shopName = proposedName is not null && Dart.Trim(proposedName).Length > 0
                ? Dart.Trim(proposedName)
                : Dart.AsString(row, "name") ?? "Shop";

            var shopId = LegacySql.Insert(session, "shops",
            [
                new("shop_name", shopName),
                new("proprietor_name", Dart.Get(row, "name")),
                new("phone", Dart.Get(row, "phone")),
                new("phone2", Dart.Get(row, "phone2")),
                new("address", Dart.Get(row, "address")),
                new("city", Dart.Get(row, "city")),
                new("area", Dart.Get(row, "village")),
                new("opening_balance", Dart.Get(row, "opening_balance") ?? 0L),
                new("balance", balance),
                new("credit_limit", Dart.Get(row, "credit_limit") ?? 0L),
                new("linked_supplier_id", Dart.Get(row, "linked_supplier_id")),
                new("converted_from_customer_id", sourceId),
                new("notes", Dart.Get(row, "notes")),
                new("is_active", 1L),
                new("created_at", Dart.Get(row, "created_at") ?? now),
                new("updated_at", now),
            ]);

            // Existing ledger rows move to the new shop, so the shop carries the customer's
            // history under its own id.
            LegacySql.Update(session, "ledgers", [new("entity_type", "shop"), new("entity_id", shopId)],
                "entity_type = @w0 AND entity_id = @w1", "customer", sourceId);

            // The cross-link that made this a supplier is void now.
            if (Dart.AsInt(row, "linked_supplier_id") is { } linkedSupplier)
                LegacySql.Update(session, "suppliers", [new("linked_customer_id", null), new("linked_shop_id", shopId)],
                    "id = @w0", linkedSupplier);

            // Old Dart string concatenation: the note is trimmed as a whole.
            var existing = Dart.Interpolate(Dart.Get(row, "notes") ?? string.Empty);
            // The customer is deactivated and zeroed, so the balance now lives only on the shop.
            LegacySql.Update(session, "customers",
            [
                new("is_active", 0L),
                new("balance", 0L),
                new("notes", Dart.Trim(existing + $" [Converted to shop #{shopId}]")),
                new("updated_at", now),
            ], "id = @w0", sourceId);

            // The Converted entry has amount 0 and balance_after equal to the moved balance, so it
            // marks the handover without changing totals.
            LegacySql.Insert(session, "ledgers",
            [
                new("entity_type", "shop"),
                new("entity_id", shopId),
                new("transaction_type", "Converted"),
                new("amount", 0L),
                new("balance_after", balance),
                new("description", $"Converted from customer #{sourceId} — earlier bills are under the customer record; this khata continues from here"),
                new("transaction_date", now),
                new("created_at", now),
            ]);
        }
    }

    // === v8: plaintext passwords hashed in place (original behaviour preserved)

    private static void HashPlaintextPasswords(DbSession session)
    {
        foreach (var user in LegacySql.Query(session, "SELECT id, password FROM users"))
        {
            var password = Dart.AsString(user, "password") ?? string.Empty;
            // A password already 64 characters long is taken as hashed and left alone; any other
            // length, empty included, is hashed.
            if (password.Length != 64)
                LegacySql.Update(session, "users", [new("password", LegacyBaseline.HashPassword(password))], "id = @w0", Dart.Get(user, "id")!);
        }
    }

    // === v2: batches table and new columns, then the product header copy-down

    private static void UpgradeToBatches(DbSession session, LegacyJournal journal)
    {
        Try(session, journal, "v2", LegacyDdl.CreateProductBatches);
        Try(session, journal, "v2", "ALTER TABLE products ADD COLUMN product_type TEXT");
        Try(session, journal, "v2", "ALTER TABLE products ADD COLUMN registration_no TEXT");
        Try(session, journal, "v2", "ALTER TABLE products ADD COLUMN technical_name TEXT");
        Try(session, journal, "v2", "ALTER TABLE products ADD COLUMN formulation_type TEXT");
        Try(session, journal, "v2", "ALTER TABLE purchase_items ADD COLUMN unit_type TEXT DEFAULT 'Nos'");
        Try(session, journal, "v2", "ALTER TABLE purchase_items ADD COLUMN batch_id INTEGER");
        Try(session, journal, "v2", "ALTER TABLE sale_items ADD COLUMN batch_id INTEGER");
        Try(session, journal, "v2", "ALTER TABLE sale_items ADD COLUMN batch_number TEXT");
        Try(session, journal, "v2", "ALTER TABLE purchases ADD COLUMN supplier_invoice_no TEXT");

        LegacySql.Try(session, journal, "v2", () =>
        {
            // The backfill runs only into an empty batches table, so a rerun never duplicates
            // batches.
            var existing = Convert.ToInt64(LegacySql.Scalar(session, "SELECT COUNT(*) as c FROM product_batches")!, System.Globalization.CultureInfo.InvariantCulture);
            // Each active product gets one batch; a blank batch number becomes 'BATCH-001', a
            // negative quantity 0, a blank unit 'Nos'.
            if (existing == 0) LegacySql.Execute(session, BatchBackfill);
        });
    }

    private static readonly string BatchBackfill = """
            INSERT INTO product_batches (
              product_id, batch_number, expiry_date, quantity,
              purchase_price, unit_type, is_active, created_at, updated_at
            )
            SELECT
              id,
              COALESCE(NULLIF(batch_number, ''), 'BATCH-001'),
              expiry_date,
              CASE WHEN quantity > 0 THEN quantity ELSE 0 END,
              purchase_price,
              COALESCE(NULLIF(unit_type, ''), 'Nos'),
              1,
              created_at,
              COALESCE(updated_at, created_at)
            FROM products
            WHERE is_active = 1
            """.ReplaceLineEndings("\n");

    private static void Try(DbSession session, LegacyJournal journal, string step, string sql)
        => LegacySql.Try(session, journal, step, () => LegacySql.Execute(session, sql));

    // Runs a statement straight on the connection, outside any session.
    private static void Pragma(Microsoft.Data.Sqlite.SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
