using System.Security.Cryptography;
using System.Text;
using QuavaRix.Core;

namespace QuavaRix.Data.Legacy;

/// <summary>
/// The schema as this shop's database actually has it: the concatenation of
/// DbSchema.sql, DbSchema2.sql, DbSchema3.sql and the recovery-promises DDL, in
/// that order, over a cleanly migrated file.
///
/// These exact statements, in this exact order, define what files already exist in
/// the field. Do not reformat, rename, or add indexes "while you are here": every
/// one of those changes what a future build adopts or recreates on a non-empty
/// file, and user_version is the only thing that distinguishes a cleanly migrated
/// file from this shape (Server.md §35.1).
/// </summary>
public static class LegacyBaseline
{
    /// <summary>user_version of a cleanly migrated single-counter database (Server.md §3).</summary>
    public const int SchemaVersion = 23;

    /// <summary>user_version of a cleanly migrated multi-counter database (Server.md §34).</summary>
    public const int MultiCounterSchemaVersion = 24;

    /// <summary>The seed admin password.</summary>
    public const string DefaultAdminPassword = "admin123";

    /// <summary>Hex SHA-256 of <paramref name="plain"/> (ADR-009).</summary>
    public static string HashPassword(string plain) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(plain)));

    /// <summary>Cleanly migrated single-counter baseline.</summary>
    public static void Create(DbSession session) => Create(session, LegacyLineage.SingleCounter);

    /// <summary>Cleanly migrated baseline of the given counter lineage.</summary>
    public static void Create(DbSession session, LegacyLineage lineage)
    {
        // A throwaway journal: callers of this overload get no record of the steps taken.
        var journal = new LegacyJournal();
        Create(session, journal, lineage);
    }

    /// <summary>
    /// Cleanly migrated baseline: an empty file is created to exactly the shape a database
    /// reaches once the body has been walked end to end (Server.md §8.11, §34).
    /// </summary>
    internal static void Create(DbSession session, LegacyJournal journal,
        LegacyLineage lineage = LegacyLineage.SingleCounter)
    {
        // Any existing table at all aborts the build, so the baseline never lands on top of a
        // partial or foreign schema. The check runs inside the caller's transaction.
        if (SchemaInfo.Tables(session.Connection, session.Transaction).Count > 0)
        {
            throw new InvalidOperationException(
                "The legacy baseline can only be created in an empty database.");
        }

        // Recorded before any DDL runs, so the journal names this step even if a later statement
        // throws.
        journal.Step("create");
        CreateTables(session);
        // Seeding needs the tables, and it runs before the open repairs, so the repairs see the
        // same seeded rows a migrated file holds.
        InsertDefaultData(session);
        // The open repairs run on a new file too, so it ends in the shape a
        // migrated one does.
        LegacyOpenRepairs.Run(session, journal, lineage);

        LegacySql.Execute(session, $"PRAGMA user_version = {LegacyLineages.BaselineVersion(lineage)}");
    }

    /// <summary>
    /// The schema in the order a migrated database acquires it (Server.md §35.1).
    /// </summary>
    internal static void CreateTables(DbSession session)
    {
        // Execution order becomes the rowid order of sqlite_master. The snapshot writer reads its
        // schema section back in that order, so reordering CreateOrder changes snapshot bytes as
        // well as the file.
        foreach (var ddl in CreateOrder)
            LegacySql.Execute(session, ddl);
    }

    /// <summary>Seed rows exactly as a migrated file holds them (Server.md §35.1).</summary>
    internal static void InsertDefaultData(DbSession session)
    {
        // Seed admin, then one row per category and per setting. The ids are written
        // out rather than generated, so an empty file and a migrated one hold the
        // same rows.
        LegacySql.Insert(session, "users", new FixedList<KeyValuePair<string, object?>>(new[]
        {
            new KeyValuePair<string, object?>("id", 1L),
            new KeyValuePair<string, object?>("name", "Admin"),
            new KeyValuePair<string, object?>("username", "admin"),
            new KeyValuePair<string, object?>("password", HashPassword(DefaultAdminPassword)),
            new KeyValuePair<string, object?>("role", "Admin"),
            new KeyValuePair<string, object?>("is_active", 1L),
            new KeyValuePair<string, object?>("created_at", LegacySql.Now(session)),
        }));

        // Ids follow list position from 1: "Pesticide" gets id 1 and "Other" gets id 11.
        // Reordering or inserting an entry renumbers every category after it.
        for (int i = 0; i < DefaultCategories.Count; i++)
        {
            LegacySql.Insert(session, "categories", new FixedList<KeyValuePair<string, object?>>(new[]
            {
                new KeyValuePair<string, object?>("id", (long)(i + 1)),
                new KeyValuePair<string, object?>("name", DefaultCategories[i]),
                new KeyValuePair<string, object?>("created_at", LegacySql.Now(session)),
            }));
        }

        // Every setting gets a row, empty ones included: shop_phone is stored as "" rather than
        // left out. That gives twenty rows in declared order.
        foreach (var (key, value) in DefaultSettings)
        {
            LegacySql.Insert(session, "settings", new FixedList<KeyValuePair<string, object?>>(new[]
            {
                new KeyValuePair<string, object?>("key", key),
                new KeyValuePair<string, object?>("value", value),
            }));
        }
    }

    /// <summary>
    /// The tables in the order a new shop's file acquires them (ADR-009).
    /// </summary>
    public static readonly IReadOnlyList<string> CreateOrder = new FixedList<string>(new[]
    {
        LegacyDdl.CreateUsers,
        LegacyDdl.CreateRoles,
        LegacyDdl.CreateRolePermissions,
        LegacyDdl.CreateBookings,
        LegacyDdl.CreateBookingItems,
        LegacyDdl.CreateBookingLiftings,
        LegacyDdl.CreatePartySettlements,
        LegacyDdl.CreateCategories,
        LegacyDdl.CreateProducts,
        LegacyDdl.CreateProductBatches,
        LegacyDdl.CreateSuppliers,
        LegacyDdl.CreateCustomers,
        LegacyDdl.CreatePurchases,
        LegacyDdl.CreatePurchaseItems,
        LegacyDdl.CreateSales,
        LegacyDdl.CreateSaleItems,
        LegacyDdl.CreateShops,
        LegacyDdl.CreateWholesaleSales,
        LegacyDdl.CreateWholesaleSaleItems,
        LegacyDdl.CreateLedgers,
        LegacyDdl.CreateSupplierNotes,
        LegacyDdl.CreateStockMovements,
        LegacyDdl.CreateExpenses,
        LegacyDdl.CreateSettings,
        LegacyDdl.CreateParkedSales,
        LegacyDdl.CreateBankAccounts,
        LegacyDdl.CreateBankTransactions,
        LegacyDdl.CreateCheques,
        LegacyDdl.CreateDailyKhata,
        LegacyDdl.CreateSupplierPayments,
        LegacyDdl.CreatePurchaseReturns,
        LegacyDdl.CreatePurchaseReturnItems,
        LegacyDdl.CreateSaleReturns,
        LegacyDdl.CreateSaleReturnItems,
        LegacyDdl.CreateWholesaleReturns,
        LegacyDdl.CreateWholesaleReturnItems,
        LegacyDdl.CreateRecoveryPromises,
        LegacyDdl.CreateCreditScoreResets,
    });

    /// <summary>Seed categories, in order (ADR-009). Which appear is part of
    /// what an empty database holds (Server.md §35.1).</summary>
    public static readonly IReadOnlyList<string> DefaultCategories = new FixedList<string>(new[]
    {
        "Pesticide", "Fertilizer", "Seeds", "Herbicide", "Fungicide",
        "Insecticide", "Plant Growth Regulator", "Agricultural Tools",
        "Machine Parts", "Spray Machines", "Other",
    });

    /// <summary>Seed settings, in order (ADR-009). Declared order shows in settings_json
    /// (Server.md §8.13), so it is fixed (Server.md §35.1).</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> DefaultSettings = new FixedList<KeyValuePair<string, string>>(new[]
    {
        new KeyValuePair<string, string>("shop_name", "My Agriculture Shop"),
        new KeyValuePair<string, string>("shop_phone", ""),
        new KeyValuePair<string, string>("shop_phone2", ""),
        new KeyValuePair<string, string>("shop_address", ""),
        new KeyValuePair<string, string>("shop_city", ""),
        new KeyValuePair<string, string>("shop_ntn", ""),
        new KeyValuePair<string, string>("owner_name", ""),
        new KeyValuePair<string, string>("shop_email", ""),
        new KeyValuePair<string, string>("currency_symbol", "Rs."),
        new KeyValuePair<string, string>("low_stock_threshold", "10"),
        new KeyValuePair<string, string>("expiry_alert_days", "30"),
        new KeyValuePair<string, string>("tax_percent", "0"),
        new KeyValuePair<string, string>("invoice_prefix", "INV"),
        new KeyValuePair<string, string>("invoice_next_seq", "1"),
        new KeyValuePair<string, string>("invoice_footer", "Thank you for your business!"),
        new KeyValuePair<string, string>("thermal_printer_name", ""),
        new KeyValuePair<string, string>("auto_backup", "true"),
        new KeyValuePair<string, string>("backup_path", ""),
        new KeyValuePair<string, string>("auto_print_receipt", "false"),
        new KeyValuePair<string, string>("dealer_license_no", ""),
    });
}
