using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Branches;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// Batch reads and inserts. The SQL is identical on both backends
/// (no <c>RETURNING</c>).
/// </summary>
public sealed class ProductBatchRepository
{
    // Every listing carries its product's display fields and the supplier name.
    private const string JoinQuery =
        """
        SELECT pb.*,
               p.name    AS product_name,
               p.company,
               p.registration_no,
               p.technical_name,
               c.name    AS category_name,
               s.company_name AS supplier_name
        FROM product_batches pb
        JOIN products p ON pb.product_id = p.id
        LEFT JOIN categories c ON p.category_id = c.id
        LEFT JOIN suppliers s ON pb.supplier_id = s.id
        """;

    // Batches of an inactive PRODUCT are hidden even when the batch itself is
    // active — products are soft-deleted (is_active = 0) and, unlike batches,
    // nothing cascades from a soft delete, so their batches would otherwise
    // keep surfacing in sales (POS suggestions, CheckBarcode lookups) and stock
    // valuation after their product was deleted.
    private const string ActiveProduct = "AND p.is_active = 1";

    private readonly AgroDatabase database;

    public ProductBatchRepository(AgroDatabase database) => this.database = database;

    public IReadOnlyList<ProductBatch> GetAll(bool activeOnly = true)
        => database.Read(session => GetAll(session, activeOnly));

    public static IReadOnlyList<ProductBatch> GetAll(DbSession session, bool activeOnly = true)
    {
        var branchFilter = BranchStock.Filter(session, idColumn: "pb.id");
        var where = activeOnly
            ? $"WHERE pb.is_active = 1 AND pb.quantity > 0 {ActiveProduct}{branchFilter}"
            : $"WHERE pb.is_active = 1 {ActiveProduct}{branchFilter}";

        return session.Query(
                JoinQuery + " " + where + " ORDER BY p.name, pb.expiry_date ASC NULLS FIRST, pb.id ASC")
            .Select(ProductBatch.FromRow)
            .ToList();
    }

    public IReadOnlyList<ProductBatch> GetByProductId(long productId, bool withStock = false)
        => database.Read(session => GetByProductId(session, productId, withStock));

    public static IReadOnlyList<ProductBatch> GetByProductId(
        DbSession session, long productId, bool withStock = false)
    {
        var stockFilter = withStock ? "AND pb.quantity > 0" : string.Empty;
        // Batches without an expiry (NULL) sort as '9999-12-31' so they resolve
        // last for FIFO.
        return session.Query($"""
                {JoinQuery}
                WHERE pb.product_id = @productId AND pb.is_active = 1 {stockFilter} {ActiveProduct}{BranchStock.Filter(session, idColumn: "pb.id")}
                ORDER BY CASE WHEN pb.expiry_date IS NULL THEN '9999-12-31'
                              ELSE pb.expiry_date END ASC NULLS FIRST, pb.id ASC
                """, new { productId })
            .Select(ProductBatch.FromRow)
            .ToList();
    }

    public ProductBatch? FindByBatchNumber(long productId, string batchNumber)
        => database.Read(session => session.QuerySingleOrDefault(
                JoinQuery +
                $" WHERE pb.product_id = @productId AND pb.batch_number = @batchNumber AND pb.is_active = 1 {ActiveProduct}{BranchStock.Filter(session, idColumn: "pb.id")} ORDER BY pb.id",
                new { productId, batchNumber })
            is { } row
                ? ProductBatch.FromRow(row)
                : null);

    public IReadOnlyList<ProductBatch> GetExpiring(int days)
    {
        var now = database.Clock.LocalNow;
        var today = ExpiryRule.ExpiredBelow(now);
        var threshold = ExpiryRule.WarningBelow(now, days);
        return database.Read(session => session.Query($"""
                {JoinQuery}
                WHERE pb.is_active = 1 AND pb.quantity > 0 {ActiveProduct}{BranchStock.Filter(session, idColumn: "pb.id")}
                  AND pb.expiry_date IS NOT NULL
                  AND pb.expiry_date >= @today AND pb.expiry_date < @threshold
                ORDER BY pb.expiry_date ASC NULLS FIRST, pb.id
                """, new { today, threshold })
            .Select(ProductBatch.FromRow)
            .ToList());
    }

    public IReadOnlyList<ProductBatch> GetExpired()
    {
        var today = ExpiryRule.ExpiredBelow(database.Clock.LocalNow);
        return database.Read(session => session.Query($"""
                {JoinQuery}
                WHERE pb.is_active = 1 AND pb.quantity > 0 {ActiveProduct}{BranchStock.Filter(session, idColumn: "pb.id")}
                  AND pb.expiry_date IS NOT NULL AND pb.expiry_date < @today
                ORDER BY pb.expiry_date ASC NULLS FIRST, pb.id
                """, new { today })
            .Select(ProductBatch.FromRow)
            .ToList());
    }

    /// <summary>
    /// Inserts a batch in its own write transaction, stamped with the
    /// database clock's current time.
    /// </summary>
    internal long Insert(NewProductBatch batch)
        => database.Write(session => Insert(session, batch, session.Database.Clock.LocalNow.ToIso()));

    /// <summary>
    /// Inserts a batch as a participant, sharing the caller's session and
    /// clock-stamped <paramref name="now"/>.
    /// </summary>
    public static long Insert(DbSession session, NewProductBatch batch, string now)
    {
        var id = session.Insert("""
            INSERT INTO product_batches (product_id, batch_number, expiry_date, quantity, purchase_price, unit_type,
              pack_size, supplier_id, purchase_id, notes, is_active, created_at, updated_at)
            VALUES (@ProductId, @BatchNumber, @expiry, @q, @price, @UnitType, @PackSize, @SupplierId, @PurchaseId, @Notes, @active, @now, @now)
            """, new
        {
            batch.ProductId,
            batch.BatchNumber,
            expiry = batch.ExpiryDate?.ToDateOnly(),
            q = batch.Quantity.ToReal(),
            price = batch.PurchasePrice.ToReal(),
            batch.UnitType,
            batch.PackSize,
            batch.SupplierId,
            batch.PurchaseId,
            batch.Notes,
            active = batch.IsActive ? 1 : 0,
            now,
        });

        BranchStock.EnsureOwned(session, "product_batches", id);
        RowIdentity.For(session, "product_batches", id); // seed UUID at creation
        return id;
    }

    public decimal GetTotalQty(long productId)
        => database.Read(session => BranchStock.Total(session, productId));

    public decimal GetTotalStockValue()
        => database.Read(StockValuation.Total);

    public IReadOnlyDictionary<long, IReadOnlyList<ProductBatch>> GetAllGroupedByProduct()
        => InventoryView.Group(GetAll(true));

    /// <summary>
    /// Every <b>active</b> batch of an active product — zero-qty included, inactive excluded —
    /// optionally one category, name then expiry-asc nulls-first FIFO order.
    /// </summary>
    public IReadOnlyList<ProductBatch> GetStockRegister(long? categoryId = null)
    {
        var catFilter = categoryId is null ? string.Empty : "AND p.category_id = @categoryId";
        return database.Read(session => session.Query($"""
                {JoinQuery}
                WHERE pb.is_active = 1 {ActiveProduct} {catFilter}{BranchStock.Filter(session, idColumn: "pb.id")}
                ORDER BY p.name, pb.expiry_date ASC NULLS FIRST, pb.id
                """, new { categoryId })
            .Select(ProductBatch.FromRow)
            .ToList());
    }
}
