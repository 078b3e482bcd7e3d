/*
 * Gives the wholesale screens one entry point to the shop database, which is supplied lazily
 * through a delegate and looked up again on every call. Catalogue and bank-account lookups go to a
 * PosBackend that shares the same delegate. Shop and supplier calls build fresh repositories.
 * Writes turn the signed-in user into an account and permissions through DomainUser.From, hand
 * them to a repository or to WholesaleService or ShopKhataService, and then read the saved shop
 * back. Every call except IsOpen and ShowsCancel throws the not-open message when the delegate
 * returns null.
 */
using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;
using QuavaRix.Domain.Wholesale;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>
/// Holds no data of its own apart from the delegate and the catalogue backend, so one instance can
/// be created before the database opens.
/// </summary>
public sealed class WholesaleBackend
{
    /// <summary>
    /// This is the text of the InvalidOperationException that Db throws, so it is the message a
    /// user sees when a screen calls in too early.
    /// </summary>
    public const string NotOpenMessage =
        "The shop's data is not open yet, so the wholesale screens cannot start. Close QuavaRix and open it again.";

    /// <summary>
    /// Called on every access rather than captured once, so an instance built before the database
    /// opens starts working as soon as it opens.
    /// </summary>
    private readonly Func<AgroDatabase?> database;
    private readonly PosBackend catalogue;

    public WholesaleBackend(Func<AgroDatabase?> database)
    {
        this.database = database;
        // The catalogue gets the delegate itself rather than its current value, so both backends
        // resolve the same database at call time.
        catalogue = new PosBackend(database);
    }

    /// <summary>A backend over a database that is already open.</summary>
    public static WholesaleBackend Over(AgroDatabase database) => new(() => database);

    /// <summary>
    /// Each use calls the delegate again, so a method that needs several repositories should read
    /// this property once and reuse the result.
    /// </summary>
    private AgroDatabase Db => database() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>
    /// Lets a screen check for an open database without triggering the exception that Db throws.
    /// </summary>
    public bool IsOpen => database() is not null;

    /// <summary>
    /// Takes the time from the database clock, not the machine clock, so dates follow whatever
    /// clock that database carries.
    /// </summary>
    public DateTime Now => Db.Clock.LocalNow;

    public DateOnly Today => DateOnly.FromDateTime(Now);

    public ShopSettings Settings() => new SettingsRepository(Db).Load();

    public IReadOnlyList<Product> SearchProducts(string query) => catalogue.SearchProducts(query);

    public Product? ByBarcode(string code) => catalogue.ByBarcode(code);

    public Product Product(long id) => catalogue.Product(id);

    public IReadOnlyList<ProductBatch> BatchesWithStock(long productId) => catalogue.BatchesWithStock(productId);

    public IReadOnlyList<BankAccount> Accounts() => catalogue.Accounts();

    public BankAccount Account(long id) => catalogue.Account(id);

    /// <summary>
    /// The method string is normalised before the lookup, so differently written forms of one
    /// method map to the same default account.
    /// </summary>
    public long? DefaultAccountFor(string method) => Db.Read(s =>
        AccountPosting.DefaultAccountFor(s, PaymentMethods.Normalise(method)));

    // --- shops & suppliers --------------------------------------------------------

    public IReadOnlyList<Shop> Shops() => new ShopRepository(Db).GetAll(true);

    public IReadOnlyList<Supplier> Suppliers() => new SupplierRepository(Db).GetAll(true);

    public Shop? Shop(long id) => new ShopRepository(Db).GetById(id);

    public Shop AddShop(SignedInUser user, ShopForm form)
    {
        var (account, permissions) = DomainUser.From(user);
        var repo = new ShopRepository(Db);
        // The insert returns only an id, so the shop is read back to give the caller the stored
        // row.
        var id = repo.Insert(new PartyActor(account, permissions), form);
        return repo.GetById(id) ?? throw new InvalidOperationException("The new shop could not be read back.");
    }

    public Shop UpdateShop(SignedInUser user, long id, ShopForm form, decimal openingWhenOpened)
    {
        var (account, permissions) = DomainUser.From(user);
        var repo = new ShopRepository(Db);
        // Update returns nothing, so the read-back below is the only way the caller sees the saved
        // values.
        repo.Update(new PartyActor(account, permissions), id, form, openingWhenOpened);
        return repo.GetById(id) ?? throw new InvalidOperationException("The shop could not be read back.");
    }

    public IReadOnlyList<Customer> Customers() => new CustomerRepository(Db).GetAll(true, null);

    public Shop ConvertCustomer(SignedInUser user, long customerId, string shopName, string ntn, string licenseNo,
        ShopForm? form = null)
    {
        var (account, permissions) = DomainUser.From(user);
        var repo = new ShopRepository(Db);
        // The caller's form is passed through as well, so a conversion can also carry the other
        // shop details.
        var shopId = repo.ConvertCustomer(
            new PartyActor(account, permissions), customerId, shopName, ntn, licenseNo, form);
        return repo.GetById(shopId) ?? throw new InvalidOperationException("The new shop could not be read back.");
    }

    /// <summary>The add/edit dialog's one mouth - converts when the dialog was opened on a held
    /// customer, otherwise an add or an edit.</summary>
    public Shop SaveShop(SignedInUser user, ShopFormDialog form)
    {
        var shopForm = form.ToForm();

        // The conversion check comes first, so a dialog opened on a held customer always converts
        // and never takes the add or edit path.
        if (form.Converting is { } customer)
            return ConvertCustomer(user, customer.Id, shopForm.ShopName, shopForm.Ntn, shopForm.LicenseNo, shopForm);

        if (form.Shop is not { } shop)
            return AddShop(user, shopForm);

        // The opening balance comes from the Shop object the dialog was opened with, not from the
        // edited form.
        return UpdateShop(user, shop.Id, shopForm, shop.OpeningBalance);
    }

    // --- the wholesale checkout ----------------------------------------------------

    /// <summary>Sells the basket on the wholesale till.</summary>
    public WholesaleCheckoutResult Complete(SignedInUser user, WholesaleTill till, CheckoutAnswers answers)
    {
        var (account, permissions) = DomainUser.From(user);
        return new WholesaleService(Db).Complete(account, permissions, till, answers);
    }

    /// <summary>A bill by id.</summary>
    /// <summary>The latest wholesale bills, those matching <paramref name="query"/> when one is typed.</summary>
    public IReadOnlyList<Sale> Bills(string? query) =>
        new WholesaleSaleRepository(Db).GetAll(query: string.IsNullOrWhiteSpace(query) ? null : query.Trim());

    public Sale? Bill(long id) => new WholesaleSaleRepository(Db).GetById(id);

    /// <summary>The balances a wholesale print shows for this bill.</summary>
    public ReceiptBalances ReceiptBalances(Sale bill) => new WholesaleSaleRepository(Db).ReceiptBalancesFor(bill);

    /// <summary>The bill's returns record from the wholesale return book.</summary>
    public BillReturns Returns(Sale bill)
    {
        // Rejects a null bill before the read begins, because bill.Id is used inside the read.
        ArgumentNullException.ThrowIfNull(bill);

        return Db.Read(s => BillReturns.For(s, ReturnBook.Wholesale, bill.Id));
    }

    // --- cancel --------------------------------------------------------------------

    /// <summary>Whether the Cancel button shows for this user.</summary>
    public static bool ShowsCancel(SignedInUser? user)
    {
        // Returns false for a missing user without touching the database, so the button is hidden
        // before anyone signs in.
        if (user is null) return false;
        var (account, permissions) = DomainUser.From(user);

        return WholesaleService.ShowsCancel(account, permissions);
    }

    /// <summary>Cancels a wholesale bill from the button. True when it cancelled.</summary>
    public bool Cancel(SignedInUser user, long billId)
    {
        var (account, permissions) = DomainUser.From(user);

        // Tags the cancellation as coming from the button, so WholesaleService knows which entry
        // point started it.
        return new WholesaleService(Db).Cancel(account, permissions, billId, WholesaleCancelEntryPoint.Button);
    }

    // --- khata ---------------------------------------------------------------------

    public ShopStatement Statement(SignedInUser user, long shopId)
    {
        var (account, permissions) = DomainUser.From(user);

        return new ShopKhataService(Db).Statement(account, permissions, shopId);
    }

    /// <summary>Money received from the shop.</summary>
    public ShopReceiveResult Receive(SignedInUser user, long shopId, decimal amount, string? note, string receivedBy,
        string method = "Cash", long? accountId = null, DateTime? paidOn = null)
    {
        var (account, permissions) = DomainUser.From(user);

        // Method, account and date are forwarded unchanged, so when none are given the service
        // receives "Cash", a null account and a null date.
        return new ShopKhataService(Db).Receive(account, permissions,
            shopId, amount, note, receivedBy, method, accountId, paidOn);
    }

    /// <summary>A cheque received from the shop.</summary>
    public ChequeFiled ReceiveCheque(SignedInUser user, long shopId, decimal amount, string? note,
        ChequeDetailsInput details, DateTime? receivedOn)
    {
        var (account, permissions) = DomainUser.From(user);

        // Unlike Receive, this takes no method or account; the cheque details carry what the
        // service needs.
        return new ShopKhataService(Db).ReceiveCheque(account, permissions,
            shopId, amount, note, details, receivedOn);
    }

    /// <summary>Money paid to the shop.</summary>
    public ShopMoneyRecorded Pay(SignedInUser user, long shopId, decimal amount, string? note,
        string method = "Cash", long? accountId = null, DateTime? paidOn = null)
    {
        var (account, permissions) = DomainUser.From(user);

        return new ShopKhataService(Db).Pay(account, permissions,
            shopId, amount, note, method, accountId, paidOn);
    }
}
