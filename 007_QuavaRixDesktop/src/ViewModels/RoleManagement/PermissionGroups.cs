/*
 * Supplies the role editor with six fixed headings of rights, plus the words and the optional hint
 * shown beside each right's tick. The grouped list is built once and shared by every caller. Label
 * and Hint are plain lookups with no state, so the editor may call them in any order and as often
 * as it likes.
 */
using QuavaRix.Domain.Access;

namespace QuavaRix.Desktop.ViewModels.RoleManagement;

/// <summary>One heading of the role editor and the rights ticked under it.</summary>
public sealed record PermissionGroup(string Title, IReadOnlyList<AppAction> Actions);

/// <summary>The role editor's rights, grouped as the shop works, each with the words shown beside its tick.</summary>
public static class PermissionGroups
{
    /// <summary>
    /// Headings and the rights under them appear in the order written here. The six groups list 33
    /// rights in all, no right sits under two headings, and each of them has its own case in Label.
    /// </summary>
    public static IReadOnlyList<PermissionGroup> All { get; } =
    [
        new("Selling", [AppAction.Sell, AppAction.GiveDiscount, AppAction.SellWholesale, AppAction.ViewSaleHistory,
            AppAction.CreateSaleReturn, AppAction.DeleteSale, AppAction.ManageBookings]),
        new("Stock", [AppAction.ViewInventory, AppAction.ManageProducts, AppAction.DeleteProduct, AppAction.AdjustStock]),
        new("Purchases", [AppAction.ManagePurchases, AppAction.DeletePurchase, AppAction.ManageSuppliers]),
        new("Customers & Money", [AppAction.ManageCustomers, AppAction.DeleteParty, AppAction.ViewLedger,
            AppAction.ManagePartySettlements, AppAction.CollectRecovery, AppAction.ManageCheques, AppAction.ManageExpenses,
            AppAction.ManageBankAccounts, AppAction.ViewDailyRegister, AppAction.CloseDay]),
        new("Reports", [AppAction.ViewReports, AppAction.ViewFinancials, AppAction.ViewInspector, AppAction.ViewAuditLog,
            AppAction.ExportData]),
        new("Administration", [AppAction.ManageSettings, AppAction.ManageUsers, AppAction.ManageBackup, AppAction.RestoreBackup]),
    ];

    /// <summary>
    /// Some wordings differ from the enum names, such as CreateSaleReturn as "Take returns" and
    /// ViewAuditLog as "View change history". Any value without a case falls back to its enum
    /// member name, so it still gets a readable label rather than an empty one.
    /// </summary>
    public static string Label(AppAction action) => action switch
    {
        AppAction.Sell => "Sell",
        AppAction.GiveDiscount => "Give discount",
        AppAction.ViewSaleHistory => "View sale history",
        AppAction.CreateSaleReturn => "Take returns",
        AppAction.DeleteSale => "Delete sales",
        AppAction.SellWholesale => "Sell wholesale",
        AppAction.ManageBookings => "Manage bookings",
        AppAction.ManagePartySettlements => "Settle with customers & suppliers",
        AppAction.ViewInventory => "View inventory",
        AppAction.ManageProducts => "Manage products",
        AppAction.DeleteProduct => "Delete products",
        AppAction.AdjustStock => "Adjust stock",
        AppAction.ManagePurchases => "Manage purchases",
        AppAction.DeletePurchase => "Delete purchases",
        AppAction.ManageSuppliers => "Manage suppliers",
        AppAction.ManageCustomers => "Manage customers",
        AppAction.DeleteParty => "Delete customers & suppliers",
        AppAction.ViewLedger => "View ledgers",
        AppAction.CollectRecovery => "Collect recovery",
        AppAction.ManageCheques => "Manage cheques",
        AppAction.ManageExpenses => "Manage expenses",
        AppAction.ManageBankAccounts => "Manage banks & wallets",
        AppAction.ViewReports => "View reports",
        AppAction.ViewDailyRegister => "View daily register",
        AppAction.ExportData => "Export data",
        AppAction.ViewInspector => "Use the inspector",
        AppAction.ManageBackup => "Manage backups",
        AppAction.RestoreBackup => "Restore a backup",
        AppAction.ManageSettings => "Manage settings",
        AppAction.ManageUsers => "Manage users",
        AppAction.CloseDay => "Close the day",
        AppAction.ViewAuditLog => "View change history",
        AppAction.ViewFinancials => "See profit & cost",
        _ => action.ToString(),
    };

    /// <summary>
    /// Only 14 rights carry a hint; every other right gets string.Empty, never null. The hints for
    /// DeleteProduct and DeletePurchase only state their limit in words; nothing in this lookup
    /// enforces it.
    /// </summary>
    public static string Hint(AppAction action) => action switch
    {
        AppAction.Sell => "The POS page",
        AppAction.GiveDiscount => "Change a line's price or give an adjustment",
        AppAction.DeleteSale => "Remove a sale from the history",
        AppAction.ManagePartySettlements => "Recovery and supplier payments",
        AppAction.DeleteProduct => "Only products never sold",
        AppAction.DeletePurchase => "Only purchases with no supplier payment",
        AppAction.DeleteParty => "Remove a customer or supplier",
        AppAction.ManageBankAccounts => "The bank and wallet ledger",
        AppAction.ViewDailyRegister => "The day's money in and out",
        AppAction.ExportData => "Write the shop's data out of QuavaRix",
        AppAction.RestoreBackup => "Replace the live data with a backup",
        AppAction.CloseDay => "Count the drawer and hand over the shift",
        AppAction.ViewAuditLog => "Who changed what after the sale",
        AppAction.ViewFinancials => "Profit, cost of goods, margin and Excel export",
        _ => string.Empty,
    };
}
