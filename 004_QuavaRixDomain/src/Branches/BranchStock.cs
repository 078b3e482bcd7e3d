using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Domain.Catalog;

namespace QuavaRix.Domain.Branches;

/// <summary>
/// One branch's view of stock (<see cref="BranchScope"/>): quantities read in the session's scope,
/// and the checks that a stock write belongs to the branch of the session that makes it.
/// A scope that covers everything keeps the products' own quantities and filters nothing.
/// </summary>
public static class BranchStock
{
    public const string NoBranchCode = "branch_not_chosen";
    public const string OtherBranchCode = "branch_other";

    public const string NoBranchMessage =
        "Choose this PC's branch first: in a shop with several branches, stock is sold, received and adjusted branch by branch.";

    /// <summary>The scope used for reading quantities (never throws).</summary>
    public static BranchScope Scope(DbSession session) => BranchContext.Of(session);

    /// <summary>The scope used when the operation is about to write (throws when the PC has no branch).</summary>
    public static BranchScope ForWrite(DbSession session)
    {
        var scope = BranchContext.Of(session);
        // Reads may run without a branch, but no stock write is allowed until the PC has one.
        if (!scope.AllowsStockWrites)
        {
            throw new DomainException(NoBranchCode, NoBranchMessage);
        }

        return scope;
    }

    /// <summary>
    /// The branch a stock write lands in: the write scope's branch, else the PC's named branch,
    /// else the home branch, else branch 1.
    /// </summary>
    public static long ActingBranch(DbSession session) =>
        ForWrite(session).Branch ?? BranchContext.NamedBranch ?? BranchContext.Home(session.Database) ?? 1L;

    /// <summary>The read scope's filter for the given id column, or empty when nothing is filtered.</summary>
    public static string Filter(DbSession session, string idColumn) => Scope(session).Filter(idColumn);

    /// <summary>The write scope's filter for the given id column; throws when the PC has no branch.</summary>
    public static string WriteFilter(DbSession session, string idColumn) => ForWrite(session).Filter(idColumn);

    /// <summary>
    /// Sellable quantity of one product in the session's scope.
    /// </summary>
    public static decimal Total(DbSession session, long productId) =>
        Dec.FromDbOrZero(session.Scalar(
            "SELECT COALESCE(SUM(quantity),0) as t FROM product_batches WHERE product_id = @productId AND is_active = 1" + Filter(session, "id"),
            new { productId }));

    /// <summary>
    /// Every product's quantity in the session's scope, in one query instead of a per-product loop.
    /// Null means "this scope keeps the row's own Quantity" (the scope that covers everything).
    /// </summary>
    public static IReadOnlyDictionary<long, decimal>? Totals(DbSession session)
    {
        // An all-covering scope returns null so callers keep the product's own quantity instead of
        // an empty map.
        var scope = Scope(session);
        if (scope.IsAll)
        {
            return null;
        }

        return session.Query(
                $"SELECT product_id, COALESCE(SUM(quantity),0) AS q FROM product_batches WHERE is_active = 1{scope.Filter("id")} GROUP BY product_id")
            .ToDictionary(r => r.Long("product_id", 0), r => r.Dec("q"));
    }

    /// <summary>Copies with this branch's stock.</summary>
    public static IReadOnlyList<Product> WithBranchStock(DbSession session, IReadOnlyList<Product> products)
    {
        ArgumentNullException.ThrowIfNull(products);

        // No query is run for an empty list.
        var totals = products.Count == 0 ? null : Totals(session);
        return totals is null
            ? products
            : products.Select(p => p with { Quantity = totals.GetValueOrDefault(p.Id) }).ToList();
    }

    /// <summary><see cref="WithBranchStock(DbSession, IReadOnlyList{Product})"/> for one product.</summary>
    public static Product? WithBranchStock(DbSession session, Product? product) =>
        product is null || Scope(session).IsAll ? product : product with { Quantity = Total(session, product.Id) };

    /// <summary>
    /// The SQL expression for a product's quantity in the session's scope: the product's own column
    /// when the scope covers everything, otherwise a sum over the scope's active batches.
    /// </summary>
    public static string QuantitySql(DbSession session, string productAlias = "p")
    {
        var scope = Scope(session);
        return scope.IsAll
            ? $"{productAlias}.quantity"
            : $"COALESCE((SELECT SUM(bq.quantity) FROM product_batches bq WHERE bq.product_id = {productAlias}.id AND bq.is_active = 1{scope.Filter("bq.id")}), 0)";
    }

    /// <summary>
    /// The write-time backstop: a row the acting write scope does not own must never be saved.
    /// </summary>
    public static void EnsureOwned(DbSession session, string table, long id)
    {
        // Checked against the write scope, so it throws when the PC has no branch before checking
        // ownership.
        if (!ForWrite(session).Owns(id))
        {
            throw new DomainException(
                OtherBranchCode,
                $"This PC cannot save stock for its branch yet: the new row would belong to another branch. Nothing was saved. Sign in to the shop again, or call QuavaRix support. ({table} {id})");
        }
    }
}
