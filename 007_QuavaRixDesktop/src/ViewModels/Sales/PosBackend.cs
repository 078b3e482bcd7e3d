using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// The single door POS takes to the Domain.
/// </summary>
/// <remarks>
/// POS goes through here, so its Domain dependency is ONE seam: give POS
/// a different store and exactly one object changes. Same queries, no rounding,
/// no narrowing. Empty query → empty list, never "top 50".
/// </remarks>
public sealed class PosBackend
{
    /// <summary>Why the till cannot run yet — a fact about the session, not a bug.</summary>
    public const string NotOpenMessage =
        "The shop's data is not open yet, so the till cannot start. Close QuavaRix and open it again.";

    private readonly Func<AgroDatabase?> openDatabase;

    public PosBackend(Func<AgroDatabase?> database) => openDatabase = database;

    /// <summary>Over one fixed database — the tests'.</summary>
    public static PosBackend Over(AgroDatabase database) => new(() => database);

    /// <summary>
    /// The opener is called on every access, so each repository below sees whichever database is
    /// open at that moment.
    /// </summary>
    private AgroDatabase Db => openDatabase() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>True once the data is open. The till checks this BEFORE opening
    /// its connections — those connection strings demand an opened store, and a
    /// throw thrown inside one cannot be caught and shown usefully.</summary>
    public bool IsOpen => openDatabase() is not null;

    /// <summary>
    /// Every call goes through the database's clock, so it throws the not-open message when no data
    /// is open.
    /// </summary>
    public DateTime Now => Db.Clock.LocalNow;

    /// <summary>
    /// This reads the clock once, so the date and the time come from the same instant.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(Now);

    public ShopSettings Settings() => new SettingsRepository(Db).Load();

    // ---------------------------------------------------------------- catalogue

    public IReadOnlyList<Product> SearchProducts(string query)
    {
        var trimmed = query.Trim();
        // A blank or whitespace-only query returns nothing rather than a default list.
        if (trimmed.Length == 0) return [];
        // Code / name first; the Urdu name backs it up.
        var results = new ProductRepository(Db).Search(trimmed).ToList();
        // The first search alone can fill the 50-row cap, so the Urdu-name search is skipped once
        // it does.
        if (results.Count >= 50) return results;
        var seen = results.Select(p => p.Id).ToHashSet();
        var urdu = new ProductRepository(Db).SearchUrduName(trimmed)
            .Where(p => !seen.Contains(p.Id))   // dedupe across the two searches
            .ToList();
        // The Urdu matches only fill what remains of the cap. With 42 code or name hits, at most 8
        // Urdu-only products are added, for 50 rows in all.
        return [.. results, .. urdu.Take(50 - results.Count)];   // respect the Domain's cap across both
    }

    /// <summary>An exact code lookup — what the scanner and the line's own
    /// barcode field ask for.</summary>
    public Product? ByBarcode(string code) =>
        code.Trim().Length == 0 ? null : new ProductRepository(Db).GetByBarcode(code.Trim());

    public Product? Product(long id) => new ProductRepository(Db).GetById(id);

    /// <summary>The product's batches — the supply the Domain draws FEFO against.</summary>
    public IReadOnlyList<ProductBatch> BatchesWithStock(long productId) =>
        new ProductBatchRepository(Db).GetByProductId(productId, true);

    // ----------------------------------------------------------------- parties

    public IReadOnlyList<Customer> RecentCustomers() => new CustomerRepository(Db).GetRecent(12);

    /// <summary>
    /// A blank query falls back to the twelve recent customers, unlike product search, which
    /// returns an empty list.
    /// </summary>
    public IReadOnlyList<Customer> SearchCustomers(string query) =>
        query.Trim().Length == 0 ? RecentCustomers() : new CustomerRepository(Db).Search(query.Trim());

    public Customer? Customer(long id) => new CustomerRepository(Db).GetById(id);

    /// <summary>The High-Risk Banner's facts. The balance used is the
    /// customer's as already read, never a second, fresher read of it.</summary>
    public HighRiskWarning HighRisk(Customer customer) =>
        new RecoveryPromiseRepository(Db).HighRiskFor(customer.Id, customer.Name, customer.Balance);

    public Customer AddCustomer(SignedInUser user, CustomerForm form)
    {
        var (account, permissions) = DomainUser.From(user);
        var repo = new CustomerRepository(Db);
        var id = repo.Insert(new PartyActor(account, permissions), form, CustomerEntryPoint.SaleScreen);
        // The insert returns only an id, so the row is read back to hand the caller the stored
        // customer. A missing row is treated as a failure, not as null.
        return repo.GetById(id) ?? throw new InvalidOperationException("The new customer could not be read back.");
    }

    // ---------------------------------------------------------------- banking

    public IReadOnlyList<BankAccount> Accounts() => new BankRepository(Db).GetAccounts(activeOnly: false);

    public BankAccount? Account(long id) => new BankRepository(Db).GetAccount(id);

    /// <summary>The chosen method's default account. Read inside a transaction,
    /// per the Domain's rule.</summary>
    public long? DefaultAccountFor(string method) =>
        Db.Read(s => AccountPosting.DefaultAccountFor(s, method));

    // ------------------------------------------------------------- the invoice

    /// <summary>The next retail invoice number the checkout WILL take.
    /// Peek, not advance.</summary>
    public string NextInvoiceNumber()
    {
        // The number is read without being reserved, so two tills peeking at once can show the
        // same number before either checks out.
        return Db.Read(s => InvoiceNumbering.PeekRetail(s).Number);
    }

    /// <summary>A committed transaction's record outcome, or null when none is
    /// known. Checkout's lost-ack path asks this before it lets a sale be
    /// recorded twice.</summary>
    public bool? SaveOutcome(string transaction) => Db.CommitOutcomeOf(transaction);

    // --------------------------------------------------------------- checkout

    public CheckoutResult Checkout(SignedInUser user, PosTill till, CheckoutAnswers answers)
    {
        // Every write below rebuilds the user from the live session, so it runs under the
        // cashier's permissions at the time of the call.
        var (account, permissions) = DomainUser.From(user);
        return new SaleService(Db).Checkout(account, permissions, till, answers);
    }

    // ---------------------------------------------------------------- bookings

    public IReadOnlyList<Booking> OpenBookings(long customerId) =>
        new BookingRepository(Db).OpenForCustomer(customerId);

    public LiftResult Lift(SignedInUser user, PosTill till, CheckoutAnswers answers)
    {
        var (account, permissions) = DomainUser.From(user);
        return new BookingService(Db).Lift(account, permissions, till, answers);
    }

    // ---------------------------------------- the two lines hung off the sale

    /// <summary>Files a promise for the customer from the sale screen.</summary>
    public PromiseAdded FilePromise(SignedInUser user, PromiseRequest request)
    {
        var (account, permissions) = DomainUser.From(user);
        return new RecoveryService(Db).AddPromise(
            account, permissions,
            new PromiseInput(request.CustomerId, request.DueDate, request.Amount, request.Note),
            PromiseEntryPoint.SaleScreen);
    }

    /// <summary>Files a cheque for the customer from the sale.</summary>
    public ChequeFiled FileCheque(SignedInUser user, ChequeToFile cheque)
    {
        var (account, permissions) = DomainUser.From(user);
        return new ChequeService(Db).FileFromSale(account, permissions, cheque);
    }

    /// <summary>The customer's balances for the receipt of this sale.</summary>
    public ReceiptBalances ReceiptBalances(long customerId, long saleId) =>
        new SaleRepository(Db).GetReceiptBalances(customerId, saleId);

    public Sale? Sale(long id) => new SaleRepository(Db).GetById(id);

    // ----------------------------------------------------------------- holds

    public IReadOnlyList<ParkedSale> HeldBills() => new ParkedSaleStore(Db).GetAll();

    public long HeldCount() => new ParkedSaleStore(Db).Count();

    public long Park(SignedInUser user, ParkRequest request)
    {
        var (account, permissions) = DomainUser.From(user);
        return new ParkedSaleStore(Db).Park(account, permissions, request);
    }

    public bool RemoveHeld(SignedInUser user, long id, string reason)
    {
        var (account, permissions) = DomainUser.From(user);
        return new ParkedSaleStore(Db).Delete(account, permissions, id, reason);
    }
}
