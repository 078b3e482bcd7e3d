/*
 * Gives the Suppliers screens one entry point for reads and writes. Each call resolves the
 * database through the delegate supplied at construction, builds a fresh repository or service
 * over it, and converts the signed-in user to an actor. Nothing is cached between calls, so every
 * call uses whatever database the delegate returns at that moment. Over wraps a single fixed
 * database.
 */
using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Desktop.ViewModels.Purchases;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Parties.Delete;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Settings;
namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>
/// Everything the Suppliers surface reads and writes.
/// </summary>
public sealed class SuppliersBackend
{
    /// <summary>
    /// The message thrown when no database is open.
    /// </summary>
    public const string NotOpenMessage =
        "The shop's data is not open yet, so suppliers cannot be shown. Close QuavaRix and open it again.";

    /// <summary>
    /// The delegate may return null. Db then throws InvalidOperationException carrying
    /// NotOpenMessage, so every member below can fail that way.
    /// </summary>
    private readonly Func<AgroDatabase?> _database;

    public SuppliersBackend(Func<AgroDatabase?> database) => _database = database;

    public static SuppliersBackend Over(AgroDatabase database) => new(() => database);

    /// <summary>
    /// The open database, or an error when none is open.
    /// </summary>
    private AgroDatabase Db =>
        _database() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>
    /// Local time from the database's clock.
    /// </summary>
    public DateTime Now => Db.Clock.LocalNow;

    /// <summary>
    /// Each read goes through Db again, so this can throw when no database is open.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(Now);

    public ShopSettings Settings() => new SettingsRepository(Db).Load();

    public IReadOnlyList<Supplier> Suppliers() =>
        new SupplierRepository(Db).GetAll(true);

    public Supplier? Supplier(long id) => new SupplierRepository(Db).GetById(id);

    public long Add(SignedInUser user, SupplierForm form) =>
        new SupplierRepository(Db).Insert(PurchasesBackend.Actor(user), form);

    public void Update(SignedInUser user, long id, SupplierForm form, decimal openingWhenOpened) =>
        new SupplierRepository(Db).Update(PurchasesBackend.Actor(user), id, form, openingWhenOpened);

    public int Deactivate(SignedInUser user, long id) =>
        new SupplierRepository(Db).Deactivate(PurchasesBackend.Actor(user), id);

    /// <summary>
    /// Resolves the account the payment is posted to before writing it.
    /// </summary>
    public SupplierPaymentWrite Pay(SignedInUser user, long supplierId, decimal amount,
        string? description, DateTime? paidOn, string? mode, long? chosenAccountId)
    {
        // The target account is worked out in a separate read from the chosen id and the mode, and
        // only then is it passed to the write. This makes the write depend on the lookup finishing
        // first.
        var account = Db.Read(s =>
            AccountPosting.ResolveAccount(s, chosenAccountId, mode));
        return new SupplierPaymentService(Db).Pay(
            PurchasesBackend.Actor(user), supplierId, amount, description, paidOn, mode, account);
    }

    public SupplierPaymentWrite Receive(SignedInUser user, long supplierId, decimal amount,
        string? note, DateTime date, string? mode, long? chosenAccountId)
    {
        // This follows the same two-step order as Pay. Here the date is required rather than
        // optional.
        var account = Db.Read(s =>
            AccountPosting.ResolveAccount(s, chosenAccountId, mode));
        return new SupplierPaymentService(Db).ReceiveFromPaymentsScreen(
            PurchasesBackend.Actor(user), supplierId, amount, note, date, mode, account);
    }

    public IReadOnlyList<BankAccount> Accounts() =>
        new BankRepository(Db).GetAccounts(true);

    public long? DefaultAccountFor(string? method) =>
        Db.Read(s => AccountPosting.DefaultAccountFor(s, method));

    public long AddNote(SignedInUser user, SupplierNoteForm form) =>
        new SupplierNoteService(Db).Add(PurchasesBackend.Actor(user), form);

    public bool CancelNote(SignedInUser user, long noteId) =>
        new SupplierNoteService(Db).Cancel(PurchasesBackend.Actor(user), noteId);

    public IReadOnlyList<SupplierNote> Notes(long supplierId) =>
        new SupplierNoteService(Db).For(supplierId);

    public SupplierStatement? Statement(long supplierId) =>
        Db.Read(s => QuavaRix.Domain.Ledger.LedgerStatements.Supplier(s, supplierId));

    // ── Deleting whole parties ───────────────────────

    public PartyDeletePreview DeletePreview(SignedInUser user, long supplierId)
    {
        // Deleting uses both the actor and the permissions, unlike the other writes, which pass
        // only an actor. The party kind is given as the literal "supplier".
        var (actor, permissions) = DomainUser.From(user);
        return new PartyDeleteService(Db).Preview(actor, permissions,
            "supplier", supplierId);
    }

    public PartyDeleted Delete(SignedInUser user, long supplierId, string typedName)
    {
        var (actor, permissions) = DomainUser.From(user);
        // The typed name is forwarded to the service along with the actor and permissions.
        return new PartyDeleteService(Db).Delete(actor, permissions,
            "supplier", supplierId, typedName);
    }
}
