/*
 * Seeds the three built-in roles, and one role for each user role name not yet in the roles table,
 * then rewrites role descriptions that still hold older shipped text. SeedIfEmpty reads the
 * existing role names once into a set of lowercased keys. It inserts only the roles that are
 * missing and writes their permission rows through WriteActions. RefreshPermissions runs seeding
 * and then the description refresh, returning null on success or the error message on failure.
 * Every write goes through LegacySql, so the session must be a write session.
 */
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Legacy;

public static class LegacyRoleSeeding
{
    public const string AdminRole = "Admin";
    public const string StoreManagerRole = "Store Manager";
    public const string CashierRole = "Cashier";
    public const string OrphanDescription = "Found in an older database.";

    public static readonly IReadOnlyList<string> AllActions =
    [
        "sell","giveDiscount","viewSaleHistory","createSaleReturn","deleteSale","sellWholesale","manageBookings",
        "managePartySettlements","viewInventory","manageProducts","deleteProduct","adjustStock","managePurchases",
        "deletePurchase","manageSuppliers","manageCustomers","deleteParty","viewLedger","collectRecovery",
        "manageCheques","manageExpenses","manageBankAccounts","viewReports","viewDailyRegister","exportData",
        "viewInspector","manageBackup","restoreBackup","manageSettings","manageUsers","closeDay","viewAuditLog",
        "viewFinancials",
    ];

    public static readonly IReadOnlyList<string> DefaultCashierActions =
        ["sell","viewSaleHistory","createSaleReturn","viewInventory","manageCustomers","viewLedger","collectRecovery"];

    /// <summary>
    /// The cashier list is spread into the middle, so a store manager holds every cashier action
    /// plus the back-office ones, and editing DefaultCashierActions changes both roles.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultStoreManagerActions =
        ["sellWholesale","manageBookings","managePartySettlements",.. DefaultCashierActions,
        "giveDiscount","deleteSale","manageProducts","deleteProduct","adjustStock","managePurchases",
        "deletePurchase","manageSuppliers","manageExpenses","closeDay","viewReports","viewDailyRegister",
        "manageCheques","exportData","viewInspector","manageBackup"];

    /// <summary>
    /// Each pair is (old text, new text): any role whose description exactly equals the key is
    /// rewritten to the value, and orphan roles pick up OrphanDescription.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> ShippedDescriptionUpdates =
    [
        new("Sab kuch kar sakta hai. Yeh role tabdeel nahi hota.", "Can do everything. This role cannot be changed."),
        new("Stock, kharid aur back office. Staff accounts nahi.", "Stock, buying and the back office. Not staff accounts."),
        new("Counter chalata hai — bill, vasooli aur khata dekhna.", "Runs the counter — billing, recovery and viewing the ledger."),
        new("Purane database se mila role.", OrphanDescription),
    ];

    public static void SeedIfEmpty(DbSession session)
    {
        // Names are lowercased before the ordinal set is built, so "Cashier" and "cashier" count
        // as one role; a NULL name aborts the whole seeding with LegacySchemaException.
        HashSet<string> have = LegacySql.Query(session, "SELECT name FROM roles")
            .Select(r => Lower(Dart.AsString(r, "name") ?? throw new LegacySchemaException("A role has no name.", "roles")))
            .ToHashSet(StringComparer.Ordinal);

        void Ensure(string name, string description, IReadOnlyList<string> actions, bool system)
        {
            // An existing role is matched by lowercased name only and keeps its own description
            // and permissions.
            if (have.Contains(Lower(name))) return;
            long id = LegacySql.Insert(session, "roles",
            [
                new("name", name), new("description", description), new("is_builtin", 1L),
                new("is_system", system ? 1L : 0L), new("created_at", LegacySql.Now(session)),
            ]);
            WriteActions(session, id, actions);
        }

        // The empty list means the admin role gets no permission rows; it is the only role seeded
        // with is_system set.
        Ensure(AdminRole, "Can do everything. This role cannot be changed.", [], true);
        Ensure(StoreManagerRole, "Stock, buying and the back office. Not staff accounts.", DefaultStoreManagerActions, false);
        Ensure(CashierRole, "Runs the counter — billing, recovery and viewing the ledger.", DefaultCashierActions, false);

        // GROUP BY merges exact duplicates, and ordering by the smallest user id handles names in
        // the order they first appear, so the earliest spelling wins when two spellings lower to
        // the same key.
        foreach (Dictionary<string, object?> row in LegacySql.Query(session,
            "SELECT role FROM users WHERE role IS NOT NULL AND TRIM(role) != '' GROUP BY role ORDER BY MIN(id) NULLS FIRST"))
        {
            string name = Dart.Trim(Dart.AsString(row, "role") ?? throw new LegacySchemaException("A user role is NULL.", "roles"));
            string key = Lower(name);
            // Ensure never adds to have, so without the direct built-in checks a user role spelled
            // like a freshly inserted built-in would become a second role.
            if (have.Contains(key) || key == Lower(AdminRole) || key == Lower(StoreManagerRole) || key == Lower(CashierRole)) continue;
            long id = LegacySql.Insert(session, "roles",
            [
                new("name", name), new("description", OrphanDescription), new("is_builtin", 0L),
                new("is_system", 0L), new("created_at", LegacySql.Now(session)),
            ]);
            // Orphan roles are not built-in and receive the default cashier permissions.
            WriteActions(session, id, DefaultCashierActions);
            // Recording the key makes later spellings such as "CLERK" after "Clerk" skip.
            have.Add(key);
        }
    }

    public static IReadOnlyList<string> RefreshBuiltinDescriptions(DbSession session)
    {
        LegacyJournal journal = new();
        // A SqliteException stops the remaining updates and becomes a warning, unless SQLite has
        // dropped the transaction, in which case Try throws instead.
        LegacySql.Try(session, journal, "refreshBuiltinDescriptions", () =>
        {
            foreach (var (from, to) in ShippedDescriptionUpdates)
                LegacySql.Update(session, "roles", [new("description", to)], "description = @w0", from);
        });
        return journal.Warnings;
    }

    public static string? RefreshPermissions(DbSession session)
    {
        // Seeding runs first, so roles it inserts already carry current text. A
        // LegacySchemaException thrown inside the SqliteException handler is not caught by the
        // sibling clause and propagates.
        try { SeedIfEmpty(session); RefreshBuiltinDescriptions(session); return null; }
        catch (SqliteException error) { LegacySql.EnsureTransactionAlive(session, "refreshPermissions", error); return error.Message; }
        catch (LegacySchemaException error) { return error.Message; }
    }

    /// <summary>
    /// Inserts one row per action with no duplicate check, so it is meant for newly created roles
    /// only.
    /// </summary>
    private static void WriteActions(DbSession session, long roleId, IReadOnlyList<string> actions)
    {
        foreach (string action in actions)
            LegacySql.Insert(session, "role_permissions", [new("role_id", roleId), new("action", action)]);
    }

    /// <summary>
    /// Invariant-culture lowercasing keeps the keys the same whatever the machine's culture is.
    /// </summary>
    private static string Lower(string value) => value.ToLowerInvariant();
}
