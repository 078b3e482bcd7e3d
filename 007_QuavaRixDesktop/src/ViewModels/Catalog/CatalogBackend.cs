using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Audit;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Catalog;

/// <summary>
/// The screens' single route to the catalog's own data.
///
/// Two things about how catalog data may be reached drive this class, and both come
/// from the domain rather than preference. <c>ProductRepository</c> exposes an
/// upsert and no delete, because a product that has been sold cannot be removed —
/// the sale and the stock ledger both point at it. So a mistake is put right by
/// deactivating the row, which hides it everywhere the shop actually works and keeps
/// every past bill intact. And a price only changes through
/// <see cref="ProductService"/>, because that is the class whose name names the
/// decision: it notices a changed selling rate, writes it to the audit register and
/// leaves every invoice already printed alone. A screen that wrote the row directly
/// would accept the same typing, save it, and silently rewrite what past bills are
/// owed against.
///
/// The stock quantity has no door here at all. A count someone types over the top of
/// the ledger is the shortcut the register exists to refuse; a count arrives either
/// as a purchase or as a stock-out, each of which has a reason and a trail behind it.
///
/// Over the store's synchronous data layer, for the reason every other vertical's
/// backend states: the row contract hands back a fixed answer rather than awaiting a
/// reply, and the database is thread affine, so the read happens where the data is.
/// The slow move to a server — when it comes — replaces this class and changes nothing
/// in any of the four screens, because none of them know a database is involved.
/// </summary>
public sealed class CatalogBackend
{
    public const string NotOpenMessage =
        "The shop's data is not open yet, so the products cannot be shown. "
        + "Close QuavaRix and open it again.";

    /// <summary>
    /// A lookup rather than the database itself, so every call sees whether the data is open at
    /// that moment. The backend can therefore be built before the shop's data is open.
    /// </summary>
    private readonly Func<AgroDatabase?> _database;

    public CatalogBackend(Func<AgroDatabase?> database)
    {
        _database = database;
    }

    /// <summary>
    /// For a database already in hand. The lookup then always returns it, so IsOpen is always true.
    /// </summary>
    public static CatalogBackend Over(AgroDatabase database) => new(() => database);

    /// <summary>
    /// Every read and write passes through here. Using the backend before the data is open throws
    /// with NotOpenMessage rather than a null reference deeper down.
    /// </summary>
    private AgroDatabase Db => _database() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>
    /// Whether the books are open. A screen checks this before reading, rather than
    /// catching the exception, so that opening Catalog ahead of the data showing no
    /// products at all states what has gone wrong instead of looking like an empty
    /// shop.
    /// </summary>
    public bool IsOpen => _database() is not null;

    /// <summary>
    /// The shop clock's reading of "now". Every screen asks the store for the time
    /// rather than the computer, because the user's clock is the one thing they are
    /// entitled to tamper with — and tampering with it must not get a package dated
    /// by it past its real expiry.
    /// </summary>
    public DateTime Now => Db.Clock.LocalNow;

    // ------------------------------------------------------------------
    //  Reads
    // ------------------------------------------------------------------

    public ShopSettings Settings() => new SettingsRepository(Db).Load();

    /// <summary>
    /// The catalogue, including the items switched off. Both views the screen has —
    /// the working list and "everything, including what's off" — read the same
    /// answer; the toggle is a filter, not an extra query.
    /// </summary>
    public IReadOnlyList<Product> Products(bool includeInactive = false) =>
        new ProductRepository(Db).GetAll(activeOnly: !includeInactive);

    /// <summary>
    /// Null when no product has that id.
    /// </summary>
    public Product? Product(long id) => new ProductRepository(Db).GetById(id);

    public IReadOnlyList<Category> Categories() => new CategoryRepository(Db).GetAll();

    /// <summary>
    /// A product's parcels, settled ones included, because a parcel that has run out
    /// is the whole point of this screen: it is how "the rice I sold this morning"
    /// traces back to "the consignment it came out of", and a parcel with nothing left
    /// in it is exactly what answers when a customer reports a bad pack.
    ///
    /// The repository exposes no delete for these either, and says why: each purchase
    /// line pins its parcel by id, so removing one that has ever been bought from would
    /// orphan a line in a confirmed purchase — and the equations that keep the documents
    /// true prove only equality, so an unknown id passes everything and silently prices
    /// nothing. A parcel leaves by being drawn down, and never returns as itself.
    /// </summary>
    public IReadOnlyList<ProductBatch> Batches(long productId) =>
        new ProductBatchRepository(Db).GetByProductId(productId, withStock: false);

    /// <summary>
    /// Every edit to a product's selling rate, newest first, and nothing else — every
    /// other column is the ledger's to account for, and a trail that recorded every
    /// product save would make the rule it exists to follow undecidable by eye ("did
    /// they actually check whether invoices would change?").
    ///
    /// The reads are the audit register's own query, so this shares its invariants: a
    /// direct read of the append-only <c>audit_log</c> table rather than the business
    /// view, which carries names in place of ids (<c>0001__baseline.sql</c>) and names
    /// what an operator means — this is the screen that answers "what did that rate
    /// change cost this morning's bills" — and capped the same way, because an operator
    /// looks at this between customers.
    /// </summary>
    public IReadOnlyList<AuditEntry> PriceChanges(long productId) =>
        Db.Read(s => AuditLog.List(s, "product", productId, null, 300));

    // ------------------------------------------------------------------
    //  Writes
    // ------------------------------------------------------------------

    public long Create(SignedInUser user, ProductDraft draft)
    {
        // Splits the signed-in user into the pair the domain service takes. Update and Deactivate
        // do the same.
        var (u, p) = DomainUser.From(user);
        // A fresh repository and service per call, over whichever database is open at the time of
        // the call.
        return new ProductService(new ProductRepository(Db)).Create(u, p, draft);
    }

    /// <summary>
    /// Saves an edit. Returns whether the selling rate moved, because that is the one
    /// sentence the screen owes the operator: a rate change reprices tomorrow's bill
    /// and nothing printed before it, and pretending otherwise is how a distributor
    /// loses faith in a till that re-totals his history for him.
    /// </summary>
    public int Update(SignedInUser user, long productId, ProductDraft draft)
    {
        var (u, p) = DomainUser.From(user);
        return new ProductService(new ProductRepository(Db)).Update(u, p, productId, draft);
    }

    /// <summary>
    /// Switching an item off, and the only way a product is ever removed from
    /// trading. Reversible without loss — nothing is deleted; the switch-off is
    /// recorded and switching back on restores the item exactly as sold.
    /// </summary>
    public int Deactivate(SignedInUser user, long productId)
    {
        var (u, p) = DomainUser.From(user);
        return new ProductService(new ProductRepository(Db)).Deactivate(u, p, productId);
    }

    // Categories are reference data, so — unlike products, roles and banks — they carry no
    // audit work: a name the operator typed twice is a merge, not a history worth a trail.
    // They stay here rather than in a Domain.Catalog CategoryService anyway, because that
    // refusal ("still filing 140 products — move them first") is a UI sentence, and what the
    // domain owes a caller is the number of rows that would be orphaned, which the exception
    // already carries.

    public long AddCategory(string name, string? description) =>
        new CategoryRepository(Db).Insert(name, description);

    /// <summary>
    /// Writes the record as given, with no audit entry, as the note above explains.
    /// </summary>
    public int UpdateCategory(Category category) => new CategoryRepository(Db).Update(category);

    /// <summary>
    /// Makes no check here for products still filed under the category. That refusal comes from the
    /// repository and is worded by the screen.
    /// </summary>
    public int DeleteCategory(long id) => new CategoryRepository(Db).Delete(id);
}

/// <summary>Registers the backend against the <c>AppDatabase</c> the shell opened.</summary>
public sealed class CatalogModule : IDesktopModule
{
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        // One instance for the life of the app. It holds only the lookup, so it still follows the
        // store opening after registration.
        services.AddSingleton(sp =>
        {
            return new CatalogBackend(() =>
            {
                // GetService rather than GetRequiredService: a store that is not registered yields
                // null and reads as not open, instead of throwing here.
                var store = sp.GetService<AppDatabase>();
                // A store that exists but is not open counts the same as no database.
                return store is { IsOpen: true } ? store.Database : null;
            });
        });
    }
}
