using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Sync;

/// <summary>
/// The re-derivation after a merge: every touched product's stock figure is brought back
/// to the sum of its batches, and every touched bank account's balance is rebuilt.
/// </summary>
public sealed class MasterRules : IMasterRules
{
    /// <summary>The one shared instance.</summary>
    public static readonly MasterRules Instance = new MasterRules();

    public void Recompute(DbSession session, IReadOnlyList<RowChange> merged)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(merged);

        // Which products and accounts the merge touched. The batch rows name their product;
        // the product and account rows name themselves.
        SortedSet<long> products = [];
        SortedSet<long> accounts = [];
        foreach (RowChange change in merged)
        {
            // Table names are compared in lower case, so the casing a change arrives with does not
            // matter.
            switch (change.Table.ToLowerInvariant())
            {
                case "product_batches":
                    // A batch row without a whole-number product_id is skipped, so its product is
                    // not recomputed.
                    if (change.Values.GetValueOrDefault("product_id") is long product)
                    {
                        products.Add(product);
                    }
                    break;
                case "products":
                    if (change.Id is { } productId)
                    {
                        products.Add(productId);
                    }
                    break;
                case "bank_accounts":
                    if (change.Id is { } accountId)
                    {
                        accounts.Add(accountId);
                    }
                    break;
            }
        }

        // A product whose cached quantity already equals its batches' sum is left alone, so a
        // merge that changed nothing writes nothing; a missing or differing figure is recomputed.
        string now = LegacyDates.ToIso(session.Database.Clock.LocalNow);
        foreach (long product in products)
        {
            // A NULL quantity comes back as null and never equals the batch total, so it is always
            // recomputed.
            decimal? cached = Dec.FromDb(session.Scalar("SELECT quantity FROM products WHERE id = @product", new { product }));
            if (cached != StockCache.Total(session, product))
            {
                StockCache.Recompute(session, product, now);
            }
        }
        foreach (long account in accounts)
        {
            // Every touched account is rebuilt, with no check for an unchanged balance as products
            // get.
            AccountPosting.Rebuild(session, account);
        }
    }
}
