/*
 * Reads and writes the products table for the catalogue. Each public instance method opens its own
 * read or write session on the shared AgroDatabase, while the static Insert and Find run inside a
 * session the caller already holds. Most product reads select rows joined to their category name,
 * map them with Product.FromRow and then pass the list through BranchStock.WithBranchStock so the
 * quantities reflect the requester's branch. Branch filters are spliced into SQL placeholders only
 * once a session exists. Writes stamp times from the database clock and raise
 * CatalogEvents.ProductUpserted with a reason tag after they insert or change a row.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Audit;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Catalog;

/// Product catalogue data access: reads with branch stock, inserts with opening
/// stock, audited edits, soft deletes and sales rankings. Money is bound as REAL.
public sealed class ProductRepository
{
    /// <summary>
    /// Shared database handle; instance methods use only its Read, Write and Clock, so the
    /// repository holds no other state.
    /// </summary>
    private readonly AgroDatabase _database;

    public ProductRepository(AgroDatabase database) => _database = database;

    public IReadOnlyList<StockMovement> GetMovementHistory(long productId)
    {
        // Movements come with the creating user's name and batch number, newest first; rows
        // without created_at sort after dated ones, and equal times fall back to the higher id
        // first. The branch clause fills {{BRANCH}} against sm.id, and the LEFT JOINs keep
        // movements whose user or batch row is missing, leaving those names null.
        return _database.Read(session => session
            .Query(
                """
                SELECT sm.*, u.name as created_by_name, pb.batch_number
                FROM stock_movements sm
                LEFT JOIN users u ON sm.created_by = u.id
                LEFT JOIN product_batches pb ON sm.batch_id = pb.id
                WHERE sm.product_id = @productId{{BRANCH}}
                ORDER BY sm.created_at DESC NULLS LAST, sm.id DESC
                """
                    .Replace("{{BRANCH}}", BranchStock.Filter(session, "sm.id")),
                new { productId })
            .Select(StockMovement.FromRow)
            .ToList());
    }

    /// <summary>
    /// Lists products with category name and a batch-derived pack size, ordered by name then id so
    /// equal names keep a stable order; activeOnly false drops the WHERE and includes deactivated
    /// products.
    /// </summary>
    public IReadOnlyList<Product> GetAll(bool activeOnly = true)
    {
        // pack_size is only reported when the product's batches declare exactly
        // one non-blank size; none or several give null. Computed in one
        // grouped pass instead of a scalar subquery per row.
        string sql = """
            SELECT p.*, c.name as category_name, ps.pack_size AS pack_size
            FROM products p
            LEFT JOIN categories c ON p.category_id = c.id
            LEFT JOIN (SELECT pb.product_id,
                              CASE WHEN COUNT(DISTINCT pb.pack_size) = 1
                                   THEN MIN(pb.pack_size) END AS pack_size
                         FROM product_batches pb
                        WHERE pb.pack_size IS NOT NULL
                          AND pb.pack_size <> ''{{BRANCH}}
                        GROUP BY pb.product_id) ps ON ps.product_id = p.id
            {{ACTIVE}}
            ORDER BY p.name, p.id
            """
            .Replace("{{ACTIVE}}", activeOnly ? "WHERE p.is_active = 1" : string.Empty);
        return _database.Read(
            session =>
            {
                // The branch filter needs the open session, so {{BRANCH}} is filled here rather
                // than beside {{ACTIVE}} above. It sits in the pack-size subquery's WHERE, so only
                // batches passing it take part: two such batches of "1L" give "1L", while "1L" and
                // "500ml" give null.
                string table = sql.Replace("{{BRANCH}}", BranchStock.Filter(session, "pb.id"));
                // Branch stock is overlaid once, on the whole mapped list.
                return BranchStock.WithBranchStock(
                    session,
                    session
                        .Query(table)
                        .Select(Product.FromRow)
                        .ToList());
            });
    }

    // The former correlated per-product pack_size subquery, kept so tests can
    // check that it returns the same rows as GetAll.
    internal static string LegacyGetAllSql(bool activeOnly)
    {
        // Built by concatenation: the raw string ends with a blank line so the optional WHERE
        // lands on its own line, and the verbatim string supplies the newline before ORDER BY;
        // unlike GetAll it has no {{BRANCH}} placeholder.
        return
            """
            SELECT p.*, c.name as category_name,
                   (SELECT CASE WHEN COUNT(DISTINCT pb.pack_size) = 1
                                THEN MIN(pb.pack_size) END
                      FROM product_batches pb
                     WHERE pb.product_id = p.id
                       AND pb.pack_size IS NOT NULL
                       AND pb.pack_size <> '') AS pack_size
            FROM products p
            LEFT JOIN categories c ON p.category_id = c.id

            """
                + (activeOnly ? "WHERE p.is_active = 1" : string.Empty)
                + @"
ORDER BY p.name, p.id";
    }

    public Product? GetById(long id)
    {
        // Reuses Find inside the same read session, then overlays branch stock on whatever it
        // returned.
        return _database.Read(session => BranchStock.WithBranchStock(session, Find(session, id)));
    }

    /// Reads a product inside an already-open session, with the same
    /// category-joined row shape as GetById but without the branch stock overlay.
    public static Product? Find(DbSession session, long id)
    {
        const string SQL = "SELECT p.*, c.name as category_name " +
            "FROM products p LEFT JOIN categories c ON p.category_id = c.id " +
            "WHERE p.id = @id";
        // Gives null when no row has the id; inactive products are still returned, unlike the
        // barcode lookup.
        DbRow? row = session.QuerySingleOrDefault(SQL, new { id });
        return row is null ? null : Product.FromRow(row);
    }

    /// <summary>
    /// Only active products match, so the barcode of a deactivated product yields null here.
    /// </summary>
    public Product? GetByBarcode(string barcode)
    {
        return _database.Read(
            session =>
            {
                DbRow? row = session.QuerySingleOrDefault(
                    """
                    SELECT p.*, c.name as category_name
                    FROM products p
                    LEFT JOIN categories c ON p.category_id = c.id
                    WHERE p.barcode = @barcode AND p.is_active = 1
                    """,
                    new { barcode });
                // The branch overlay runs only when a row was found.
                return row is null ? null : BranchStock.WithBranchStock(session, Product.FromRow(row));
            });
    }

    public IReadOnlyList<Product> Search(string query)
    {
        // The raw text is wrapped in % on both sides and bound as @q, so "urea" matches a field
        // containing "granular urea" anywhere; any % or _ the user types keeps its LIKE wildcard
        // meaning.
        string q = "%" + query + "%";
        // At most 50 rows come back, then sorted by name and id; the branch overlay is applied
        // through Let after the list is built.
        return _database.Read(
            session =>
            {
                // Matches name, company, barcode, category and technical name
                // with the dialect's LIKE; name matches rank first.
                return session
                    .Query(
                        $"""
                        SELECT p.*, c.name as category_name
                        FROM products p
                        LEFT JOIN categories c ON p.category_id = c.id
                        WHERE p.is_active = 1 AND (
                          {session.Dialect.Like("p.name", "@q")} OR {session.Dialect.Like("p.company", "@q")} OR {session.Dialect.Like("p.barcode", "@q")}
                          OR {session.Dialect.Like("c.name", "@q")} OR {session.Dialect.Like("p.technical_name", "@q")}
                        )
                        ORDER BY
                          CASE WHEN {session.Dialect.Like("p.name", "@q")} THEN 0 ELSE 1 END NULLS FIRST,
                          p.name, p.id
                        LIMIT 50
                        """,
                        new { q })
                    .Select(Product.FromRow)
                    .ToList()
                    .Let(list => BranchStock.WithBranchStock(session, list));
            });
    }

    public IReadOnlyList<Product> SearchUrduName(string query)
    {
        // Same pattern as Search but matches only name_urdu, with no name-first ranking and the
        // same 50-row cap.
        return _database.Read(
            session => session
                .Query(
                    """
                    SELECT p.*, c.name as category_name
                    FROM products p
                    LEFT JOIN categories c ON p.category_id = c.id
                    WHERE p.is_active = 1 AND {{LIKE}}
                    ORDER BY p.name, p.id
                    LIMIT 50
                    """.Replace("{{LIKE}}", session.Dialect.Like("p.name_urdu", "@q")),
                    new { q = "%" + query + "%" })
                .Select(Product.FromRow)
                .ToList()
                .Let(list => BranchStock.WithBranchStock(session, list)));
    }

    public IReadOnlyList<Product> GetLowStock(int defaultThreshold = 10)
    {
        // A non-positive default falls back to 10, so GetLowStock(0) and GetLowStock(-5) both use
        // 10.
        int fallback = defaultThreshold > 0 ? defaultThreshold : 10;
        return _database.Read(
            session =>
            {
                // QuantitySql gives the branch-aware quantity expression for alias p, used both to
                // filter and to sort. A positive min_quantity wins over the fallback. Example:
                // min_quantity 0 with fallback 10 lists a product at quantity 10 but not 11, while
                // min_quantity 25 lists it up to 25.
                string quantity = BranchStock.QuantitySql(session, "p");
                return BranchStock.WithBranchStock(
                    session,
                    session
                        .Query(
                            $"""
                            SELECT p.*, c.name as category_name
                            FROM products p
                            LEFT JOIN categories c ON p.category_id = c.id
                            WHERE p.is_active = 1
                              AND {quantity} <= CASE WHEN p.min_quantity > 0 THEN p.min_quantity ELSE @fallback END
                            ORDER BY {quantity} ASC NULLS FIRST, p.id
                            """,
                            new { fallback })
                        .Select(Product.FromRow)
                        .ToList());
            });
    }

    /// Products with at least one active in-stock batch expiring within the
    /// next `days` days, soonest first, with ExpiryDate set to the soonest
    /// matching batch expiry.
    public IReadOnlyList<Product> GetExpiring(int days)
    {
        // Both bounds come from ExpiryRule on one clock reading. A batch qualifies when its expiry
        // is at or after the first and strictly before the second, a half-open window.
        DateTime now = _database.Clock.LocalNow;
        string today = ExpiryRule.ExpiredBelow(now);
        string threshold = ExpiryRule.WarningBelow(now, days);
        // The inner JOIN drops products with no qualifying batch. Only active batches with
        // quantity above zero, a non-null expiry and passing the branch filter count. Grouping by
        // p.id with c.name lets p.* be selected while MIN picks the soonest expiry, which replaces
        // ExpiryDate on each mapped product.
        return _database.Read(
            session => session
                .Query(
                    $"""
                    SELECT p.*, c.name as category_name,
                           MIN(pb.expiry_date) AS soonest_expiry_date
                    FROM products p
                    LEFT JOIN categories c ON p.category_id = c.id
                    JOIN product_batches pb ON pb.product_id = p.id
                    WHERE p.is_active = 1
                      AND pb.is_active = 1 AND pb.quantity > 0{BranchStock.Filter(session, "pb.id")}
                      AND pb.expiry_date IS NOT NULL
                      AND pb.expiry_date >= @today AND pb.expiry_date < @threshold
                    GROUP BY p.id, c.name
                    ORDER BY MIN(pb.expiry_date) ASC NULLS FIRST, p.id
                    """,
                    new { today, threshold })
                .Select(row => Product.FromRow(row) with { ExpiryDate = row.Text("soonest_expiry_date") })
                .ToList()
                .Let(list => BranchStock.WithBranchStock(session, list)));
    }

    public IReadOnlyList<Product> GetAwaitingPurchase()
    {
        // Active products whose own quantity column is positive while no active batch holds stock,
        // largest quantity first. This reads the product row's quantity with no branch filter and
        // no branch overlay.
        return _database.Read(
            session => session
                .Query(
                    """
                    SELECT p.*, c.name as category_name
                    FROM products p
                    LEFT JOIN categories c ON p.category_id = c.id
                    WHERE p.is_active = 1
                      AND p.quantity > 0
                      AND NOT EXISTS (
                        SELECT 1 FROM product_batches b
                        WHERE b.product_id = p.id AND b.is_active = 1 AND b.quantity > 0
                      )
                    ORDER BY p.quantity DESC, p.name ASC, p.id
                    """)
                .Select(Product.FromRow)
                .ToList());
    }

    public long Insert(ProductDraft draft, long? userId = null)
    {
        // Runs the static Insert inside a write session, so the product row, its opening stock and
        // the event go through one session.
        return _database.Write(session => Insert(session, draft, userId));
    }

    /// Inserts the product row and records its opening stock inside the
    /// caller's session.
    public static long Insert(DbSession session, ProductDraft draft, long? userId = null)
    {
        // One timestamp is taken and reused for created_at, updated_at and the opening stock
        // record, so they match exactly.
        string now = Now(session);
        // Batch number and expiry are stored on the product row only when the opening quantity is
        // positive; at zero or below both columns are null. name_urdu and image_path are always
        // inserted as NULL here.
        bool hasStock = draft.OpeningQuantity > 0;
        // CreditPrice is stored in the dealer_price column, a mapping Update repeats.
        long productId = session.Insert(
            """
            INSERT INTO products (name, name_urdu, company, category_id, barcode, product_type, registration_no,
              technical_name, formulation_type, unit_type, quantity, min_quantity, sale_price, dealer_price,
              wholesale_price, parchoon_price, bag_weight_kg, batch_number, expiry_date, purchase_price, image_path,
              description, is_active, created_at, updated_at)
            VALUES (@Name, NULL, @Company, @CategoryId, @Barcode, @ProductType, @RegistrationNo,
              @TechnicalName, @FormulationType, @UnitType, @quantity, @minQuantity, @salePrice, @creditPrice,
              @wholesalePrice, @parchoonPrice, @bagWeightKg, @batchNumber, @expiry, @purchasePrice, NULL,
              @Description, @active, @now, @now)
            """,
            new
            {
                draft.Name,
                draft.Company,
                draft.CategoryId,
                draft.Barcode,
                draft.ProductType,
                draft.RegistrationNo,
                draft.TechnicalName,
                draft.FormulationType,
                draft.UnitType,
                quantity = draft.OpeningQuantity.ToReal(),
                minQuantity = draft.MinQuantity.ToReal(),
                salePrice = draft.SalePrice.ToReal(),
                creditPrice = draft.CreditPrice.ToReal(),
                wholesalePrice = draft.WholesalePrice.ToReal(),
                parchoonPrice = draft.ParchoonPrice.ToReal(),
                bagWeightKg = draft.BagWeightKg.ToReal(),
                purchasePrice = draft.PurchasePrice.ToReal(),
                draft.Description,
                active = draft.IsActive ? 1 : 0,
                now,
                batchNumber = hasStock ? OpeningStock.BatchNumber(draft.OpeningBatchNumber) : null,
                expiry = hasStock && draft.OpeningExpiry is { } date ? LegacyDates.ToDateOnly(date) : null,
            });
        // The opening stock record gets the new product id and the label "Opening Stock". It is
        // called whatever the opening quantity, because the hasStock test above only decides the
        // product row's batch and expiry columns.
        OpeningStock.Record(
            session,
            productId,
            draft.OpeningQuantity,
            draft.PurchasePrice,
            draft.UnitType,
            draft.BagWeightKg,
            draft.OpeningBatchNumber,
            draft.OpeningExpiry,
            userId,
            now,
            "Opening Stock");
        // The creation event is raised in the same session, after the stock write.
        CatalogEvents.ProductUpserted(session, productId, "created");
        return productId;
    }

    /// Columns whose before/after change is written to the audit log on update.
    public static readonly IReadOnlyList<string> AuditedFields =
        ["min_quantity", "sale_price", "dealer_price", "wholesale_price", "parchoon_price", "purchase_price"];

    public int Update(long id, ProductDraft draft, long? userId)
    {
        // Rewrites the editable columns from the draft but leaves quantity and created_at
        // untouched. Setting IsActive back to true re-activates a switched-off or deleted product.
        return _database.Write(
            session =>
            {
                // Switching off a product that still has stock needs the
                // user's confirmation first.
                if (!draft.IsActive && !draft.ConfirmSwitchOff)
                {
                    // Only the current flag and unit are read. A product that is already inactive,
                    // or not found, skips the question, so re-saving a switched-off product never
                    // prompts.
                    DbRow? current = session.QuerySingleOrDefault(
                        "SELECT is_active, unit_type FROM products WHERE id = @id LIMIT 1",
                        new { id });
                    if (current is not null && current.Bool("is_active", true))
                    {
                        // On-hand is the sum over every active batch of the product, with no
                        // branch filter, and is 0 when there are none.
                        decimal onHand = session.Scalar(
                            "SELECT COALESCE(SUM(quantity),0) as q FROM product_batches " +
                            "WHERE product_id = @id AND is_active = 1",
                            new { id }).FromDbOrZero();
                        // Anything above 0.001 counts as stock, so a leftover 0.0004 does not
                        // block the switch-off. The exception carries SwitchOffHasStockCode, the
                        // question text and the field name is_active.
                        if (onHand > 0.001m)
                        {
                            throw new DomainException(
                                SwitchOffHasStockCode,
                                SwitchOffQuestion(onHand, current.Text("unit_type")),
                                "is_active");
                        }
                    }
                }

                // The before-row is read inside this transaction, only when an
                // actor is given.
                DbRow? before = userId is not null
                    ? session.QuerySingleOrDefault("SELECT * FROM products WHERE id = @id LIMIT 1", new { id })
                    : null;
                string now = Now(session);
                // The six audited values are converted once and serve both as bind parameters and
                // as the audit after-values, so the log records exactly what was written; keys
                // match AuditedFields, with dealer_price fed from CreditPrice.
                var columnValues = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["min_quantity"] = draft.MinQuantity.ToReal(),
                    ["sale_price"] = draft.SalePrice.ToReal(),
                    ["dealer_price"] = draft.CreditPrice.ToReal(),
                    ["wholesale_price"] = draft.WholesalePrice.ToReal(),
                    ["parchoon_price"] = draft.ParchoonPrice.ToReal(),
                    ["purchase_price"] = draft.PurchasePrice.ToReal(),
                };
                // changed is the number of rows matched by id, 0 when no product has that id.
                int changed = session.Execute(
                    """
                    UPDATE products SET name = @Name, company = @Company, category_id = @CategoryId, barcode = @Barcode,
                      product_type = @ProductType, registration_no = @RegistrationNo, technical_name = @TechnicalName,
                      formulation_type = @FormulationType, unit_type = @UnitType, min_quantity = @minQuantity,
                      sale_price = @salePrice, dealer_price = @creditPrice, wholesale_price = @wholesalePrice,
                      parchoon_price = @parchoonPrice, bag_weight_kg = @bagWeightKg, purchase_price = @purchasePrice,
                      description = @Description, is_active = @active, updated_at = @now
                    WHERE id = @id
                    """,
                    new
                    {
                        draft.Name,
                        draft.Company,
                        draft.CategoryId,
                        draft.Barcode,
                        draft.ProductType,
                        draft.RegistrationNo,
                        draft.TechnicalName,
                        draft.FormulationType,
                        draft.UnitType,
                        minQuantity = columnValues["min_quantity"],
                        salePrice = columnValues["sale_price"],
                        creditPrice = columnValues["dealer_price"],
                        wholesalePrice = columnValues["wholesale_price"],
                        parchoonPrice = columnValues["parchoon_price"],
                        bagWeightKg = draft.BagWeightKg.ToReal(),
                        purchasePrice = columnValues["purchase_price"],
                        draft.Description,
                        active = draft.IsActive ? 1 : 0,
                        now,
                        id,
                    });
                // Auditing needs both a before-row and an actor. beforeValues carries every column
                // of the old row, and the AuditedFields set passed alongside names the columns
                // compared.
                if (before is not null && userId is long stamp)
                {
                    var beforeValues = before.Columns.ToDictionary(
                        column => column,
                        column => before.Raw(column),
                        StringComparer.Ordinal);
                    AuditLog.Record(
                        session, "product", id, draft.Name, beforeValues, columnValues, stamp,
                        AuditedFields.ToHashSet(StringComparer.Ordinal));
                }

                // The update event is raised only when a row matched.
                if (changed > 0)
                    CatalogEvents.ProductUpserted(session, id, "updated");
                return changed;
            });
    }

    public int UpdateQuantity(long productId, decimal newQuantity)
    {
        return _database.Write(
            session =>
            {
                // Overwrites the product row's quantity column directly without touching any
                // batch. The event, tagged quantity_cache, is raised only when the id matched.
                int changed = session.Execute(
                    "UPDATE products SET quantity = @q, updated_at = @now WHERE id = @productId",
                    new { q = newQuantity.ToReal(), now = Now(session), productId });
                if (changed > 0)
                    CatalogEvents.ProductUpserted(session, productId, "quantity_cache");
                return changed;
            });
    }

    /// Distinct code from `product_has_stock`: a switch-OFF is recoverable
    /// (re-activate) while a DELETE is not.
    public const string SwitchOffHasStockCode = "product_switch_off_has_stock";

    /// <summary>
    /// The text holds the quantity formatted by Qty, then one space and the trimmed unit when the
    /// unit is not blank. So 12 with unit " bags " reads "It has " plus the Qty text, " bags in
    /// stock; …", and a blank unit omits that part.
    /// </summary>
    public static string SwitchOffQuestion(decimal onHand, string unit) =>
        $"It has {onHand.Qty()}" +
        (string.IsNullOrWhiteSpace(unit) ? string.Empty : " " + unit.Trim()) +
        " in stock; switch it off anyway? It will be hidden from the till and the pickers; its stock and history stay.";

    /// Deactivates a product; refused while its active batches still hold stock.
    public int Delete(long id)
    {
        return _database.Write(
            session =>
            {
                // Stock is summed over active batches regardless of branch. More than 0.001
                // refuses with product_has_stock, and the message shows the total with no
                // decimals.
                decimal current = session.Scalar(
                    "SELECT COALESCE(SUM(quantity),0) as q FROM product_batches WHERE product_id = @id AND is_active = 1",
                    new { id }).FromDbOrZero();
                if (current > 0.001m)
                    throw new DomainException(
                        "product_has_stock",
                        "This product still has " + DartText.ToStringAsFixed(current.ToReal(), 0) +
                        " in stock — sell or adjust it down first, then delete.");
                // Soft delete: the row stays with is_active 0 and its batches are left as they
                // are.
                int changed = session.Execute(
                    "UPDATE products SET is_active = @inactive WHERE id = @id",
                    new { inactive = 0, id });
                if (changed > 0)
                    CatalogEvents.ProductUpserted(session, id, "deactivated");
                return changed;
            });
    }

    public decimal GetTotalStockValue() =>
        _database.Read(StockValuation.Total);

    public IReadOnlyList<TopSellingProduct> GetTopSelling(
        int limit = 10,
        DateTime? from = null,
        DateTime? to = null)
    {
        // With no range given, the window is the 30 days up to now, and passing only from keeps
        // the end at now. Both ends are ISO text compared with BETWEEN, so both are inclusive.
        DateTime now = _database.Clock.LocalNow;
        string fromStr = (from ?? now.AddDays(-30)).ToIso();
        string toStr = (to ?? now).ToIso();
        // Returns are pre-aggregated per product in rt and joined onto every sale item row of that
        // product, so each rt column is taken with MAX rather than summed once per item. Example:
        // sale rows of 2, 3 and 5 with 4 returned give total_qty 10 - 4 = 6. Rows with a positive
        // loose_kg_per_bag add quantity times kg per bag to loose_kg instead of full_qty. Their
        // unit type is nulled, so MAX reports a full-unit type.
        string sql = """
            SELECT si.product_id,
                   MAX(si.product_name) as product_name,
                   SUM(si.quantity) - COALESCE(MAX(rt.qty), 0) as total_qty,
                   SUM(si.total) - COALESCE(MAX(rt.total), 0) as total_amount,
                   SUM(CASE WHEN si.loose_kg_per_bag > 0 THEN 0 ELSE si.quantity END) - COALESCE(MAX(rt.full_qty), 0) as full_qty,
                   SUM(CASE WHEN si.loose_kg_per_bag > 0 THEN si.quantity * si.loose_kg_per_bag ELSE 0 END) - COALESCE(MAX(rt.loose_kg), 0) as loose_kg,
                   MAX(CASE WHEN si.loose_kg_per_bag > 0 THEN NULL ELSE si.unit_type END) as unit_type
            FROM sale_items si
            JOIN sales s ON si.sale_id = s.id
            LEFT JOIN (
              SELECT r.product_id,
                     SUM(r.quantity) as qty,
                     SUM(r.total) as total,
                     SUM(CASE WHEN r.kg_per_bag > 0 THEN 0 ELSE r.quantity END) as full_qty,
                     SUM(CASE WHEN r.kg_per_bag > 0 THEN r.quantity * r.kg_per_bag ELSE 0 END) as loose_kg
              FROM (
                SELECT sri.product_id, sri.quantity, sri.total, sr.return_date, osi.loose_kg_per_bag as kg_per_bag
                  FROM sale_return_items sri
                  JOIN sale_returns sr ON sri.sale_return_id = sr.id
                  LEFT JOIN sale_items osi ON osi.id = sri.sale_item_id{{R_BRANCH}}
                UNION ALL
                SELECT wri.product_id, wri.quantity, wri.total, wr.return_date, owi.loose_kg_per_bag as kg_per_bag
                  FROM wholesale_return_items wri
                  JOIN wholesale_returns wr ON wri.sale_return_id = wr.id
                  LEFT JOIN wholesale_sale_items owi ON owi.id = wri.sale_item_id{{W_BRANCH}}
              ) r
              WHERE r.return_date BETWEEN @fromStr AND @toStr
              GROUP BY r.product_id
            ) rt ON rt.product_id = si.product_id
            WHERE s.sale_date BETWEEN @fromStr AND @toStr AND s.status = 'Completed'{{BRANCH}}
            GROUP BY si.product_id
            ORDER BY total_qty DESC NULLS LAST, si.product_id
            LIMIT @limit
            """;
        return _database.Read(
            session =>
            {
                // Sales and both kinds of returns are limited to the
                // requester's branch scope.
                Data.Branches.BranchScope scope = BranchStock.Scope(session);
                // Return branch predicates are full WHERE clauses placed after each union member's
                // LEFT JOIN, tested against the return item ids. An all-branch scope leaves them
                // empty. Returns are picked by return_date in the same window, not by the status
                // of their sale.
                string saleReturnBranch = scope.IsAll ? string.Empty : " WHERE " + scope.Predicate("sri.id");
                string wholesaleReturnBranch = scope.IsAll ? string.Empty : " WHERE " + scope.Predicate("wri.id");
                // Products without returns get null rt columns, which COALESCE turns into 0. Rows
                // are ordered by net quantity, highest first, ties broken by product id, and
                // capped at limit.
                return session
                    .Query(
                        sql.Replace("{{R_BRANCH}}", saleReturnBranch)
                           .Replace("{{W_BRANCH}}", wholesaleReturnBranch)
                           .Replace("{{BRANCH}}", scope.Filter("si.id")),
                        new { fromStr, toStr, limit })
                    .Select(
                        r => new TopSellingProduct(
                            r.Long("product_id"),
                            r.TextOrEmpty("product_name"),
                            r.Dec("total_qty"),
                            r.Dec("total_amount"),
                            r.Dec("full_qty"),
                            r.Dec("loose_kg"),
                            r.Text("unit_type")))
                    .ToList();
            });
    }

    /// Current local time from the database clock, as ISO text.
    private static string Now(DbSession session) => session.Database.Clock.LocalNow.ToIso();
}
