using QuavaRix.Data;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Ledger;

/// <summary>
/// Builds the three party statements: the ledger, a running balance and the running
/// figures for the party. Each one is the party's own record of money between itself and
/// this shop.
///
/// <para>The supplier report surfaces the supplier's own <c>ledgers</c> row under the shop's
/// sign (see <see cref="SupplierEntries"/>), so its balance runs in this shop's terms.</para>
/// </summary>
public static class LedgerStatements
{
    /// <summary>
    /// A customer's ledger, balance and running figures.
    /// Null when the customer does not exist.
    /// </summary>
    public static CustomerStatement? Customer(DbSession session, long customerId)
    {
        Customer? customer = CustomerRepository.GetById(session, customerId);
        if (customer is null)
        {
            return null;
        }

        // The item lookup takes only the sale ids referenced by these entries, so items are
        // fetched once for the whole statement instead of once per line.
        IReadOnlyList<LedgerEntry> entries = LedgerPosting.Entries(session, "customer", customerId);
        IReadOnlyDictionary<long, IReadOnlyList<string>> items = StatementQueries.ItemsForSales(
            session, ReferencedIds(entries, "sale"));
        List<StatementLine> lines = Lines(session, entries, "sale", items, StatementTags.Customer);

        CustomerSaleTotals totals = StatementQueries.CustomerSaleTotals(session, customerId);
        TwoWayTotals purchases = StatementQueries.CustomerTwoWayTotals(session, customerId);
        return new CustomerStatement(customer, lines, totals, purchases);
    }

    /// <summary>
    /// A supplier's ledger, balance and running figures, descending from
    /// <paramref name="session"/>'s local today. Null when unknown.
    /// </summary>
    public static SupplierStatement? Supplier(DbSession session, long supplierId, StockLabel? stockLabel = null)
    {
        Supplier? supplier = SupplierRepository.GetById(session, supplierId);
        if (supplier is null)
        {
            return null;
        }

        IReadOnlyList<LedgerEntry> entries = SupplierEntries(session, supplierId);
        IReadOnlyDictionary<long, IReadOnlyList<string>> items = StatementQueries.ItemsForPurchases(
            session, ReferencedIds(entries, "purchase"), stockLabel);
        List<StatementLine> lines = Lines(session, entries, "purchase", items, StatementTags.Supplier);

        PurchaseTotals totals = StatementQueries.SupplierPurchaseTotals(session, supplierId);
        SupplierSaleTotals sales = StatementQueries.SupplierSaleTotals(session, supplierId);
        return new SupplierStatement(supplier, lines, totals, sales);
    }

    /// <summary>
    /// A shop's settlement ledger, descending from the session's local today. Null when unknown.
    /// </summary>
    public static ShopStatement? Shop(DbSession session, long shopId)
    {
        QuavaRix.Domain.Parties.Shop? shop = ShopRepository.GetById(session, shopId);
        if (shop is null)
        {
            return null;
        }

        // Shops are keyed directly under their own ledger type, with no sign change, unlike
        // suppliers.
        IReadOnlyList<LedgerEntry> entries = LedgerPosting.Entries(session, "shop", shopId);
        // A settlement has no item lines; the reference is reported through the
        // description like every transaction without items.
        List<StatementLine> lines = Lines(session, entries, null, new Dictionary<long, IReadOnlyList<string>>(), StatementTags.Shop);

        ShopSaleTotals totals = StatementQueries.ShopSaleTotals(session, shopId);
        TwoWayTotals purchases = StatementQueries.ShopPurchaseTotals(session, shopId);
        return new ShopStatement(shop, lines, totals, purchases);
    }

    /// <summary>
    /// The supplier's ledger entries. See <see cref="PartyBalance.LedgerKeyForSupplier"/> for
    /// how each supplier record is keyed; entries kept under another ledger type are
    /// surfaced under this shop's sign, with amount and balance negated.
    /// </summary>
    public static IReadOnlyList<LedgerEntry> SupplierEntries(DbSession session, long supplierId)
    {
        LedgerKey key = PartyBalance.LedgerKeyForSupplier(session, supplierId);
        IReadOnlyList<LedgerEntry> entries = LedgerPosting.Entries(session, key.Type, key.Id);
        // A supplier keyed under its own ledger type already carries the shop's sign and is
        // returned unchanged.
        if (key.Type == "supplier")
        {
            return entries;
        }

        // Entries kept under another party's ledger carry that party's sign, so both the amount
        // and the running balance are negated; a credit of 500 there reads as -500 here.
        return entries.Select(e => e with { Amount = -e.Amount, BalanceAfter = -e.BalanceAfter }).ToList();
    }

    /// <summary>
    /// Only entries of the given reference type are taken, and each of those is read as having a
    /// reference id; an entry of that type without one would throw here.
    /// </summary>
    private static IEnumerable<long> ReferencedIds(IEnumerable<LedgerEntry> entries, string referenceType)
        => entries.Where(e => e.ReferenceType == referenceType)
                  .Select(e => e.ReferenceId!.Value);

    /// <summary>The statement body, descending, every figure carried once per entry.</summary>
    private static List<StatementLine> Lines(
        DbSession session,
        IReadOnlyList<LedgerEntry> entries,
        string? itemReference,
        IReadOnlyDictionary<long, IReadOnlyList<string>> items,
        Func<string, decimal, StatementTag> tag)
    {
        DateTime today = session.Database.Clock.LocalNow;

        // The running balance is chained from the entries in descending order against the
        // session's local today, so every line carries the balance after its own entry.
        return LedgerBalance.ChainDescending(entries, today)
            .Select(step =>
            {
                LedgerEntry entry = step.Entry;
                // Item lines are attached only when the entry refers to the statement's own
                // transaction kind and its id was found in the item map; every other entry gets an
                // empty list.
                IReadOnlyList<string> itemLines = itemReference is not null
                    && entry.ReferenceType == itemReference
                    && entry.ReferenceId is { } id
                    && items.TryGetValue(id, out IReadOnlyList<string>? found)
                    ? found
                    : Array.Empty<string>();

                // An entry without a description falls back to its transaction type, so the
                // headline always has text.
                string note = entry.Description ?? entry.TransactionType;
                return new StatementLine(
                    entry,
                    step.Balance,
                    tag(entry.TransactionType, entry.Amount),
                    LedgerNote.Headline(note, itemLines),
                    itemLines,
                    LedgerNote.Reference(entry.Description));
            })
            .ToList();
    }
}
