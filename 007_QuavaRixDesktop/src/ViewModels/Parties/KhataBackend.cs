/*
 * Gives the khata, recovery, payments and party screens one object through which they read
 * customers, suppliers, shops, ledgers, promises and bank accounts, and record collections,
 * cheques, loans, supplier and shop payments and expenses. Each member fetches the database handle
 * through the supplied function at call time, so the backend can exist before data is opened and
 * fails with a fixed message until then. Most members build a fresh repository or domain service
 * per call and hand it the signed-in user as a domain account and permissions, leaving the checks
 * to that service. Shop money is handled here directly: it checks permission, then validates,
 * posts and appends an outbox event inside a single write.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Cheques;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Parties.Delete;
using QuavaRix.Domain.Purchases;
using static QuavaRix.Domain.Purchases.PaymentReceipts;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Wholesale;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>One bill on the bill-wise adjustment picker.</summary>
public sealed record OpenBill(long SaleId, string InvoiceNumber, string SaleDate, decimal Balance);

/// <summary>
/// The khata screens' data and commands. Reads come back as plain data, so a screen shows no
/// raw database rows; writes go through the domain services.
/// </summary>
public sealed class KhataBackend
{
    /// <summary>
    /// Called on every database access rather than once, so the handle can change or appear later;
    /// a null result means the data is not open.
    /// </summary>
    private readonly Func<AgroDatabase?> database;

    /// <summary>
    /// Takes the handle lazily; use Over when a handle is already at hand.
    /// </summary>
    public KhataBackend(Func<AgroDatabase?> database) => this.database = database;

    /// <summary>A backend over one database handle.</summary>
    public static KhataBackend Over(AgroDatabase database) => new(() => database);

    /// <summary>
    /// Public so screens can show the same text that Db throws when the handle function returns
    /// null.
    /// </summary>
    public const string NotOpenMessage = "The shop's data is not open yet. Close QuavaRix and open it again.";

    /// <summary>
    /// Every member goes through here, so any call made before data is open throws
    /// InvalidOperationException with NotOpenMessage before a repository or service is constructed.
    /// </summary>
    private AgroDatabase Db => database() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>
    /// Time comes from the database's clock object, so it also needs the data open.
    /// </summary>
    public DateTime Now => Db.Clock.LocalNow;

    /// <summary>
    /// Date part of Now, used by screens for today's comparisons.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(Now);

    /// <summary>
    /// Loads settings from storage on each call; nothing is cached here.
    /// </summary>
    public ShopSettings Settings() => new SettingsRepository(Db).Load();

    /// <summary>
    /// Converts the screen-side user into the account and permissions pair that the domain services
    /// take.
    /// </summary>
    private static (Domain.Access.UserAccount User, Domain.Access.Permissions Permissions) Who(SignedInUser user)
        => DomainUser.From(user);

    /// <summary>
    /// Repositories that take a single actor get both parts of Who wrapped together.
    /// </summary>
    private static PartyActor Actor(SignedInUser user)
    {
        var (account, permissions) = Who(user);
        return new PartyActor(account, permissions);
    }

    // ---------- customers ----------

    public IReadOnlyList<Customer> Customers() => new CustomerRepository(Db).GetAll(activeOnly: true);

    /// <summary>
    /// A single lookup by id, inactive customers not filtered out here.
    /// </summary>
    public Customer Customer(long id) => new CustomerRepository(Db).GetById(id);

    /// <summary>
    /// Returns the customer with profile data loaded by the repository.
    /// </summary>
    public Customer WithProfile(Customer customer) => new CustomerRepository(Db).WithProfile(customer);

    public IReadOnlyList<Customer> SearchCustomers(string query) => new CustomerRepository(Db).Search(query);

    /// <summary>The register's pending-approvals queue.</summary>
    public IReadOnlyList<Customer> PendingCustomers() => new CustomerRepository(Db).GetPendingCustomers();

    /// <summary>
    /// Tags the new customer as entered from the parties screen; returns the new id.
    /// </summary>
    public long AddCustomer(SignedInUser user, CustomerForm form)
        => new CustomerRepository(Db).Insert(Actor(user), form, CustomerEntryPoint.PartiesScreen);

    /// <summary>The shared "Security & Profile" block's deferred save.</summary>
    public void SaveCustomerProfile(SignedInUser user, long id, string? photo, SecurityCheque cheque)
        => new CustomerRepository(Db).SaveProfile(Actor(user), id, photo, cheque);

    /// <summary>
    /// The opening balance seen when the form was opened is passed through with the edited form for
    /// the repository to use.
    /// </summary>
    public void UpdateCustomer(SignedInUser user, long id, CustomerForm form, decimal openingWhenOpened)
        => new CustomerRepository(Db).Update(Actor(user), id, form, openingWhenOpened);

    /// <summary>
    /// Returns the repository's count unchanged.
    /// </summary>
    public int DeactivateCustomer(SignedInUser user, long id)
        => new CustomerRepository(Db).Deactivate(Actor(user), id);

    /// <summary>Credit scores for a set of customers; none asked, none read.</summary>
    public IReadOnlyDictionary<long, int> Scores(IReadOnlyCollection<long> customerIds)
    {
        // An empty id set returns before Db is touched, so it works even while data is not open
        // and never queries with an empty list.
        if (customerIds.Count != 0)
        {
            // One repository call for the whole set, keyed by customer id.
            return new RecoveryPromiseRepository(Db).ScoresFor(customerIds);
        }

        // A fresh empty map each time, so callers can index it without a null check.
        return new Dictionary<long, int>();
    }

    /// <summary>
    /// Score for one customer, read straight from the promise repository.
    /// </summary>
    public int Score(long customerId) => new RecoveryPromiseRepository(Db).ScoreOf(customerId);

    // ---------- suppliers and shops ----------

    public IReadOnlyList<Supplier> Suppliers() => new SupplierRepository(Db).GetAll(true);

    /// <summary>
    /// Search covers whatever the repository matches, not only the active list above.
    /// </summary>
    public IReadOnlyList<Supplier> SearchSuppliers(string query) => new SupplierRepository(Db).Search(query);

    /// <summary>
    /// Lookup by id, independent of the active filter.
    /// </summary>
    public Supplier Supplier(long id) => new SupplierRepository(Db).GetById(id);

    /// <summary>Every supplier, inactive ones included, keyed by id.</summary>
    public IReadOnlyDictionary<long, Supplier> SuppliersById() =>
        new SupplierRepository(Db).GetAll(false).ToDictionary(s => s.Id);

    /// <summary>
    /// Passing true limits the list to active shops.
    /// </summary>
    public IReadOnlyList<Shop> Shops() => new ShopRepository(Db).GetAll(true);

    /// <summary>
    /// Lookup by id for one shop.
    /// </summary>
    public Shop Shop(long id) => new ShopRepository(Db).GetById(id);

    /// <summary>Whether the Delete Contact button is shown at all.</summary>
    public bool ShowsDelete(SignedInUser? user) =>
        user != null && PartyDeleteRules.ShowsButton(Settings(), Who(user).User, Who(user).Permissions);

    /// <summary>
    /// The kind string picks the party type and is passed through unchanged; the service does the
    /// permission check and builds the preview.
    /// </summary>
    public PartyDeletePreview DeletePreview(SignedInUser user, string kind, long id)
    {
        var (account, permissions) = Who(user);
        return new PartyDeleteService(Db).Preview(account, permissions, kind, id);
    }

    /// <summary>
    /// The typed name goes to the service as the delete confirmation.
    /// </summary>
    public PartyDeleted Delete(SignedInUser user, string kind, long id, string typedName)
    {
        var (account, permissions) = Who(user);
        return new PartyDeleteService(Db).Delete(account, permissions, kind, id, typedName);
    }

    // ---------- khata ----------

    public IReadOnlyList<LedgerEntry> CustomerKhata(long customerId) =>
        Db.Read(s => LedgerPosting.Entries(s, "customer", customerId));

    /// <summary>
    /// Runs the statement builder inside a read session.
    /// </summary>
    public CustomerStatement CustomerStatement(long customerId) =>
        Db.Read(s => LedgerStatements.Customer(s, customerId));

    /// <summary>
    /// Same read pattern as the customer statement, over supplier rows.
    /// </summary>
    public SupplierStatement SupplierStatement(long supplierId) =>
        Db.Read(s => LedgerStatements.Supplier(s, supplierId));

    /// <summary>A customer's open promise, if any.</summary>
    public RecoveryPromise? OpenPromise(long customerId) =>
        new RecoveryPromiseRepository(Db).OpenFor([customerId]).GetValueOrDefault(customerId);

    /// <summary>
    /// Every promise for the customer, whether open or closed.
    /// </summary>
    public IReadOnlyList<RecoveryPromise> Promises(long customerId) =>
        new RecoveryPromiseRepository(Db).ForCustomer(customerId);

    /// <summary>
    /// Totals for the recovery dashboard, built by the service.
    /// </summary>
    public RecoveryOverview Overview() => new RecoveryService(Db).Overview();

    /// <summary>
    /// Per-customer figures from the same recovery service.
    /// </summary>
    public CustomerRecoveryStats Stats(long customerId) => new RecoveryService(Db).CustomerStats(customerId);

    /// <summary>The recovery screen's row filter.</summary>
    public IReadOnlyList<LedgerEntry> RecoveryLedger(long customerId, string filter) =>
        new RecoveryService(Db).LedgerRows(customerId, filter);

    /// <summary>The same filtered view, each row under its bill-journal link (<c>RecoveryService.LedgerChain</c>).</summary>
    public IReadOnlyList<ChainedEntry> RecoveryLedgerChain(long customerId, string filter) =>
        new RecoveryService(Db).LedgerChain(customerId, filter, Now);

    /// <summary>One bill, for its journal -- <c>SaleRepository.GetById</c>.</summary>
    public QuavaRix.Domain.Sales.Sale Sale(long saleId) => new SaleRepository(Db).GetById(saleId);

    /// <summary>The open bills to settle: unpaid retail bills, oldest first.</summary>
    public IReadOnlyList<OpenBill> OpenBills(long customerId) =>
        new SaleRepository(Db).GetAll()
            .Where(s => s.CustomerId == customerId && s.Balance > 0 && s.Status == "Completed" && !s.IsWholesale)
            .OrderBy(s => s.SaleDate, StringComparer.Ordinal)
            .ThenBy(s => s.Id)
            .Select(s => new OpenBill(s.Id, s.InvoiceNumber, s.SaleDate, s.Balance))
            .ToList();

    /// <summary>
    /// The service checks permissions and posts the collection; via records which screen started
    /// it.
    /// </summary>
    public CollectResult Collect(SignedInUser user, CollectInput input, RecoveryEntryPoint via)
    {
        var (account, permissions) = Who(user);
        return new RecoveryService(Db).Collect(account, permissions, input, via);
    }

    /// <summary>Takes a recovery cheque from the khata.</summary>
    public ChequeFiled TakeRecoveryCheque(
        SignedInUser user,
        RecoveryChequeInput input,
        RecoveryEntryPoint via = RecoveryEntryPoint.PartiesScreen)
    {
        // Without an explicit via, the cheque is attributed to the parties screen.
        var (account, permissions) = Who(user);
        return new ChequeService(Db).ReceiveFromRecovery(account, permissions, input, via);
    }

    /// <summary>
    /// The service does the permission check and adds the promise.
    /// </summary>
    public PromiseAdded AddPromise(SignedInUser user, PromiseInput input)
    {
        var (account, permissions) = Who(user);
        return new RecoveryService(Db).AddPromise(account, permissions, input);
    }

    /// <summary>
    /// Returns the service's result unchanged.
    /// </summary>
    public bool EditPromiseDate(SignedInUser user, long promiseId, DateOnly date, string? note)
    {
        var (account, permissions) = Who(user);
        return new RecoveryService(Db).EditPromiseDate(account, permissions, promiseId, date, note);
    }

    /// <summary>
    /// Passes null as the service's last argument.
    /// </summary>
    public void ResetScore(SignedInUser user, long customerId)
    {
        var (account, permissions) = Who(user);
        // Nothing is returned; a failure surfaces only as an exception from the service.
        new RecoveryService(Db).ResetCreditScore(account, permissions, customerId, null);
    }

    /// <summary>
    /// Runs without a user or permission check and returns the ids the service settled.
    /// </summary>
    public IReadOnlyList<long> SettleOverdue() => new RecoveryService(Db).SettleOverdue();

    /// <summary>The dashboard's "customers due today".</summary>
    public IReadOnlyList<PromiseRow> DueOn(DateOnly day) => new RecoveryPromiseRepository(Db).DueOn(day);

    /// <summary>The dashboard card's next 60 days.</summary>
    public IReadOnlyList<PromiseRow> Upcoming() => new RecoveryPromiseRepository(Db).Upcoming(60);

    /// <summary>Every bank account for the bank combo, inactive ones included.</summary>
    public IReadOnlyList<BankAccount> Accounts() => new BankRepository(Db).GetAccounts(activeOnly: false);

    /// <summary>
    /// One bank account by id.
    /// </summary>
    public BankAccount Account(long id) => new BankRepository(Db).GetAccount(id);

    /// <summary>The method's saved default account.</summary>
    public long? DefaultAccountFor(string method) => Db.Read(s => AccountPosting.DefaultAccountFor(s, method));

    /// <summary>
    /// Same resolution that ShopMoney uses inside its write, exposed here as a separate read.
    /// </summary>
    public long? ResolveAccount(long? chosen, string method) =>
        Db.Read(s => AccountPosting.ResolveAccount(s, chosen, method));

    /// <summary>
    /// The service checks permissions and records the loan.
    /// </summary>
    public LoanRecorded Lend(SignedInUser user, LoanInput input)
    {
        var (account, permissions) = Who(user);
        return new RecoveryService(Db).Lend(account, permissions, input);
    }

    /// <summary>
    /// The supplier payment service receives the actor wrapper rather than the account and
    /// permissions pair.
    /// </summary>
    public SupplierPaymentWrite PaySupplier(
        SignedInUser user, long supplierId, decimal amount, string note, DateTime date, string method, long? accountId)
        => new SupplierPaymentService(Db).PayFromPaymentsScreen(Actor(user), supplierId, amount, note, date, method, accountId);

    /// <summary>
    /// Reads the supplier's payment receipts inside a read session.
    /// </summary>
    public IReadOnlyList<SupplierPaymentReceipt> SupplierPaymentReceipts(long supplierId) =>
        Db.Read(s => PaymentReceipts.ForSupplier(s, supplierId));

    /// <summary>
    /// Sets the receipt number on one payment through the receipt service.
    /// </summary>
    public void SetPaymentReceipt(SignedInUser user, long paymentId, string prNumber)
        => new PaymentReceiptService(Db).Set(Actor(user), paymentId, prNumber);

    /// <summary>
    /// Money received from a supplier, the mirror of PaySupplier through the same service.
    /// </summary>
    public SupplierPaymentWrite ReceiveFromSupplier(
        SignedInUser user, long supplierId, decimal amount, string note, DateTime date, string method, long? accountId)
        => new SupplierPaymentService(Db).ReceiveFromPaymentsScreen(Actor(user), supplierId, amount, note, date, method, accountId);

    /// <summary>Records an expense.</summary>
    public Expense RecordExpense(SignedInUser user, ExpenseInput input)
    {
        // Every expense recorded here is tagged as coming from the payments screen.
        var (account, permissions) = Who(user);
        return new ExpenseService(Db).Record(account, permissions, input, ExpenseEntryPoint.PaymentsScreen);
    }

    /// <summary>Takes a cheque from the Payments screen's Cheque tile.</summary>
    public ChequeFiled TakePaymentsCheque(SignedInUser user, PaymentsChequeInput input)
    {
        // Cheque intake from the payments screen, separate from the recovery entry above.
        var (account, permissions) = Who(user);
        return new ChequeService(Db).ReceiveFromPayments(account, permissions, input);
    }

    /// <summary>
    /// Money received from or paid to a wholesaler from their Details screen. Both directions
    /// write an outbox row in the same transaction.
    /// </summary>
    public ShopMoneyRecorded ShopMoney(
        SignedInUser user, bool received, long shopId, decimal amount, string note, DateTime date,
        string method = "Cash", long? accountId = null)
    {
        // Here the permission check is done locally, and the ReceivePayment action gates both
        // directions, so a user who may receive can also record a payment made.
        var (account, permissions) = Who(user);
        if (!permissions.Can(account, AppAction.ReceivePayment))
        {
            // Thrown before the write opens, so a denied user causes no database change.
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.ReceivePayment));
        }

        // A blank note falls back to a direction-based description: a note of "  " gives "Payment
        // received" when received is true and "Payment made" otherwise, while " rent " is stored
        // as "rent".
        var trimmed = DartText.Trim(note);
        var description = trimmed.Length == 0 ? received ? "Payment received" : "Payment made" : trimmed;

        // Shop check, posting and outbox append share one write session, so the event row is
        // stored with the ledger row or not at all.
        return Db.Write(s =>
        {
            // Checked inside the write, so a shop removed after the screen loaded gives
            // shop_not_found instead of an orphan posting.
            if (ShopRepository.GetById(s, shopId) == null)
            {
                throw new DomainException("shop_not_found", "That shop no longer exists.");
            }

            // The account is resolved in the same session as the posting, from the chosen id or
            // the method's default.
            var through = AccountPosting.ResolveAccount(s, accountId, method);
            // The direction picks recovery or payment posting; both record the signed-in account's
            // id.
            var written = received
                ? ShopKhataPosting.RecordRecovery(s, shopId, amount, description, date, account.Id, method, through)
                : ShopKhataPosting.RecordPayment(s, shopId, amount, description, date, account.Id, method, through);
            // When the posting returns null, no outbox row is written and null is returned.
            if (written != null)
            {
                // Event name and entity type follow the direction, keyed by the ledger row's uuid,
                // with the payload built in the same session.
                Outbox.Append(s,
                    received ? "shop_recovery.recorded" : "shop_payment.recorded",
                    received ? "shop_recovery" : "shop_payment", written.LedgerUuid,
                    WholesaleEvents.ShopMoneyPayload(s, written));
            }

            // The posting result becomes the return value of Write.
            return written;
        });
    }
}
