/*
 * Brings a database's v2 schema up to date by running an ordered list of migrations and recording
 * each one's id in the v2_schema_migrations ledger. Apply checks the compatibility level, reads
 * the ids already recorded, then runs each unrecorded migration in list order and inserts its
 * ledger row right after it runs. A migration is either a pair of DDL scripts, split on semicolons
 * and run for the session's engine, or a method that first checks that the tables or columns it
 * builds on exist. The public Ensure methods create single tables outside the ledger by reusing
 * the same builders, and they rely on IF NOT EXISTS and column checks so that calling them again
 * does nothing. RecordedCompat and RequireCompatible throw for a database whose ledger records a
 * higher compatibility level than this build supports.
 */
using QuavaRix.Core;
using QuavaRix.Data.Branches;

namespace QuavaRix.Data;

/// <summary>
/// The ledger of declarative migrations.
///
/// <see cref="Migrations"/> is the single source of truth: ordered by their
/// composed timestamp, each keyed by a stable id and a writer-compatibility
/// level. <see cref="Apply"/> runs whatever isn't recorded, inside one write
/// session, and records
/// every id it ran.
///
/// Every SQL migration ships paired SQLite and PostgreSQL bodies, chosen by the
/// live engine.
/// </summary>
public static class V2Schema
{
    /// <summary>Schema generation this build writes.</summary>
    public const int CompatLevel = 4;

    /// <summary>
    /// Id is the key matched against the ledger, so it must never change once shipped. Compat is
    /// stored on the ledger row and feeds RecordedCompat's MAX. Run receives the live session and
    /// does all of the migration's work through it.
    /// </summary>
    public sealed record Migration(string Id, int Compat, System.Action<DbSession> Run);

    /// <summary>
    /// Each entry is an index name, a table and its key columns in order, consumed by
    /// CreateIndexes; an entry whose table or any column is absent is skipped rather than failing.
    /// </summary>
    private static readonly (string Name, string Table, string[] Columns)[] PerformanceIndexes =
    [
        ("v2_idx_sale_items_sale", "sale_items", ["sale_id"]),
        ("v2_idx_sales_date", "sales", ["sale_date"]),
        ("v2_idx_sales_customer", "sales", ["customer_id"]),
        ("v2_idx_ledgers_reference", "ledgers", ["reference_type", "reference_id"]),
        ("v2_idx_ledgers_entity", "ledgers", ["entity_type", "entity_id"]),
        ("v2_idx_stock_movements_product", "stock_movements", ["product_id"]),
        ("v2_idx_product_batches_product", "product_batches", ["product_id"]),
        ("v2_idx_wholesale_sales_shop", "wholesale_sales", ["shop_id", "sale_date"]),
        ("v2_idx_wholesale_items_sale", "wholesale_sale_items", ["wholesale_sale_id"]),
        ("v2_idx_purchase_items_purchase", "purchase_items", ["purchase_id"])
    ];

    // IF NOT EXISTS plus the missing-table / missing-column skip in
    // CreateIndexes makes this a no-op against a database already indexed.
    private static readonly (string Name, string Table, string[] Columns)[] StockMovementReferenceIndex =
    [
        ("v2_idx_stock_movements_reference", "stock_movements", ["reference_type", "reference_id"])
    ];

    /// <summary>
    /// List order is run order on a fresh database, and later entries depend on earlier ones:
    /// derived_identities reads and drops tables the foundation creates, identity_ranges reads
    /// v2_identity_space from derived_identities, and the two bill-adjustment alters need the table
    /// that bill_adjustments creates. Apply matches ids exactly, so renaming an id makes it run
    /// again everywhere.
    /// </summary>
    public static readonly IReadOnlyList<Migration> Migrations =
    [
        Sql("2026_10_14_000001_v2_foundation", 1, FoundationDdl, PostgresFoundationDdl),
        new Migration("2026_10_14_000002_v2_indexes", 1, CreatePerformanceIndexes),
        new Migration("2026_10_15_000001_derived_identities", 2, DeriveIdentities),
        Sql("2026_10_18_000001_counters", 1, CountersDdl, PostgresCountersDdl),
        new Migration("2026_10_18_000002_identity_ranges", 3, CreateIdentityRanges),
        new Migration("2026_10_21_000101_branches", 1, CreateBranches),
        new Migration("2026_10_24_000001_customer_profile", 1, AddCustomerProfile),
        new Migration("2026_10_24_000002_bill_adjustments", 1, AddBillAdjustments),
        new Migration("2026_10_25_000001_payment_receipts", 1, AddPaymentReceipts),
        new Migration("2026_10_25_000002_urdu_names", 1, AddUrduNames),
        new Migration("2026_10_25_000003_bill_adjustment_cancels", 1, AddBillAdjustmentCancels),
        new Migration("2026_10_25_000004_open_returns", 1, AddOpenReturns),
        new Migration("2026_10_26_000001_bill_adjustment_balance_change",
            1, AddBillAdjustmentBalanceChange),
        new Migration("2026_10_26_000002_stock_movement_reference_index", 1,
            s => CreateIndexes(s, StockMovementReferenceIndex)),
        // Wholesale mirror of open_returns: the wholesale channel keeps its own
        // return table.
        new Migration("2026_10_26_000020_wholesale_open_returns", 1, AddWholesaleOpenReturns),
        Sql("2026_11_03_000001_whatsapp", 1, WhatsAppDdl, PostgresWhatsAppDdl)
    ];

    /// <summary>
    /// Splits on every semicolon as plain text and trims each piece, so "A;\n B;" gives "A" and
    /// "B", and a trailing semicolon yields no empty statement. A semicolon inside a literal or a
    /// body would cut that statement in two.
    /// </summary>
    internal static IEnumerable<string> SplitStatements(string sql) =>
        sql.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.Length > 0);

    /// <summary>
    /// Wraps both scripts into a Migration whose Run picks the script by engine only when the
    /// migration executes, not when the list is built.
    /// </summary>
    private static Migration Sql(string id, int compat, string sqlite, string postgres) =>
        new(id, compat, s => Run(s, sqlite, postgres));

    /// <summary>
    /// Runs the script for the session's engine statement by statement, in script order, because
    /// each statement goes through Execute on its own.
    /// </summary>
    private static void Run(DbSession session, string sqlite, string postgres)
    {
        // Only PostgreSql picks the postgres script; every other engine value gets the SQLite
        // script.
        foreach (var statement in SplitStatements(session.Engine == DbEngineKind.PostgreSql ? postgres : sqlite))
            session.Execute(statement);
    }

    /// <summary>
    /// Method-group form of the performance-index step, so it can sit in Migrations as a Run
    /// delegate.
    /// </summary>
    private static void CreatePerformanceIndexes(DbSession session) =>
        CreateIndexes(session, PerformanceIndexes);

    /// <summary>Creates each index whose table and columns all exist; the rest are skipped.</summary>
    private static void CreateIndexes(DbSession session, IEnumerable<(string Name, string Table, string[] Columns)> indexes)
    {
        // Each index is decided on its own, so one skipped index does not stop the ones after it.
        foreach (var (name, table, columns) in indexes)
        {
            // A missing table skips the index. The migration is still recorded by Apply, so the
            // index is not retried by a later Apply.
            if (!session.TableExists(table)) continue;
            // Column names are collected case-insensitively, so a column stored as "Sale_ID" still
            // satisfies "sale_id".
            var present = session.Columns(table).Select(c => c.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // All columns must be present. For example, v2_idx_ledgers_reference is skipped if
            // ledgers has reference_type but no reference_id.
            if (!columns.All(present.Contains)) continue;
            // Table and column names go through TableDigest.Quote while the index name is inserted
            // as it stands. IF NOT EXISTS makes a second run against an already indexed table do
            // nothing.
            session.Execute(
                $"CREATE INDEX IF NOT EXISTS {name} ON {TableDigest.Quote(table)}({string.Join(", ", columns.Select(TableDigest.Quote))})");
        }
    }

    /// <summary>
    /// These names are what EnsureWhatsApp checks, and they must match the table names written
    /// inside both WhatsApp scripts.
    /// </summary>
    public const string WhatsAppOutboxTable = "v2_whatsapp_outbox";
    public const string WhatsAppOptOutsTable = "v2_whatsapp_optouts";

    /// <summary>
    /// PostgreSQL twin of WhatsAppDdl with the same two tables and three indexes, in five
    /// statements. It is used both by the WhatsApp migration and by EnsureWhatsApp.
    /// </summary>
    public const string PostgresWhatsAppDdl = """
        CREATE TABLE IF NOT EXISTS v2_whatsapp_outbox (
          uuid text NOT NULL PRIMARY KEY,
          event text NOT NULL,
          doc_table text,
          doc_id bigint,
          doc_number text,
          party_table text,
          party_id bigint,
          to_number text NOT NULL,
          to_name text,
          amount double precision,
          status text NOT NULL,
          detail text,
          tries bigint NOT NULL DEFAULT 0,
          wa_id text,
          created_at text NOT NULL,
          created_by bigint,
          handed_at text,
          sent_at text,
          delivered_at text,
          read_at text
        );
        CREATE INDEX IF NOT EXISTS v2_idx_whatsapp_outbox_status ON v2_whatsapp_outbox(status, created_at);
        CREATE INDEX IF NOT EXISTS v2_idx_whatsapp_outbox_created ON v2_whatsapp_outbox(created_at);
        CREATE INDEX IF NOT EXISTS v2_idx_whatsapp_outbox_wa ON v2_whatsapp_outbox(wa_id);
        CREATE TABLE IF NOT EXISTS v2_whatsapp_optouts (
          number text NOT NULL PRIMARY KEY,
          party_name text,
          text text,
          opted_out_at text NOT NULL
        )
        """;

    /// <summary>Creates the WhatsApp notification tables when either is missing.</summary>
    public static void EnsureWhatsApp(DbSession session)
    {
        // Runs the whole script when either table is missing. Every statement uses IF NOT EXISTS,
        // so if only the opt-outs table is absent, that one is created and the outbox and its
        // indexes are left as they are.
        if (!session.TableExists(WhatsAppOutboxTable) || !session.TableExists(WhatsAppOptOutsTable))
            Run(session, WhatsAppDdl, PostgresWhatsAppDdl);
    }

    /// <summary>
    /// The name EnsureDrawerDays checks. No entry in Migrations creates this table;
    /// EnsureDrawerDays is its only creator in this class.
    /// </summary>
    public const string DrawerDaysTable = "v2_drawer_days";

    /// <summary>
    /// PostgreSQL twin of DrawerDaysDdl. Where the SQLite body declares id INTEGER PRIMARY KEY
    /// AUTOINCREMENT, this one declares a plain bigint key and then calls sqlite_compat.add_rowid
    /// with true. It ends in a SELECT, which Run executes like any other statement.
    /// </summary>
    public const string PostgresDrawerDaysDdl = """
        CREATE TABLE IF NOT EXISTS v2_drawer_days (
          id bigint NOT NULL PRIMARY KEY,
          book_date text NOT NULL,
          counter_id text NOT NULL,
          counter_name text NOT NULL,
          opening_cash double precision NOT NULL DEFAULT 0,
          counted_cash double precision,
          bank_deposit double precision NOT NULL DEFAULT 0,
          notes text,
          opened_at text NOT NULL,
          opened_by bigint,
          closed_at text,
          closed_by bigint,
          UNIQUE (book_date, counter_id)
        );
        SELECT sqlite_compat.add_rowid('v2_drawer_days', 'id', true)
        """;

    /// <summary>
    /// Creates the per-counter drawer day-book table when it is missing.
    /// </summary>
    public static void EnsureDrawerDays(DbSession session)
    {
        // Guards on the table name and then runs both scripts directly, with no check for any
        // other table first.
        if (!session.TableExists(DrawerDaysTable))
            Run(session, DrawerDaysDdl, PostgresDrawerDaysDdl);
    }

    /// <summary>
    /// The name EnsureCustomerProfiles checks; it must match the table in both customer-profile
    /// scripts.
    /// </summary>
    public const string CustomerProfilesTable = "v2_customer_profiles";

    /// <summary>
    /// PostgreSQL twin of CustomerProfilesDdl. Unlike the drawer or branch scripts, it has no
    /// add_rowid call; AddCustomerProfile seeds the table through RowIdentity after creating it.
    /// </summary>
    public const string PostgresCustomerProfilesDdl = """
        CREATE TABLE IF NOT EXISTS v2_customer_profiles (
          id bigint NOT NULL PRIMARY KEY,
          photo text,
          cheque_number text,
          cheque_bank text,
          cheque_amount double precision,
          cheque_date text,
          cheque_status text,
          cheque_photo text,
          cheque_note text,
          updated_at text
        )
        """;

    /// <summary>
    /// Creates the customer-profile table when it is missing.
    /// </summary>
    public static void EnsureCustomerProfiles(DbSession session)
    {
        // Delegates to AddCustomerProfile, so this also does nothing while the customers table is
        // missing.
        if (!session.TableExists(CustomerProfilesTable)) AddCustomerProfile(session);
    }

    /// <summary>
    /// The name that EnsureBillAdjustments and both column adders check before touching the table.
    /// </summary>
    public const string BillAdjustmentsTable = "v2_bill_adjustments";

    /// <summary>
    /// PostgreSQL twin of BillAdjustmentsDdl. Neither body has the cancel or balance-change
    /// columns; those arrive only through the later alter steps.
    /// </summary>
    public const string PostgresBillAdjustmentsDdl = """
        CREATE TABLE IF NOT EXISTS v2_bill_adjustments (
          uuid text NOT NULL PRIMARY KEY,
          adjustment_number text NOT NULL,
          book text NOT NULL DEFAULT 'retail',
          bill_id bigint NOT NULL,
          invoice_number text NOT NULL,
          customer_id bigint,
          customer_name text,
          adjustment_date text NOT NULL,
          amount double precision NOT NULL,
          extra_amount double precision NOT NULL DEFAULT 0,
          mode text NOT NULL,
          lines text,
          reason text NOT NULL,
          balance_after double precision,
          created_by bigint,
          created_at text NOT NULL
        )
        """;

    /// <summary>
    /// The two statements must stay in the same order as BillAdjustmentCancelColumns, because
    /// AddBillAdjustmentCancels picks a statement by the column's position in that array.
    /// </summary>
    public const string PostgresBillAdjustmentCancelsDdl = """
        ALTER TABLE v2_bill_adjustments ADD COLUMN IF NOT EXISTS cancelled_by_uuid text;
        ALTER TABLE v2_bill_adjustments ADD COLUMN IF NOT EXISTS reverses_uuid text
        """;

    /// <summary>
    /// Creates the bill adjustment ledger when it is missing, then adds any
    /// later columns it lacks.
    /// </summary>
    public static void EnsureBillAdjustments(DbSession session)
    {
        // Creation comes first so that the two alters below find a table. If sales is missing,
        // nothing is created and both alters return early.
        if (!session.TableExists(BillAdjustmentsTable)) AddBillAdjustments(session);
        // Runs even on a table created a moment ago, because the create script lacks these
        // columns; the presence check makes the call harmless on a table that already has them.
        AddBillAdjustmentCancels(session);
        // Same reasoning for bill_balance_change: each call adds only what is missing, so this
        // method can be called any number of times.
        AddBillAdjustmentBalanceChange(session);
    }

    /// <summary>
    /// Builds the ledger only where a sales table exists. Otherwise the migration records as done
    /// while creating nothing, and only EnsureBillAdjustments can create the table later.
    /// </summary>
    private static void AddBillAdjustments(DbSession session)
    {
        if (!session.TableExists("sales")) return;
        Run(session, BillAdjustmentsDdl, PostgresBillAdjustmentsDdl);
    }

    // Frozen alter migration, not a BillAdjustmentsDdl edit: a migration that
    // has run reruns nowhere, so editing BillAdjustmentsDdl would silently
    // leave every installed ledger without the columns.
    internal static readonly string[] BillAdjustmentCancelColumns = ["cancelled_by_uuid", "reverses_uuid"];

    public const string BillAdjustmentCancelsDdl = """
        ALTER TABLE v2_bill_adjustments ADD COLUMN cancelled_by_uuid TEXT;
        ALTER TABLE v2_bill_adjustments ADD COLUMN reverses_uuid TEXT
        """;

    /// <summary>
    /// Adds each cancel column the table lacks, one statement per column, so a table that is
    /// half-migrated gets only the columns it is missing.
    /// </summary>
    private static void AddBillAdjustmentCancels(DbSession session)
    {
        // Returns early when the table is absent, as when sales was missing at the time the create
        // step ran.
        if (!session.TableExists(BillAdjustmentsTable)) return;
        // Column names are read once, before any ALTER runs; each statement adds a different
        // column, so the set does not need refreshing inside the loop.
        var present = session.Columns(BillAdjustmentsTable).Select(c => c.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Index i of each split list lines up with index i of BillAdjustmentCancelColumns. For
        // example, with cancelled_by_uuid present and reverses_uuid missing, only statement 1
        // runs.
        var sqlite = SplitStatements(BillAdjustmentCancelsDdl).ToList();
        var postgres = SplitStatements(PostgresBillAdjustmentCancelsDdl).ToList();
        // The loop runs over the column array, so each script must split into at least as many
        // statements as there are columns, or the index goes out of range.
        for (int i = 0; i < BillAdjustmentCancelColumns.Length; i++)
        {
            // The SQLite ADD COLUMN has no IF NOT EXISTS form, so this check is what keeps a
            // repeated SQLite run from failing on a column that already exists.
            if (present.Contains(BillAdjustmentCancelColumns[i])) continue;
            // The PostgreSQL statements also carry IF NOT EXISTS, so on that engine the check and
            // the statement both protect against adding a column twice.
            session.Execute(session.Engine == DbEngineKind.PostgreSql ? postgres[i] : sqlite[i]);
        }
    }

    /// <summary>
    /// Adds the bill_balance_change column if it is absent. The single statement is executed
    /// directly rather than through SplitStatements.
    /// </summary>
    private static void AddBillAdjustmentBalanceChange(DbSession session)
    {
        if (!session.TableExists(BillAdjustmentsTable)) return;
        // Compares names case-insensitively, matching the check the cancel-column step uses.
        if (!session.Columns(BillAdjustmentsTable).Any(c => string.Equals(c.Name, "bill_balance_change",
            StringComparison.OrdinalIgnoreCase)))
        {
            session.Execute(session.Engine == DbEngineKind.PostgreSql
                ? PostgresBillAdjustmentBalanceChangeDdl : BillAdjustmentBalanceChangeDdl);
        }
    }

    /// <summary>
    /// PostgreSQL form of the balance-change column; it pairs with BillAdjustmentBalanceChangeDdl,
    /// which declares the column as REAL.
    /// </summary>
    public const string PostgresBillAdjustmentBalanceChangeDdl =
        "ALTER TABLE v2_bill_adjustments ADD COLUMN IF NOT EXISTS bill_balance_change double precision";

    /// <summary>
    /// Names checked by EnsureOpenReturns and EnsureWholesaleOpenReturns; each must match the table
    /// in its own pair of scripts.
    /// </summary>
    public const string OpenReturnsTable = "v2_open_returns";
    public const string WholesaleOpenReturnsTable = "v2_wholesale_open_returns";

    /// <summary>
    /// PostgreSQL twin of OpenReturnsDdl. Its columns mirror the wholesale script except that
    /// customer_id and customer_name stand where the wholesale one has shop_id and shop_name.
    /// </summary>
    public const string PostgresOpenReturnsDdl = """
        CREATE TABLE IF NOT EXISTS v2_open_returns (
          uuid text NOT NULL PRIMARY KEY,
          return_number text NOT NULL,
          return_date text NOT NULL,
          customer_id bigint,
          customer_name text,
          total double precision NOT NULL,
          cost_returned double precision NOT NULL DEFAULT 0,
          refund_mode text NOT NULL,
          restock bigint NOT NULL DEFAULT 1,
          reason text NOT NULL,
          lines text NOT NULL,
          balance_after double precision,
          expense_id bigint,
          created_by bigint,
          created_at text NOT NULL
        )
        """;

    /// <summary>
    /// Creates the open-return book only once sale_returns exists. A database without that table
    /// records the migration while creating nothing.
    /// </summary>
    private static void AddOpenReturns(DbSession session)
    {
        if (!session.TableExists("sale_returns")) return;
        Run(session, OpenReturnsDdl, PostgresOpenReturnsDdl);
    }

    /// <summary>
    /// Creates the open-return book when it is missing.
    /// </summary>
    public static void EnsureOpenReturns(DbSession session)
    {
        // The table-name guard comes before AddOpenReturns, which then applies its own
        // sale_returns guard.
        if (!session.TableExists(OpenReturnsTable)) AddOpenReturns(session);
    }

    /// <summary>
    /// PostgreSQL twin of WholesaleOpenReturnsDdl, keyed to a shop rather than a customer.
    /// </summary>
    public const string PostgresWholesaleOpenReturnsDdl = """
        CREATE TABLE IF NOT EXISTS v2_wholesale_open_returns (
          uuid text NOT NULL PRIMARY KEY,
          return_number text NOT NULL,
          return_date text NOT NULL,
          shop_id bigint,
          shop_name text,
          total double precision NOT NULL,
          cost_returned double precision NOT NULL DEFAULT 0,
          refund_mode text NOT NULL,
          restock bigint NOT NULL DEFAULT 1,
          reason text NOT NULL,
          lines text NOT NULL,
          balance_after double precision,
          expense_id bigint,
          created_by bigint,
          created_at text NOT NULL
        )
        """;

    /// <summary>
    /// Guarded on wholesale_returns in the same way that the retail book is guarded on
    /// sale_returns.
    /// </summary>
    private static void AddWholesaleOpenReturns(DbSession session)
    {
        if (!session.TableExists("wholesale_returns")) return;
        Run(session, WholesaleOpenReturnsDdl, PostgresWholesaleOpenReturnsDdl);
    }

    /// <summary>
    /// Creates the wholesale open-return book when it is missing, and only if wholesale_returns
    /// exists.
    /// </summary>
    public static void EnsureWholesaleOpenReturns(DbSession session)
    {
        if (!session.TableExists(WholesaleOpenReturnsTable)) AddWholesaleOpenReturns(session);
    }

    // Urdu renderings keyed on a stable name key, with the kind and English
    // text they belong to.
    public const string UrduNamesTable = "v2_urdu_names";

    /// <summary>
    /// PostgreSQL twin of UrduNamesDdl; name_key is the primary key, so each key holds one
    /// rendering.
    /// </summary>
    public const string PostgresUrduNamesDdl = """
        CREATE TABLE IF NOT EXISTS v2_urdu_names (
          name_key text NOT NULL PRIMARY KEY,
          kind text NOT NULL,
          english text NOT NULL,
          urdu text NOT NULL,
          source text NOT NULL DEFAULT 'manual',
          updated_at text NOT NULL
        )
        """;

    /// <summary>
    /// Creates the Urdu name store only on a database that has a settings table.
    /// </summary>
    private static void AddUrduNames(DbSession session)
    {
        if (!session.TableExists("settings")) return;
        Run(session, UrduNamesDdl, PostgresUrduNamesDdl);
    }

    /// <summary>
    /// Creates the Urdu name store when it is missing.
    /// </summary>
    public static void EnsureUrduNames(DbSession session)
    {
        // Checks the store's own name first, then AddUrduNames applies the settings check.
        if (!session.TableExists(UrduNamesTable)) AddUrduNames(session);
    }

    /// <summary>
    /// The name EnsurePaymentReceipts checks; it must match the table in both payment-receipt
    /// scripts.
    /// </summary>
    public const string PaymentReceiptsTable = "v2_payment_receipts";

    /// <summary>
    /// PostgreSQL twin of PaymentReceiptsDdl.
    /// </summary>
    public const string PostgresPaymentReceiptsDdl = """
        CREATE TABLE IF NOT EXISTS v2_payment_receipts (
          id bigint NOT NULL PRIMARY KEY,
          pr_number text NOT NULL,
          updated_at text
        )
        """;

    /// <summary>
    /// Requires supplier_payments, then creates the table and seeds it in that order.
    /// </summary>
    private static void AddPaymentReceipts(DbSession session)
    {
        if (!session.TableExists("supplier_payments")) return;
        Run(session, PaymentReceiptsDdl, PostgresPaymentReceiptsDdl);
        // Runs after the scripts so that the table exists by the time RowIdentity seeds it. A
        // database without supplier_payments skips both steps.
        RowIdentity.SeedTable(session, PaymentReceiptsTable);
    }

    /// <summary>
    /// Creates the payment-receipt table when it is missing.
    /// </summary>
    public static void EnsurePaymentReceipts(DbSession session)
    {
        // Does nothing when the table exists, so the RowIdentity seeding also happens only on the
        // run that creates the table.
        if (!session.TableExists(PaymentReceiptsTable)) AddPaymentReceipts(session);
    }

    /// <summary>
    /// Same shape as AddPaymentReceipts, but gated on customers: create the table, then seed it
    /// through RowIdentity.
    /// </summary>
    private static void AddCustomerProfile(DbSession session)
    {
        if (!session.TableExists("customers")) return;
        Run(session, CustomerProfilesDdl, PostgresCustomerProfilesDdl);
        RowIdentity.SeedTable(session, CustomerProfilesTable);
    }

    /// <summary>
    /// Has no base-table guard, so it runs both scripts on every database that reaches this
    /// migration.
    /// </summary>
    private static void CreateBranches(DbSession session)
    {
        Run(session, BranchesDdl, PostgresBranchesDdl);
        // Runs after the scripts so the branch tables exist. CreateFirst receives the database
        // clock's local time as ISO text.
        BranchStore.CreateFirst(session, LegacyDates.ToIso(session.Database.Clock.LocalNow));
    }

    /// <summary>
    /// PostgreSQL twin of BranchesDdl. add_rowid is called with false for v2_branches, where the
    /// SQLite body has a plain INTEGER PRIMARY KEY, and with true for v2_transfers and
    /// v2_transfer_items, where it has AUTOINCREMENT.
    /// </summary>
    private const string PostgresBranchesDdl = """
        CREATE TABLE IF NOT EXISTS v2_branches (
          id bigint NOT NULL PRIMARY KEY,
          code text NOT NULL UNIQUE,
          name text NOT NULL,
          address text,
          phone text,
          is_active bigint NOT NULL DEFAULT 1,
          created_at text NOT NULL,
          closed_at text
        );
        SELECT sqlite_compat.add_rowid('v2_branches', 'id', false);
        CREATE TABLE IF NOT EXISTS v2_user_branches (
          user_id bigint NOT NULL,
          branch_id bigint NOT NULL,
          created_at text NOT NULL,
          PRIMARY KEY (user_id, branch_id)
        );
        CREATE TABLE IF NOT EXISTS v2_transfers (
          id bigint NOT NULL PRIMARY KEY,
          transfer_no text,
          from_branch bigint NOT NULL,
          to_branch bigint NOT NULL,
          status text NOT NULL DEFAULT 'draft',
          notes text,
          created_by bigint,
          created_at text NOT NULL,
          sent_by bigint,
          sent_at text,
          received_by bigint,
          received_at text,
          received_notes text,
          cancelled_by bigint,
          cancelled_at text,
          cancel_note text,
          updated_at text NOT NULL
        );
        SELECT sqlite_compat.add_rowid('v2_transfers', 'id', true);
        CREATE INDEX IF NOT EXISTS v2_idx_transfers_status ON v2_transfers(status, to_branch);
        CREATE TABLE IF NOT EXISTS v2_transfer_items (
          id bigint NOT NULL PRIMARY KEY,
          transfer_id bigint NOT NULL,
          product_id bigint NOT NULL,
          from_batch_id bigint,
          batch_number text,
          expiry_date text,
          unit_cost double precision NOT NULL DEFAULT 0,
          unit_type text,
          pack_size text,
          qty_sent double precision NOT NULL DEFAULT 0,
          qty_received double precision,
          to_batch_id bigint,
          discrepancy_note text
        );
        SELECT sqlite_compat.add_rowid('v2_transfer_items', 'id', true);
        CREATE INDEX IF NOT EXISTS v2_idx_transfer_items_transfer ON v2_transfer_items(transfer_id)
        """;

    /// <summary>
    /// SQLite form of the balance-change column. It has no IF NOT EXISTS, so it relies on the
    /// column check in AddBillAdjustmentBalanceChange.
    /// </summary>
    public const string BillAdjustmentBalanceChangeDdl =
        "ALTER TABLE v2_bill_adjustments ADD COLUMN bill_balance_change REAL";

    /// <summary>
    /// PostgreSQL twin of IdentityRangeDdl. The composite key allows several ranges per entity,
    /// each identified by its first_id.
    /// </summary>
    public const string PostgresIdentityRangeDdl = """
        CREATE TABLE IF NOT EXISTS v2_identity_range (
          entity text NOT NULL,
          first_id bigint NOT NULL,
          seed text NOT NULL,
          created_at text NOT NULL,
          PRIMARY KEY (entity, first_id)
        )
        """;

    /// <summary>
    /// Depends on v2_identity_space, which derived_identities creates earlier in the Migrations
    /// list.
    /// </summary>
    private static void CreateIdentityRanges(DbSession session)
    {
        // Creates the range table before the copy below reads from it.
        Run(session, IdentityRangeDdl, PostgresIdentityRangeDdl);
        // Gives every entity in v2_identity_space a first range that starts at 0 and reuses that
        // entity's seed and created_at. An entity that already has any range row is skipped, so a
        // repeated run adds nothing.
        session.Execute("""
            INSERT INTO v2_identity_range (entity, first_id, seed, created_at)
            SELECT entity, 0, seed, created_at FROM v2_identity_space s
             WHERE NOT EXISTS (SELECT 1 FROM v2_identity_range r WHERE r.entity = s.entity)
            """);
    }

    /// <summary>
    /// Moves identity tracking from the per-row tables that the foundation created into one row per
    /// entity in v2_identity_space.
    /// </summary>
    private static void DeriveIdentities(DbSession session)
    {
        // Each entity gets a seed and a high-water mark, carried over from
        // v2_identity_hwm where present; the per-row identity tables are dropped.
        Run(session, IdentitySpaceDdl, PostgresIdentitySpaceDdl);
        // The old marks are read before the drops below remove v2_identity_hwm. entity is that
        // table's primary key, so ToDictionary meets no duplicate keys.
        var carried = session.TableExists("v2_identity_hwm")
            ? session.Query("SELECT entity, max_local_id FROM v2_identity_hwm")
                .ToDictionary(r => r.TextOrEmpty("entity"), r => r.Long("max_local_id"),
                    StringComparer.Ordinal)
            : new Dictionary<string, long>(StringComparer.Ordinal);
        // Read once, so every row inserted by this run shares one created_at value.
        var now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        // Each entity that RowIdentity lists gets a row. Its mark is the carried value if there is
        // one, otherwise RowIdentity.MaxId; for example, a carried sales mark of 120 is used
        // as-is.
        foreach (var entity in RowIdentity.Entities(session))
        {
            // ON CONFLICT DO NOTHING keeps an entity's existing row, so on a repeated run the old
            // seed and mark win over the freshly made ones.
            session.Execute(
                "INSERT INTO v2_identity_space (entity, seed, max_local_id, created_at) VALUES (@entity, @seed, @mark, @now) ON CONFLICT DO NOTHING",
                new
                {
                    entity,
                    seed = DerivedUuid.NewSeed(),
                    mark = carried.TryGetValue(entity, out var c) ? c : RowIdentity.MaxId(session, entity),
                    now
                });
        }
        // The drops come last, after every mark has been read, and IF EXISTS keeps them from
        // failing on a database that never had these tables.
        session.Execute("DROP TABLE IF EXISTS v2_row_identity");
        session.Execute("DROP TABLE IF EXISTS v2_identity_hwm");
    }

    /// <summary>
    /// SQLite body of the identity-range table, paired with PostgresIdentityRangeDdl.
    /// </summary>
    public const string IdentityRangeDdl = """
        CREATE TABLE IF NOT EXISTS v2_identity_range (
          entity TEXT NOT NULL,
          first_id INTEGER NOT NULL,
          seed TEXT NOT NULL,
          created_at TEXT NOT NULL,
          PRIMARY KEY (entity, first_id)
        )
        """;

    /// <summary>
    /// SQLite body of the drawer day-book. UNIQUE (book_date, counter_id) allows one row per
    /// counter per book date.
    /// </summary>
    public const string DrawerDaysDdl = """
        CREATE TABLE IF NOT EXISTS v2_drawer_days (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          book_date TEXT NOT NULL,
          counter_id TEXT NOT NULL,
          counter_name TEXT NOT NULL,
          opening_cash REAL NOT NULL DEFAULT 0,
          counted_cash REAL,
          bank_deposit REAL NOT NULL DEFAULT 0,
          notes TEXT,
          opened_at TEXT NOT NULL,
          opened_by INTEGER,
          closed_at TEXT,
          closed_by INTEGER,
          UNIQUE (book_date, counter_id)
        )
        """;

    /// <summary>
    /// SQLite body of the customer-profile table. It has no AUTOINCREMENT, unlike the drawer and
    /// transfer tables.
    /// </summary>
    public const string CustomerProfilesDdl = """
        CREATE TABLE IF NOT EXISTS v2_customer_profiles (
          id INTEGER PRIMARY KEY,
          photo TEXT,
          cheque_number TEXT,
          cheque_bank TEXT,
          cheque_amount REAL,
          cheque_date TEXT,
          cheque_status TEXT,
          cheque_photo TEXT,
          cheque_note TEXT,
          updated_at TEXT
        )
        """;

    /// <summary>
    /// SQLite body of the bill adjustment ledger. Later columns come only from the alter scripts,
    /// so they are not added here.
    /// </summary>
    public const string BillAdjustmentsDdl = """
        CREATE TABLE IF NOT EXISTS v2_bill_adjustments (
          uuid TEXT PRIMARY KEY,
          adjustment_number TEXT NOT NULL,
          book TEXT NOT NULL DEFAULT 'retail',
          bill_id INTEGER NOT NULL,
          invoice_number TEXT NOT NULL,
          customer_id INTEGER,
          customer_name TEXT,
          adjustment_date TEXT NOT NULL,
          amount REAL NOT NULL,
          extra_amount REAL NOT NULL DEFAULT 0,
          mode TEXT NOT NULL,
          lines TEXT,
          reason TEXT NOT NULL,
          balance_after REAL,
          created_by INTEGER,
          created_at TEXT NOT NULL
        )
        """;

    /// <summary>
    /// SQLite body of the retail open-return book; restock defaults to 1 and cost_returned to 0.
    /// </summary>
    public const string OpenReturnsDdl = """
        CREATE TABLE IF NOT EXISTS v2_open_returns (
          uuid TEXT PRIMARY KEY,
          return_number TEXT NOT NULL,
          return_date TEXT NOT NULL,
          customer_id INTEGER,
          customer_name TEXT,
          total REAL NOT NULL,
          cost_returned REAL NOT NULL DEFAULT 0,
          refund_mode TEXT NOT NULL,
          restock INTEGER NOT NULL DEFAULT 1,
          reason TEXT NOT NULL,
          lines TEXT NOT NULL,
          balance_after REAL,
          expense_id INTEGER,
          created_by INTEGER,
          created_at TEXT NOT NULL
        )
        """;

    /// <summary>
    /// SQLite body of the wholesale open-return book, with shop columns in place of customer
    /// columns.
    /// </summary>
    public const string WholesaleOpenReturnsDdl = """
        CREATE TABLE IF NOT EXISTS v2_wholesale_open_returns (
          uuid TEXT PRIMARY KEY,
          return_number TEXT NOT NULL,
          return_date TEXT NOT NULL,
          shop_id INTEGER,
          shop_name TEXT,
          total REAL NOT NULL,
          cost_returned REAL NOT NULL DEFAULT 0,
          refund_mode TEXT NOT NULL,
          restock INTEGER NOT NULL DEFAULT 1,
          reason TEXT NOT NULL,
          lines TEXT NOT NULL,
          balance_after REAL,
          expense_id INTEGER,
          created_by INTEGER,
          created_at TEXT NOT NULL
        )
        """;

    /// <summary>
    /// SQLite body of the Urdu name store; source defaults to 'manual'.
    /// </summary>
    public const string UrduNamesDdl = """
        CREATE TABLE IF NOT EXISTS v2_urdu_names (
          name_key TEXT PRIMARY KEY,
          kind TEXT NOT NULL,
          english TEXT NOT NULL,
          urdu TEXT NOT NULL,
          source TEXT NOT NULL DEFAULT 'manual',
          updated_at TEXT NOT NULL
        )
        """;

    /// <summary>
    /// SQLite body of the payment-receipt table.
    /// </summary>
    public const string PaymentReceiptsDdl = """
        CREATE TABLE IF NOT EXISTS v2_payment_receipts (
          id INTEGER PRIMARY KEY,
          pr_number TEXT NOT NULL,
          updated_at TEXT
        )
        """;

    /// <summary>
    /// SQLite body of the foundation migration. Its final semicolon leaves an empty piece that
    /// SplitStatements drops. v2_row_identity and v2_identity_hwm are later read and dropped by
    /// DeriveIdentities.
    /// </summary>
    private const string FoundationDdl = """
        CREATE TABLE IF NOT EXISTS v2_device (
          install_id TEXT PRIMARY KEY,
          machine_id TEXT,
          created_at TEXT NOT NULL,
          app_version TEXT
        );
        CREATE TABLE IF NOT EXISTS v2_row_identity (
          entity TEXT NOT NULL,
          local_id INTEGER NOT NULL,
          uuid TEXT NOT NULL UNIQUE,
          created_at TEXT NOT NULL,
          PRIMARY KEY (entity, local_id)
        );
        CREATE TABLE IF NOT EXISTS v2_identity_hwm (
          entity TEXT PRIMARY KEY,
          max_local_id INTEGER NOT NULL
        );
        CREATE TABLE IF NOT EXISTS v2_sync_outbox (
          seq INTEGER PRIMARY KEY AUTOINCREMENT,
          event_id TEXT NOT NULL UNIQUE,
          event_type TEXT NOT NULL,
          aggregate_type TEXT NOT NULL,
          aggregate_uuid TEXT NOT NULL,
          payload TEXT NOT NULL,
          schema_version INTEGER NOT NULL DEFAULT 1,
          occurred_at TEXT NOT NULL,
          occurred_at_utc TEXT NOT NULL,
          attempts INTEGER NOT NULL DEFAULT 0,
          next_attempt_at TEXT,
          last_error TEXT,
          batch_id TEXT,
          status TEXT NOT NULL DEFAULT 'pending',
          acked_at TEXT
        );
        CREATE INDEX IF NOT EXISTS v2_idx_outbox_pending ON v2_sync_outbox(status, seq);
        CREATE TABLE IF NOT EXISTS v2_sync_inbox (
          event_id TEXT PRIMARY KEY,
          origin_device TEXT,
          applied_at TEXT NOT NULL,
          outcome TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS v2_sync_state (
          key TEXT PRIMARY KEY,
          value TEXT
        );
        CREATE TABLE IF NOT EXISTS v2_user_credentials (
          user_id INTEGER PRIMARY KEY,
          algorithm TEXT NOT NULL,
          iterations INTEGER NOT NULL,
          salt TEXT NOT NULL,
          hash TEXT NOT NULL,
          legacy_hash TEXT NOT NULL,
          must_change INTEGER NOT NULL DEFAULT 0,
          updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS v2_audit (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          at TEXT NOT NULL,
          user_id INTEGER,
          action TEXT NOT NULL,
          subject TEXT,
          data TEXT
        );
        CREATE TABLE IF NOT EXISTS v2_migration_log (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          started_at TEXT NOT NULL,
          finished_at TEXT,
          source_user_version INTEGER,
          outcome TEXT NOT NULL,
          report_json TEXT
        );
        """;

    /// <summary>
    /// PostgreSQL twin of FoundationDdl. Each AUTOINCREMENT key in the SQLite body becomes a bigint
    /// key followed by add_rowid with true; v2_user_credentials gets add_rowid with false.
    /// </summary>
    private const string PostgresFoundationDdl = """
        CREATE TABLE IF NOT EXISTS v2_device (
          install_id text PRIMARY KEY,
          machine_id text,
          created_at text NOT NULL,
          app_version text
        );
        CREATE TABLE IF NOT EXISTS v2_row_identity (
          entity text NOT NULL,
          local_id bigint NOT NULL,
          uuid text NOT NULL UNIQUE,
          created_at text NOT NULL,
          PRIMARY KEY (entity, local_id)
        );
        CREATE TABLE IF NOT EXISTS v2_identity_hwm (
          entity text PRIMARY KEY,
          max_local_id bigint NOT NULL
        );
        CREATE TABLE IF NOT EXISTS v2_sync_outbox (
          seq bigint NOT NULL PRIMARY KEY,
          event_id text NOT NULL UNIQUE,
          event_type text NOT NULL,
          aggregate_type text NOT NULL,
          aggregate_uuid text NOT NULL,
          payload text NOT NULL,
          schema_version bigint NOT NULL DEFAULT 1,
          occurred_at text NOT NULL,
          occurred_at_utc text NOT NULL,
          attempts bigint NOT NULL DEFAULT 0,
          next_attempt_at text,
          last_error text,
          batch_id text,
          status text NOT NULL DEFAULT 'pending',
          acked_at text
        );
        SELECT sqlite_compat.add_rowid('v2_sync_outbox', 'seq', true);
        CREATE INDEX IF NOT EXISTS v2_idx_outbox_pending ON v2_sync_outbox(status, seq);
        CREATE TABLE IF NOT EXISTS v2_sync_inbox (
          event_id text PRIMARY KEY,
          origin_device text,
          applied_at text NOT NULL,
          outcome text NOT NULL
        );
        CREATE TABLE IF NOT EXISTS v2_sync_state (
          key text PRIMARY KEY,
          value text
        );
        CREATE TABLE IF NOT EXISTS v2_user_credentials (
          user_id bigint NOT NULL PRIMARY KEY,
          algorithm text NOT NULL,
          iterations bigint NOT NULL,
          salt text NOT NULL,
          hash text NOT NULL,
          legacy_hash text NOT NULL,
          must_change bigint NOT NULL DEFAULT 0,
          updated_at text NOT NULL
        );
        SELECT sqlite_compat.add_rowid('v2_user_credentials', 'user_id', false);
        CREATE TABLE IF NOT EXISTS v2_audit (
          id bigint NOT NULL PRIMARY KEY,
          at text NOT NULL,
          user_id bigint,
          action text NOT NULL,
          subject text,
          data text
        );
        SELECT sqlite_compat.add_rowid('v2_audit', 'id', true);
        CREATE TABLE IF NOT EXISTS v2_migration_log (
          id bigint NOT NULL PRIMARY KEY,
          started_at text NOT NULL,
          finished_at text,
          source_user_version bigint,
          outcome text NOT NULL,
          report_json text
        );
        SELECT sqlite_compat.add_rowid('v2_migration_log', 'id', true)
        """;

    /// <summary>
    /// SQLite body of the counters migration: the counter registry, a record of which counter each
    /// row came from, and the commit keys.
    /// </summary>
    private const string CountersDdl = """
        CREATE TABLE IF NOT EXISTS v2_counters (
          counter_id TEXT PRIMARY KEY,
          token_hash TEXT NOT NULL UNIQUE,
          protocol TEXT NOT NULL,
          machine_id TEXT,
          name TEXT NOT NULL,
          tag TEXT NOT NULL,
          paired_at TEXT NOT NULL,
          last_seen_at TEXT,
          last_address TEXT,
          app_version TEXT,
          revoked_at TEXT
        );
        CREATE TABLE IF NOT EXISTS v2_counter_origin (
          tbl TEXT NOT NULL,
          row_id INTEGER NOT NULL,
          counter_id TEXT NOT NULL,
          PRIMARY KEY (tbl, row_id)
        );
        CREATE INDEX IF NOT EXISTS v2_idx_counter_origin_counter ON v2_counter_origin(counter_id, tbl);
        CREATE TABLE IF NOT EXISTS v2_counter_commits (
          commit_key TEXT PRIMARY KEY,
          counter_id TEXT NOT NULL,
          committed_at TEXT NOT NULL
        )
        """;

    /// <summary>
    /// PostgreSQL twin of CountersDdl. It differs only in types and has no add_rowid calls.
    /// </summary>
    private const string PostgresCountersDdl = """
        CREATE TABLE IF NOT EXISTS v2_counters (
          counter_id text PRIMARY KEY,
          token_hash text NOT NULL UNIQUE,
          protocol text NOT NULL,
          machine_id text,
          name text NOT NULL,
          tag text NOT NULL,
          paired_at text NOT NULL,
          last_seen_at text,
          last_address text,
          app_version text,
          revoked_at text
        );
        CREATE TABLE IF NOT EXISTS v2_counter_origin (
          tbl text NOT NULL,
          row_id bigint NOT NULL,
          counter_id text NOT NULL,
          PRIMARY KEY (tbl, row_id)
        );
        CREATE INDEX IF NOT EXISTS v2_idx_counter_origin_counter ON v2_counter_origin(counter_id, tbl);
        CREATE TABLE IF NOT EXISTS v2_counter_commits (
          commit_key text PRIMARY KEY,
          counter_id text NOT NULL,
          committed_at text NOT NULL
        )
        """;

    /// <summary>
    /// The WhatsApp notification outbox and its per-number opt-outs.
    /// </summary>
    public const string WhatsAppDdl = """
        CREATE TABLE IF NOT EXISTS v2_whatsapp_outbox (
          uuid TEXT PRIMARY KEY,
          event TEXT NOT NULL,
          doc_table TEXT,
          doc_id INTEGER,
          doc_number TEXT,
          party_table TEXT,
          party_id INTEGER,
          to_number TEXT NOT NULL,
          to_name TEXT,
          amount REAL,
          status TEXT NOT NULL,
          detail TEXT,
          tries INTEGER NOT NULL DEFAULT 0,
          wa_id TEXT,
          created_at TEXT NOT NULL,
          created_by INTEGER,
          handed_at TEXT,
          sent_at TEXT,
          delivered_at TEXT,
          read_at TEXT
        );
        CREATE INDEX IF NOT EXISTS v2_idx_whatsapp_outbox_status ON v2_whatsapp_outbox(status, created_at);
        CREATE INDEX IF NOT EXISTS v2_idx_whatsapp_outbox_created ON v2_whatsapp_outbox(created_at);
        CREATE INDEX IF NOT EXISTS v2_idx_whatsapp_outbox_wa ON v2_whatsapp_outbox(wa_id);
        CREATE TABLE IF NOT EXISTS v2_whatsapp_optouts (
          number TEXT PRIMARY KEY,
          party_name TEXT,
          text TEXT,
          opted_out_at TEXT NOT NULL
        )
        """;

    /// <summary>
    /// SQLite body of the per-entity identity space that DeriveIdentities fills; entity is the
    /// primary key, which ON CONFLICT DO NOTHING depends on.
    /// </summary>
    private const string IdentitySpaceDdl = """
        CREATE TABLE IF NOT EXISTS v2_identity_space (
          entity TEXT PRIMARY KEY,
          seed TEXT NOT NULL,
          max_local_id INTEGER NOT NULL,
          created_at TEXT NOT NULL
        )
        """;

    /// <summary>
    /// PostgreSQL twin of IdentitySpaceDdl.
    /// </summary>
    private const string PostgresIdentitySpaceDdl = """
        CREATE TABLE IF NOT EXISTS v2_identity_space (
          entity text PRIMARY KEY,
          seed text NOT NULL,
          max_local_id bigint NOT NULL,
          created_at text NOT NULL
        )
        """;

    /// <summary>
    /// SQLite body of the branches migration, paired with PostgresBranchesDdl.
    /// </summary>
    private const string BranchesDdl = """
        CREATE TABLE IF NOT EXISTS v2_branches (
          id INTEGER PRIMARY KEY,
          code TEXT NOT NULL UNIQUE,
          name TEXT NOT NULL,
          address TEXT,
          phone TEXT,
          is_active INTEGER NOT NULL DEFAULT 1,
          created_at TEXT NOT NULL,
          closed_at TEXT
        );
        CREATE TABLE IF NOT EXISTS v2_user_branches (
          user_id INTEGER NOT NULL,
          branch_id INTEGER NOT NULL,
          created_at TEXT NOT NULL,
          PRIMARY KEY (user_id, branch_id)
        );
        CREATE TABLE IF NOT EXISTS v2_transfers (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          transfer_no TEXT,
          from_branch INTEGER NOT NULL,
          to_branch INTEGER NOT NULL,
          status TEXT NOT NULL DEFAULT 'draft',
          notes TEXT,
          created_by INTEGER,
          created_at TEXT NOT NULL,
          sent_by INTEGER,
          sent_at TEXT,
          received_by INTEGER,
          received_at TEXT,
          received_notes TEXT,
          cancelled_by INTEGER,
          cancelled_at TEXT,
          cancel_note TEXT,
          updated_at TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS v2_idx_transfers_status ON v2_transfers(status, to_branch);
        CREATE TABLE IF NOT EXISTS v2_transfer_items (
          id INTEGER PRIMARY KEY AUTOINCREMENT,
          transfer_id INTEGER NOT NULL,
          product_id INTEGER NOT NULL,
          from_batch_id INTEGER,
          batch_number TEXT,
          expiry_date TEXT,
          unit_cost REAL NOT NULL DEFAULT 0,
          unit_type TEXT,
          pack_size TEXT,
          qty_sent REAL NOT NULL DEFAULT 0,
          qty_received REAL,
          to_batch_id INTEGER,
          discrepancy_note TEXT
        );
        CREATE INDEX IF NOT EXISTS v2_idx_transfer_items_transfer ON v2_transfer_items(transfer_id)
        """;

    /// <summary>
    /// SQLite body of the migration ledger. Its id is the primary key, so the same migration id
    /// cannot be recorded twice.
    /// </summary>
    private const string MigrationsLedgerDdl = """
        CREATE TABLE IF NOT EXISTS v2_schema_migrations (
          id TEXT PRIMARY KEY,
          compat INTEGER NOT NULL,
          applied_at TEXT NOT NULL,
          app_version TEXT
        )
        """;

    /// <summary>
    /// PostgreSQL twin of MigrationsLedgerDdl.
    /// </summary>
    private const string PostgresMigrationsLedgerDdl = """
        CREATE TABLE IF NOT EXISTS v2_schema_migrations (
          id text PRIMARY KEY,
          compat bigint NOT NULL,
          applied_at text NOT NULL,
          app_version text
        )
        """;

    /// <summary>
    /// Ids already recorded by an earlier run. A write session creates the ledger
    /// if needed; a read session on a database with no ledger yet gets none.
    /// </summary>
    public static IReadOnlySet<string> Applied(DbSession session)
    {
        // On a write session this creates the ledger if needed, so calling Applied has that side
        // effect. On a read session the table is only checked for.
        if (session.IsWrite) Run(session, MigrationsLedgerDdl, PostgresMigrationsLedgerDdl);
        else if (!session.TableExists("v2_schema_migrations")) return new HashSet<string>();

        // Ids are compared ordinally, so ledger matching is case-sensitive and exact.
        return session.Query("SELECT id FROM v2_schema_migrations")
            .Select(r => r.TextOrEmpty("id"))
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Highest compatibility level this database has been migrated to; 0 for one that predates the ledger.</summary>
    public static int RecordedCompat(DbSession session)
    {
        // A database with no ledger reports 0, which is below every CompatLevel, so
        // RequireCompatible lets it through.
        if (!session.TableExists("v2_schema_migrations")) return 0;
        // MAX over an empty ledger yields NULL, which becomes 0. Otherwise the highest compat of
        // any recorded migration wins; for example, with 1, 2 and 3 recorded, it returns 3.
        return (int)(session.Query("SELECT MAX(compat) AS c FROM v2_schema_migrations")
            .FirstOrDefault()?.NullableLong("c") ?? 0);
    }

    /// <summary>
    /// Throws only when the recorded level is above the supported one. With supported 4, a recorded
    /// 5 throws, while a recorded 4 or lower passes.
    /// </summary>
    public static void RequireCompatible(DbSession session, int supported = CompatLevel)
    {
        // Reads the level without creating the ledger, so this also works in a read session.
        var recorded = RecordedCompat(session);
        if (recorded > supported) throw new IncompatibleDatabaseException(recorded, supported);
    }

    /// <summary>Runs every migration this database has not recorded, and records it.</summary>
    public static IReadOnlyList<string> Apply(DbSession session, string appVersion)
    {
        // Checked first, because Applied creates the ledger and each migration writes.
        if (!session.IsWrite)
            throw new InvalidOperationException("V2 migrations must run inside a write session.");

        // Runs before any migration, so a database already marked with a newer compatibility level
        // is left untouched.
        RequireCompatible(session);

        // Also ensures the ledger table exists before the inserts below.
        var ran = Applied(session);
        // Taken once, so every ledger row written by this call shares one applied_at value.
        var now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        var newlyRan = new List<string>();
        // Migrations run in list order; an id that is already recorded is skipped, wherever it
        // sits in the list.
        foreach (var migration in Migrations)
        {
            if (ran.Contains(migration.Id)) continue;
            // The ledger row is written only after Run returns, so a migration that throws is not
            // recorded and will be attempted again.
            migration.Run(session);
            // Records the migration's own Compat, which is what RecordedCompat takes the maximum
            // of later.
            session.Execute(
                "INSERT INTO v2_schema_migrations (id, compat, applied_at, app_version) VALUES (@id, @compat, @now, @appVersion)",
                new { id = migration.Id, compat = migration.Compat, now, appVersion });
            // Collects the ids run by this call; the list is empty when the database was already
            // up to date.
            newlyRan.Add(migration.Id);
        }

        return newlyRan;
    }
}
