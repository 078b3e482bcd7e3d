using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Stock;
using QuavaRix.Data;

namespace QuavaRix.Desktop.ViewModels.Stock;

/// <summary>
/// The stock screen's only window into the shop data.
/// </summary>
public sealed class StockBackend
{
    public const string NotOpenMessage =
        "The shop's data is not open yet, so the stock cannot be shown. Close QuavaRix and open it again.";

    /// <summary>
    /// The database is looked up on every call rather than held, so a backend built before the shop
    /// data opens starts working once it does, and reports not-open again if it closes.
    /// </summary>
    private readonly Func<AgroDatabase?> _database;

    public StockBackend(Func<AgroDatabase?> database) => _database = database;

    /// <summary>
    /// Fixes one database for good, so IsOpen is always true here.
    /// </summary>
    public static StockBackend Over(AgroDatabase database) => new(() => database);

    /// <summary>
    /// Every data call goes through here, so none of them can run against a closed database; they
    /// all fail with the same readable message instead.
    /// </summary>
    private AgroDatabase Db => _database() ?? throw new InvalidOperationException(NotOpenMessage);

    /// <summary>
    /// The only member that asks about the database without throwing; check it before calling
    /// anything else when a closed shop is expected.
    /// </summary>
    public bool IsOpen => _database() is not null;

    /// <summary>The shop's <i>local</i> time, taken from the database's clock.</summary>
    public DateTime Now => Db.Clock.LocalNow;

    public ShopSettings Settings() => new SettingsRepository(Db).Load();

    /// <summary>Every batch that still holds stock.</summary>
    public IReadOnlyList<ProductBatch> InStockBatches() => new ProductBatchRepository(Db).GetAll(activeOnly: true);

    public IReadOnlyList<ProductBatch> ExpiringBatches(int days) => new ProductBatchRepository(Db).GetExpiring(days);

    public IReadOnlyList<ProductBatch> ExpiredBatches() => new ProductBatchRepository(Db).GetExpired();

    public IReadOnlyList<Product> Products() => new ProductRepository(Db).GetAll(true);

    public Product? Product(long id) => new ProductRepository(Db).GetById(id);

    /// <summary>
    /// An empty query gives no results without touching the database; any other text, even
    /// whitespace, is passed to the repository.
    /// </summary>
    public IReadOnlyList<Product> Search(string query) =>
        query.Length == 0 ? Array.Empty<Product>() : new ProductRepository(Db).Search(query);

    /// <summary>One product's stock movement history.</summary>
    public IReadOnlyList<StockMovement> Movements(long productId) =>
        new ProductRepository(Db).GetMovementHistory(productId);

    /// <summary>
    /// Puts one product's stock right on behalf of the signed-in user.
    /// </summary>
    public StockAdjustmentResult Adjust(SignedInUser user, StockAdjustmentRequest request)
    {
        // The signed-in user is turned into the domain's account and permissions here, so the
        // adjustment service decides what this user may do.
        var (account, permissions) = Sales.DomainUser.From(user);
        return new StockAdjustmentService(Db).Adjust(account, permissions, request);
    }

    /// <summary>Products still waiting for their stock to be entered.</summary>
    public IReadOnlyList<Product> AwaitingPurchase() => new ProductRepository(Db).GetAwaitingPurchase();
}
