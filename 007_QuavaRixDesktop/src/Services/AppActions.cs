namespace QuavaRix.Desktop.Services;

/// <summary>
/// The named authorization boundaries: one module declares the sensitive actions, and
/// every caller — page, command, report export — consults that same catalogue instead of
/// spelling action ids by hand.
/// </summary>
public static class AppActions
{
    // --- Sales -----------------------------------------------------------------------
    /// <summary>Counter sales.</summary>
    public const string Sell = "sell";

    /// <summary>Discounts on counter sales.</summary>
    public const string GiveDiscount = "giveDiscount";

    /// <summary>Sale history.</summary>
    public const string ViewSaleHistory = "viewSaleHistory";

    /// <summary>Sales returns from the original invoice.</summary>
    public const string CreateSaleReturn = "createSaleReturn";

    /// <summary>Deleting a bill in sale history.</summary>
    public const string DeleteSale = "deleteSale";

    // --- Bookings --------------------------------------------------------------------
    /// <summary>Wholesale sales.</summary>
    public const string SellWholesale = "sellWholesale";

    /// <summary>Bookings.</summary>
    public const string ManageBookings = "manageBookings";

    /// <summary>Party settlements: recoveries and payments.</summary>
    public const string ManagePartySettlements = "managePartySettlements";

    // --- Products and stock ----------------------------------------------------------
    /// <summary>The stock page and its reports; stock adjustment stays on
    /// <see cref="AdjustStock"/>.</summary>
    public const string ViewInventory = "viewInventory";

    /// <summary>Adding and editing products.</summary>
    public const string ManageProducts = "manageProducts";

    /// <summary>Deleting a product.</summary>
    public const string DeleteProduct = "deleteProduct";

    /// <summary>Stock adjustment.</summary>
    public const string AdjustStock = "adjustStock";

    // --- Purchases -------------------------------------------------------------------
    /// <summary>Purchases.</summary>
    public const string ManagePurchases = "managePurchases";

    /// <summary>Deleting a purchase.</summary>
    public const string DeletePurchase = "deletePurchase";

    // --- Parties: suppliers ----------------------------------------------------------
    /// <summary>Add / edit / active-toggle supplier accounts.</summary>
    public const string ManageSuppliers = "manageSuppliers";

    // --- Parties: customers ----------------------------------------------------------
    /// <summary>Add / edit / active-toggle customer accounts.</summary>
    public const string ManageCustomers = "manageCustomers";

    /// <summary>Deleting parties and their linked histories.</summary>
    public const string DeleteParty = "deleteParty";

    /// <summary>The general ledger.</summary>
    public const string ViewLedger = "viewLedger";

    /// <summary>Customer recovery.</summary>
    public const string CollectRecovery = "collectRecovery";

    // --- Money: cheques and expenses -------------------------------------------------
    /// <summary>Cheque management.</summary>
    public const string ManageCheques = "manageCheques";

    /// <summary>Expenses.</summary>
    public const string ManageExpenses = "manageExpenses";

    // --- Money: bank ledgers ---------------------------------------------------------
    /// <summary>Bank accounts and their ledgers.</summary>
    public const string ManageBankAccounts = "manageBankAccounts";

    // --- Daily operations ------------------------------------------------------------
    /// <summary>Reports.</summary>
    public const string ViewReports = "viewReports";

    /// <summary>The single-day register.</summary>
    public const string ViewDailyRegister = "viewDailyRegister";

    // --- Administration tools --------------------------------------------------------
    /// <summary>Exporting data.</summary>
    public const string ExportData = "exportData";

    /// <summary>The entity inspector; sensitive categories also need
    /// <see cref="ViewFinancials"/>.</summary>
    public const string ViewInspector = "viewInspector";

    /// <summary>Creating backups.</summary>
    public const string ManageBackup = "manageBackup";

    /// <summary>Restoring a backup replaces every value; see also
    /// <see cref="SignedInUser.IsAdmin"/>.</summary>
    public const string RestoreBackup = "restoreBackup";

    /// <summary>Settings.</summary>
    public const string ManageSettings = "manageSettings";

    // --- Administration: users, days and audit ---------------------------------------
    /// <summary>User administration: the user records, their defaults and their
    /// per-user restrictions.</summary>
    public const string ManageUsers = "manageUsers";

    /// <summary>Closing the day.</summary>
    public const string CloseDay = "closeDay";

    /// <summary>The audit log and its export.</summary>
    public const string ViewAuditLog = "viewAuditLog";

    /// <summary>Cash/cheque sum columns on the daily register and the reports.</summary>
    public const string ViewFinancials = "viewFinancials";

    /// <summary>The default cashier set: sell at the counter and look up the things the
    /// cashier may already use — no edit forms, no users.</summary>
    public static readonly IReadOnlySet<string> DefaultCashier = new HashSet<string>(StringComparer.Ordinal)
    {
        Sell,
        ViewSaleHistory,
        CreateSaleReturn,
        ViewInventory,
        ManageCustomers,
        ViewLedger,
        CollectRecovery,
    };

    /// <summary>The default store manager set: the cashier set plus the office work the
    /// manager may do — wholesale sales, bookings, products, purchases, expenses, reports
    /// and backups.</summary>
    public static readonly IReadOnlySet<string> DefaultStoreManager = new HashSet<string>(
        DefaultCashier, StringComparer.Ordinal)
    {
        SellWholesale,
        ManageBookings,
        ManagePartySettlements,
        GiveDiscount,
        DeleteSale,
        ManageProducts,
        DeleteProduct,
        AdjustStock,
        ManagePurchases,
        DeletePurchase,
        ManageSuppliers,
        ManageExpenses,
        CloseDay,
        ViewReports,
        ViewDailyRegister,
        ManageCheques,
        ExportData,
        ViewInspector,
        ManageBackup,
    };
}
