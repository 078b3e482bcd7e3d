using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Audit;
namespace QuavaRix.Domain.Access;

/// <summary>
/// What a user will be allowed to do. Every name is a decision the UI already
/// made, written down once where build 7 repeated it per page:
/// <para>
/// The labels are build 7's, verbatim — <c>Sale.ascx.cs</c>'s two buttons —
/// because these names ship on receipts, reports, and the daily register, and a
/// cashier who knows the old POS should not have to learn new words.
/// </para>
/// </summary>
public enum AppAction
{
    /// <summary>The page itself, plus the nav link.</summary>
    Sell,

    /// <summary>adj.Visible + SaleGivenPrice.Visible — an adjustment column, an optional line field.</summary>
    GiveDiscount,

    /// <summary>SalesHistory.aspx — the page, plus "View details".</summary>
    ViewSaleHistory,

    /// <summary>SalesHistoryGrid "Return" + SaleReturn.aspx — carry signals, cash sign.</summary>
    CreateSaleReturn,

    /// <summary>SalesHistoryGrid "Delete" (CanDeleted = Users.Role == ADMIN_ROLE).</summary>
    DeleteSale,

    /// <summary>Sale.ascx <c>SellWholesaleButton</c> + WholesaleSale.aspx — carton menu, wholesale price.</summary>
    SellWholesale,

    /// <summary>BookingsHistory.aspx — every booking action, including "Sell everything" and "Cancel".</summary>
    ManageBookings,

    /// <summary>
    /// Settle a customer's credit AND pay back what you owe a supplier: the
    /// Recovery and PartyPayment pages. Build 7 gated both actions behind
    /// SalesHistory.aspx's SHOW_RETURNS switch (<c>RecoveryButton.OnClick</c>,
    /// <c>PartyPaymentButton.OnClick</c>); this is that eligibility, named.
    /// </summary>
    ManagePartySettlements,

    /// <summary>ProductsHistory.aspx — the stock list, including the column that shows who adjusts a product.</summary>
    ViewInventory,

    /// <summary>ProductAddEdit.aspx — every product maintenance action.</summary>
    ManageProducts,

    /// <summary>
    /// ProductsHistory.aspx — removing the product from the catalog. Build 7's
    /// delete link is gated on BOTH CanDeleted AND the product having no sale
    /// (ProductSaleDependency.HasSaleAsync).
    /// </summary>
    DeleteProduct,

    /// <summary>ProductsHistory.aspx — the "+/-" link.</summary>
    AdjustStock,

    /// <summary>Purchases.aspx — recording, reviewing, editing, and deleting a purchase are all one action.</summary>
    ManagePurchases,

    /// <summary>Purchases.aspx — deleting a purchase. Gated on CanDeleted AND NoSupplierPayment.</summary>
    DeletePurchase,

    /// <summary>ManageParty.aspx — add / edit / activate / deactivate suppliers. No delete at all.</summary>
    ManageSuppliers,

    /// <summary>ManageParty.aspx — add / edit / activate / deactivate customers. No delete at all.</summary>
    ManageCustomers,

    /// <summary>ManageParty.aspx's Delete link — Users.Role == ADMIN_ROLE, on both tabs.</summary>
    DeleteParty,

    /// <summary>
    /// PartyLedger.aspx — a singular person's running balance, with every
    /// document behind every row: the same figure the party-list grid's
    /// Balance column shows. Build 7 never gated this page's opening — the
    /// shell nav carried the gate; one PC has no nav (ADR-0027), so the page
    /// re-checks it.
    /// </summary>
    ViewLedger,

    /// <summary>Recovery.aspx — receiving a payment against a customer's credit.</summary>
    CollectRecovery,

    /// <summary>Cheques.aspx — recording, settling, and reopening a cheque.</summary>
    ManageCheques,

    /// <summary>Expense.aspx — recording, editing, and deleting a business expense.</summary>
    ManageExpenses,

    /// <summary>Accounts.aspx — the bank and wallet ledger.</summary>
    ManageBankAccounts,

    /// <summary>Reports.aspx — every report, shop-wide.</summary>
    ViewReports,

    /// <summary>CashBook.aspx — the shift's money in AND out paths: the shop's
    /// money-in and money-out journal (select to edit/delete + print a voucher
    /// + print all).</summary>
    ViewDailyRegister,

    /// <summary>Export.aspx — writing the business's data out of QuavaRix.</summary>
    ExportData,

    /// <summary>DBInspector.aspx — the page, which is itself a user SELECT plus Reports.</summary>
    ViewInspector,

    /// <summary>Build 7: BackupAndRestore.aspx is Admin-only (Default.aspx).</summary>
    ManageBackup,

    /// <summary>Replacing the live database is the one thing more destructive than a backup.</summary>
    RestoreBackup,

    /// <summary>ShopSettings.aspx — the register's own settings: its store number and the branch ID every row it writes is stamped with.</summary>
    ManageSettings,

    /// <summary>Users.aspx — adding users and changing roles. Admin-only (Login.aspx.cs UpdateLocalRoles).</summary>
    ManageUsers,

    /// <summary>DAY_CLOSE_PAGE / DayClose.aspx — a shift's handover. Admin and Store Manager.</summary>
    CloseDay,

    /// <summary>Reports.aspx's audit panel: who changed what after the sale.</summary>
    ViewAuditLog,

    /// <summary>
    /// Money-truth figures: profit, COGS, margin, counted stock value, the
    /// idle-money panel — and Excel EXPORT, which would otherwise hand the
    /// same figures out the side door. The cost of goods and everything
    /// derived from it. A cashier sells for a living; a cashier does not
    /// need to know the margin. <c>XlsFinancials</c>: the xlsx export's
    /// financial variable role.
    /// </summary>
    ViewFinancials,

    // The same actions under the names other screens and parts ask for them by; they carry no
    // stored code of their own (see AppActionCodes).
    PosSale = Sell,
    CreatePosCustomer = Sell,
    EditPrice = GiveDiscount,
    ReceivePayment = CollectRecovery,
    RecordExpense = ManageExpenses,
    CustomerEdit = ManageCustomers,
    SupplierEdit = ManageSuppliers,
    StockAdjust = AdjustStock,
    ExportReports = ExportData,
    UploadCloudBackup = ManageBackup,

    /// <summary>No action: what an unknown code stands for. Nothing but an Admin is allowed it.</summary>
    None = -1,
}
