using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Printing.Receipts;
using QuavaRix.Printing.Settings;

namespace QuavaRix.Printing.Data;

/// <summary>
/// The one way every print path gathers its data: a shop, a bill and a device, each as plain
/// printable data. Kept as a class rather than per-document static helpers so a caller holds
/// one reader for a whole session.
/// </summary>
public sealed class PrintDataReader
{
    /// <summary>
    /// The device printer is asked rather than stored, so a change made while trading is
    /// picked up by the next print.
    /// </summary>
    public PrintDataReader(AgroDatabase database, Func<string>? devicePrinter = null)
    {
        // The reader cannot work without a database, so a null one fails here rather than at the
        // first print.
        _database = database ?? throw new ArgumentNullException(nameof(database));
        // Left null when the device names no printer; Printer then falls back to the stored
        // settings.
        _devicePrinter = devicePrinter;
    }

    private readonly AgroDatabase _database;
    private readonly Func<string>? _devicePrinter;

    /// <summary>The instant every document stamps in, read from the database's clock.</summary>
    public DateTime Now => _database.Clock.LocalNow;

    /// <summary>The shop on its own — statements, and a printer test.</summary>
    public ShopProfile Shop()
    {
        // Settings are read again on every call, so a change saved while trading shows on the next
        // document.
        var shop = ShopProfile.From(new SettingsRepository(_database).GetAll());
        // With only one branch no branch is looked up and the shop prints without branch details;
        // otherwise the session's own branch is used, or none where the context carries none.
        return shop.ForBranch(_database.Read(session =>
            TradingAcrossBranches(session) ? BranchContext.Of(session).Branch is { } branch ? BranchStore.Find(session, branch) : null : null));
    }

    /// <summary>
    /// The shop a document was printed by, taken from the branch its sync writer carries; the
    /// first branch where the row names none.
    /// </summary>
    public ShopProfile ShopFor(long documentId)
    {
        var shop = ShopProfile.From(new SettingsRepository(_database).GetAll());
        // A row whose writer names no branch is credited to branch 1.
        var branch = _database.Read(session =>
            TradingAcrossBranches(session) ? BranchStore.Find(session, WriterRegistry.Read(session).BranchOfRow(documentId) ?? 1L) : null);
        return shop.ForBranch(branch);
    }

    /// <summary>
    /// A shop with a single branch prints no branch details.
    /// </summary>
    private static bool TradingAcrossBranches(DbSession session) => BranchStore.All(session).Count > 1;

    /// <summary>
    /// The stored printer settings, with the device's own thermal printer, where one is named,
    /// taking the place of the stored one.
    /// </summary>
    public PrinterSettings Printer()
    {
        // The stored settings come first; the device's printer only overrides the thermal printer
        // name.
        var settings = PrinterSettings.From(new SettingsRepository(_database).GetAll());
        // Trimmed so a name of only spaces counts as none and the stored printer stays in use.
        var printer = _devicePrinter?.Invoke()?.Trim();
        return string.IsNullOrEmpty(printer) ? settings : settings with { ThermalPrinterName = printer };
    }

    /// <summary>
    /// A sale gathered for printing: the sale itself, plus what its customer has outstanding and
    /// what came back against it. A sale handed in with its lines is printed as it stands;
    /// otherwise it is read again.
    /// </summary>
    public SaleForPrint? Sale(Sale row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var book = new SaleBook(_database);

        // A sale with no lines is taken as a bare reference and read again by the book; one with
        // lines is printed as handed in.
        var sale = row.Items.Count > 0 ? row : book.GetById(row);
        if (sale is null)
        {
            // The sale no longer exists, so there is nothing to print.
            return null;
        }

        // Balances only for a receipt that prints them.
        var balances = SaleReceipt.WantsBalances(sale) ? book.ReceiptBalancesFor(sale) : null;

        // Returns are always looked up here, even where balances are skipped.
        var returns = BillReturns.For(_database, sale);
        return new SaleForPrint(sale, balances) { Returns = returns };
    }

    /// <summary>A customer's statement, rebuilt fresh on every open so it is never cached.</summary>
    public CustomerStatement CustomerStatement(long customerId) =>
        _database.Read(session => LedgerStatements.Customer(session, customerId));

    /// <summary>A supplier's statement, rebuilt fresh on every open so it is never cached.</summary>
    public SupplierStatement SupplierStatement(long supplierId) =>
        _database.Read(session => LedgerStatements.Supplier(session, supplierId));

    /// <summary>
    /// A supplier's items across every invoice, grouped by invoice id.
    /// </summary>
    public IReadOnlyDictionary<long, IReadOnlyList<PurchaseItem>> SupplierItems(long supplierId) =>
        new PurchaseRepository(_database).ItemsForSupplier(supplierId);

    /// <summary>A mandi shop's statement, rebuilt fresh on every open so it is never cached.</summary>
    public ShopStatement ShopStatement(long shopId) =>
        _database.Read(session => LedgerStatements.Shop(session, shopId));

    /// <summary>
    /// A bank account's statement over an optional window.
    /// </summary>
    public BankStatement BankStatement(long accountId, DateTime? from = null, DateTime? to = null) =>
        new BankRepository(_database).Statement(accountId, from, to);

    /// <summary>
    /// The gate pass for a booking, as printable data. Null where the booking does not exist.
    /// </summary>
    public GatePassData? GatePass(long bookingId, Sale liftingSale)
    {
        // The lifting sale supplies both the lines and the pass date, so it cannot be null.
        ArgumentNullException.ThrowIfNull(liftingSale);

        var details = new BookingService(_database).GatePass(bookingId, liftingSale);
        if (details is null)
        {
            // Null from the booking service means the booking does not exist.
            return null;
        }

        var (booking, liftingNumber, lines, receivedBy) = details.Value;
        return new GatePassData(
            booking,
            liftingNumber,
            BookingSlips.Lines(lines, liftingSale),
            receivedBy,
            liftingSale.SaleDateValue ?? Now);
    }
}
