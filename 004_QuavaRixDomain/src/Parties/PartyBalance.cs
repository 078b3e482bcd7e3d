namespace QuavaRix.Domain.Parties;

using QuavaRix.Data;
using QuavaRix.Domain.Ledger;
using static QuavaRix.Core.Dec;

/// <summary>
/// The live-balance mechanics for parties: which ledger bucket a party's balance lives in,
/// how a delta is signed for that bucket, and how a written balance is mirrored onto a
/// linked record with the opposite sign.
/// </summary>
public static class PartyBalance
{
    /// <summary>
    /// Signed contribution of a delta to its <b>ledger</b> entity's balance: the amount as-is
    /// when the source side is the ledger entity's own type, negated when it lands on a
    /// different type's bucket (e.g. a linked supplier whose ledger is its customer or shop).
    /// </summary>
    public static decimal SignFor(string sourceSide, string ledgerType, decimal amount) =>
        sourceSide == ledgerType ? amount : -amount;

    /// <summary>
    /// The ledger bucket for a customer's own account — the customer itself. Kept as a
    /// method (rather than letting every caller write the literal) so the bucket choice sits
    /// behind the same seam as <see cref="LedgerKeyForSupplier"/>.
    /// </summary>
    public static LedgerKey LedgerKeyForCustomer(long customerId) => new("customer", customerId);

    /// <summary>The ledger bucket for a shop's own account — the shop itself.</summary>
    public static LedgerKey LedgerKeyForShop(long shopId) => new("shop", shopId);

    /// <summary>
    /// A supplier's <i>ledger bucket</i> — the entity its balance is backed by. An
    /// unlinked supplier is its own bucket. A linked one shares a bucket with its
    /// <i>other side</i> — a <b>shop</b> if it has one, else its <b>customer</b>.
    /// </summary>
    public static LedgerKey LedgerKeyForSupplier(DbSession session, long supplierId)
    {
        var row = session.QuerySingleOrDefault(
            "SELECT linked_customer_id, linked_shop_id FROM suppliers WHERE id = @supplierId", new { supplierId });
        // No supplier row means no link to follow, so the supplier is treated as its own bucket
        // instead of failing.
        if (row == null) return new LedgerKey("supplier", supplierId);
        long? linkedShop = row.NullableLong("linked_shop_id");
        // A linked shop wins over a linked customer, so a supplier linked to both is always backed
        // by the shop. This order must match the supplier branch in WriteBalance.
        if (linkedShop is long shop) return new LedgerKey("shop", shop);
        long? linked = row.NullableLong("linked_customer_id");
        return linked is long customer
            ? new LedgerKey("customer", customer)
            : new LedgerKey("supplier", supplierId);
    }

    /// <summary>The supplier's customer twin (its other side), if linked — else <c>null</c>.</summary>
    public static long? LinkedCustomerOf(DbSession session, long supplierId) =>
        session.QuerySingleOrDefault(
            "SELECT linked_customer_id FROM suppliers WHERE id = @supplierId", new { supplierId })?.NullableLong("linked_customer_id");

    /// <summary>The customer's supplier twin (its other side), if linked — else <c>null</c>.</summary>
    public static long? LinkedSupplierOf(DbSession session, long customerId) =>
        session.QuerySingleOrDefault(
            "SELECT linked_supplier_id FROM customers WHERE id = @customerId", new { customerId })?.NullableLong("linked_supplier_id");

    /// <summary>The shop's supplier twin (its other side), if linked — else <c>null</c>.</summary>
    public static long? LinkedSupplierOfShop(DbSession session, long shopId) =>
        session.QuerySingleOrDefault(
            "SELECT linked_supplier_id FROM shops WHERE id = @shopId", new { shopId })?.NullableLong("linked_supplier_id");

    /// <summary>The supplier's shop twin (its other side), if a shop is linked — else <c>null</c>.</summary>
    public static long? LinkedShopOf(DbSession session, long supplierId) =>
        session.QuerySingleOrDefault(
            "SELECT linked_shop_id FROM suppliers WHERE id = @supplierId", new { supplierId })?.NullableLong("linked_shop_id");

    /// <summary>
    /// Current running balance of a ledger entity, read from its table's cached
    /// <c>balance</c> column; <c>0</c> when the row does not exist.
    /// </summary>
    public static decimal BalanceFor(DbSession session, string entityType, long entityId)
    {
        // The table name is concatenated into the SQL, so it must come from TableFor and never
        // from caller text; only the id is a parameter.
        string table = LedgerEntity.TableFor(entityType);
        var row = session.QuerySingleOrDefault("SELECT balance FROM " + table + " WHERE id = @entityId", new { entityId });
        // A missing row reads as zero, so a delta applied to an absent entity is computed from
        // zero and its UPDATE then matches no row.
        return row?.Dec("balance") ?? 0m;
    }

    /// <summary>
    /// Write a ledger entity's running balance and, when the record is linked, mirror it to
    /// its other side with the <b>opposite sign</b>: shop→supplier, customer→supplier, and
    /// supplier→shop (or, without a linked shop, supplier→customer). This must run
    /// <b>inside</b> an existing transaction; it does not open one itself.
    /// </summary>
    public static void WriteBalance(DbSession session, string entityType, long entityId, decimal newBalance, string now)
    {
        // Balances are stored as real numbers, so the decimal is converted here. Decimal precision
        // beyond what a double holds is lost on write.
        double amount = newBalance.ToReal();
        double mirrored = (-newBalance).ToReal(); // the other side carries the opposite balance sign
        switch (entityType)
        {
            case "shop":
                session.Execute("UPDATE shops SET balance = @balance, updated_at = @now WHERE id = @entityId",
                    new { balance = amount, now, entityId });
                // The mirror is a full overwrite with the negated balance, not a delta. With the
                // shop at 1500, the linked supplier is set to -1500 whatever it held before.
                if (LinkedSupplierOfShop(session, entityId) is long shopSupplier)
                    session.Execute("UPDATE suppliers SET balance = @mirrored, updated_at = @now WHERE id = @shopSupplier",
                        new { mirrored, now, shopSupplier });
                break;
            case "customer":
                session.Execute("UPDATE customers SET balance = @balance, updated_at = @now WHERE id = @entityId",
                    new { balance = amount, now, entityId });
                if (LinkedSupplierOf(session, entityId) is long customerSupplier)
                    session.Execute("UPDATE suppliers SET balance = @mirrored, updated_at = @now WHERE id = @customerSupplier",
                        new { mirrored, now, customerSupplier });
                break;
            // A supplier is its own ledger only when it has no shop and no customer link, so this
            // branch normally runs for unlinked suppliers and its mirror steps find nothing.
            case "supplier":
                session.Execute("UPDATE suppliers SET balance = @balance, updated_at = @now WHERE id = @entityId",
                    new { balance = amount, now, entityId });
                // The shop is checked before the customer, the same priority LedgerKeyForSupplier
                // uses, so the mirror lands on the same bucket the balance was read from.
                if (LinkedShopOf(session, entityId) is long supplierShop)
                {
                    session.Execute("UPDATE shops SET balance = @mirrored, updated_at = @now WHERE id = @shop",
                        new { mirrored, now, shop = supplierShop });
                }
                else if (LinkedCustomerOf(session, entityId) is long supplierCustomer)
                {
                    session.Execute("UPDATE customers SET balance = @mirrored, updated_at = @now WHERE id = @customer",
                        new { mirrored, now, customer = supplierCustomer });
                }
                break;
            default: throw new ArgumentException("unknown ledger entity type: " + entityType, nameof(entityType));
        }
    }

    /// <summary>
    /// Balance move: read the ledger entity's balance, add <paramref name="delta"/> signed
    /// for the ledger, write it back (mirrored when linked). Returns the new balance and the
    /// applied signed delta.
    /// </summary>
    public static BalanceMove ApplyDelta(DbSession session, string sourceSide, long sourceId, decimal delta, string now)
    {
        // For a linked supplier the key points at its shop or customer, so the read and write
        // below go to that bucket and the supplier row changes only through the mirror.
        var key = sourceSide switch
        {
            "customer" => LedgerKeyForCustomer(sourceId),
            "shop" => LedgerKeyForShop(sourceId),
            "supplier" => LedgerKeyForSupplier(session, sourceId),
            _ => throw new ArgumentException("unknown source side: " + sourceSide, nameof(sourceSide)),
        };
        // A supplier delta that lands on a customer or shop bucket is negated. A supplier delta of
        // +200 on a customer ledger at 1000 gives 800, and the supplier row is then mirrored to
        // -800.
        decimal signed = SignFor(sourceSide, key.Type, delta);
        // Read and write are separate statements, so the caller's transaction is what keeps a
        // concurrent move from being lost between them.
        decimal balance = BalanceFor(session, key.Type, key.Id) + signed;
        WriteBalance(session, key.Type, key.Id, balance, now);
        return new BalanceMove(key.Type, key.Id, balance, signed);
    }
}
