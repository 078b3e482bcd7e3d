using QuavaRix.Domain.Purchases;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>One row in the purchases list: the purchase plus the display texts the screen needs.</summary>
public sealed class PurchaseRow
{
    /// <summary>
    /// Fixed when the row is built, so a purchase with no date shows the same time on every redraw
    /// of this row.
    /// </summary>
    private readonly DateTime _now;

    public PurchaseRow(Purchase purchase, DateTime now, bool canDelete)
    {
        _now = now;
        Purchase = purchase;
        CanDelete = canDelete;
    }

    public Purchase Purchase { get; }

    public long Id => Purchase.Id;

    public string InvoiceNumber => Purchase.InvoiceNumber;

    /// <summary>The supplier's own bill number, when it gave one.</summary>
    public string? BillText =>
        Core.DartText.IsBlank(Purchase.SupplierInvoiceNo) ? null : "Bill: " + Core.DartText.Trim(Purchase.SupplierInvoiceNo);

    /// <summary>Shown for every payment mode except a plain cash purchase.</summary>
    public string? ModeText => Purchase.PaymentMode == "Cash" ? null : Purchase.PaymentMode;

    /// <summary>
    /// An em dash stands in when the purchase carries no supplier name, so the cell is never blank.
    /// </summary>
    public string SupplierName => Purchase.SupplierName ?? "—";

    /// <summary>The purchase's date as the model gives it
    /// (<see cref="Purchase.PurchaseDateValue"/>), else the row's current time.</summary>
    public string DateText => Support.Fmt.Date(Purchase.PurchaseDateValue ?? _now);

    public string TotalText => Support.Fmt.Money(Purchase.Total);

    public string PaidText => Support.Fmt.Money(Purchase.PaidAmount);

    /// <summary>
    /// Only a positive amount counts; zero or a negative paid amount hides the paid text.
    /// </summary>
    public bool HasPaid => Purchase.PaidAmount > 0;

    public string BalanceText => Support.Fmt.Money(Purchase.Balance);

    /// <summary>
    /// A zero or negative balance counts as settled and hides the balance text.
    /// </summary>
    public bool HasBalance => Purchase.Balance > 0;

    public bool IsOrdered => Purchase.IsOrdered;

    /// <summary>The list's status badge.</summary>
    public string Badge => PurchaseQueries.Badge(Purchase);

    /// <summary>The badge's chip tone.</summary>
    public string BadgeTone => Badge switch
    {
        "Booked" => "info",
        "Partial" => "warning",
        _ => "success",
    };

    /// <summary>A small glyph that says the badge's state at a glance, alongside the word.</summary>
    public string BadgeIcon => Badge switch
    {
        "Booked" => "bookmark",
        "Partial" => "hourglass",
        _ => "circle-check",
    };

    /// <summary>Whether the row's "Mark delivered" action is on offer — the rule lives in the model.</summary>
    public bool CanConfirm => PurchaseQueries.RowActions(Purchase).CanComplete;

    /// <summary>Whether the row's "Return" action is on offer — the rule lives in the model.</summary>
    public bool CanReturn => PurchaseQueries.RowActions(Purchase).CanPayBalance;

    /// <summary>
    /// Decided by whoever builds the row and passed in, unlike confirm and return, which the model
    /// works out from the purchase.
    /// </summary>
    public bool CanDelete { get; }
}

/// <summary>A clickable status-chip filter.</summary>
public sealed partial class StatusChip : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The toolkit generates the public IsSelected property from this field and raises change
    /// notice on it.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isSelected;

    public StatusChip(string label) => Label = label;

    public string Label { get; }

    /// <summary>
    /// Any label other than the three filter constants, such as an all-purchases chip, gets the
    /// brand tone.
    /// </summary>
    public string Tone => Label switch
    {
        PurchaseListFilter.Ordered => "info",
        "Partial" => "warning",
        PurchaseListFilter.Completed => "success",
        _ => "brand",
    };
}

/// <summary>
/// Everything the purchase screens need from the shop's data — the whole list, one purchase, a
/// new purchase's number, recording one, confirming a delivery, deleting.
///
/// Suppliers and products are searched through their own repositories; the default payment
/// account comes from the account posting rule; the supplier return is recorded through its service.
///
/// The database is reached through the delegate at each read, since it may not be open yet.
/// </summary>
public sealed class PurchasesBackend
{
    public const string NotOpenMessage =
        "The shop's data is not open yet, so purchases cannot be shown. Close QuavaRix and open it again.";

    /// <summary>
    /// Called on every read rather than once, so a database opened after construction is picked up
    /// and a closed one is noticed.
    /// </summary>
    private readonly Func<Data.AgroDatabase?> _database;

    public PurchasesBackend(Func<Data.AgroDatabase?> database) => _database = database;

    /// <summary>
    /// For callers that already hold an open database; the delegate then never returns null.
    /// </summary>
    public static PurchasesBackend Over(Data.AgroDatabase database) => new(() => database);

    /// <summary>
    /// Every member below goes through here, so each throws InvalidOperationException with the
    /// not-open message while no database is open.
    /// </summary>
    private Data.AgroDatabase Db =>
        _database() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>
    /// Taken from the database's clock, not the system clock, so rows and dates follow whatever
    /// clock that database carries.
    /// </summary>
    public DateTime Now => Db.Clock.LocalNow;

    public DateOnly Today => DateOnly.FromDateTime(Now);

    public Domain.Settings.ShopSettings Settings() => new Domain.Settings.SettingsRepository(Db).Load();

    /// <summary>Every purchase — optionally between two dates.</summary>
    public IReadOnlyList<Purchase> Purchases(DateTime? from = null, DateTime? to = null) =>
        new PurchaseRepository(Db).GetAll(supplierId: null, from, to);

    /// <summary>
    /// Each call builds a fresh repository or service over the current database, so nothing is
    /// cached between calls.
    /// </summary>
    public Purchase Purchase(long id) => new PurchaseRepository(Db).GetById(id);

    /// <summary>The number the next recorded purchase would carry.</summary>
    public string NewInvoiceNumber() => new PurchaseService(Db).NewInvoiceNumber();

    public PurchaseRecorded Record(Services.SignedInUser user, PurchaseForm form) =>
        new PurchaseService(Db).Record(Actor(user), form);

    public bool ConfirmDelivery(Services.SignedInUser user, long purchaseId) =>
        new PurchaseService(Db).ConfirmDelivery(Actor(user), purchaseId);

    public bool Delete(Services.SignedInUser user, long purchaseId) =>
        new PurchaseService(Db).Delete(Actor(user), purchaseId);

    /// <summary>Supplier autocomplete — search matches, or the active list when nothing is typed.</summary>
    public IReadOnlyList<Domain.Parties.Supplier> Suppliers(string query) => query.Length == 0
        ? new Domain.Parties.SupplierRepository(Db).GetAll(activeOnly: true)
        : new Domain.Parties.SupplierRepository(Db).Search(query);

    public Domain.Parties.Supplier Supplier(long id) => new Domain.Parties.SupplierRepository(Db).GetById(id);

    /// <summary>Every active shop.</summary>
    public IReadOnlyList<Domain.Parties.Shop> Shops() => new Domain.Parties.ShopRepository(Db).GetAll(activeOnly: true);

    /// <summary>The supplier a shop's stock is ordered from.</summary>
    public Domain.Parties.Supplier? SupplierForShop(Services.SignedInUser user, long shopId) =>
        new PurchaseService(Db).SupplierForShop(Actor(user), shopId);

    /// <summary>Product autocomplete — search matches on the trimmed text.</summary>
    public IReadOnlyList<Domain.Catalog.Product> SearchProducts(string query)
    {
        // A query of only spaces trims to empty and returns no products without touching the
        // database.
        var text = query.Trim();
        return text.Length == 0 ? Array.Empty<Domain.Catalog.Product>() : new Domain.Catalog.ProductRepository(Db).Search(text);
    }

    public Domain.Catalog.Product? Product(long id) => new Domain.Catalog.ProductRepository(Db).GetById(id);

    public IReadOnlyList<Domain.Banking.BankAccount> Accounts() => new Domain.Banking.BankRepository(Db).GetAccounts(activeOnly: true);

    public Domain.Banking.BankAccount? Account(long id) => new Domain.Banking.BankRepository(Db).GetAccount(id);

    /// <summary>The shop's default account for a payment method.</summary>
    public long? DefaultAccountFor(string method) =>
        Db.Read(session => Domain.Banking.AccountPosting.DefaultAccountFor(session, method));

    public IReadOnlyList<ReturnableLine> Returnable(long purchaseId) =>
        new PurchaseReturnService(Db).Returnable(purchaseId);

    public long RecordReturn(Services.SignedInUser user, long purchaseId,
        IReadOnlyDictionary<long, decimal> quantities, string reason) =>
        new PurchaseReturnService(Db).Record(Actor(user), purchaseId, quantities, reason);

    public IReadOnlyList<PurchaseReturn> Returns(long purchaseId) =>
        new PurchaseReturnRepository(Db).GetAll(purchaseId);

    public bool CancelReturn(Services.SignedInUser user, long returnId) =>
        new PurchaseReturnService(Db).Cancel(Actor(user), returnId);

    /// <summary>
    /// Shared by every write and supplier lookup here, so the signed-in user's account and
    /// permissions reach the service the same way.
    /// </summary>
    internal static Domain.Parties.PartyActor Actor(Services.SignedInUser user)
    {
        var (account, permissions) = Sales.DomainUser.From(user);
        return new Domain.Parties.PartyActor(account, permissions);
    }
}
