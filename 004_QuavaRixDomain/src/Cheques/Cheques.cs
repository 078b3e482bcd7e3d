/*
 * Builds the outbox events a cheque change emits. ChequeService calls AppendRegistered after a
 * filing and AppendStatusChanged after a clear, bounce or endorse, inside the same write session.
 * Each payload holds a snapshot of the cheque row. A filing's payload adds the party's and
 * source's uuids when those rows still exist. A status change's payload adds the old and new
 * status, the endorsed supplier row and whichever customer recovery, shop recovery or supplier
 * payment the change carries. ChequeTotals is a separate count-and-amount pair, with None as its
 * zero value.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Recovery;

namespace QuavaRix.Domain.Cheques;

/// <summary>Reporting snapshot of cheques.</summary>
public sealed record ChequeTotals(int Count, decimal Amount)
{
    /// <summary>Nothing filed.</summary>
    public static readonly ChequeTotals None = new(0, 0m);
}

/// <summary>Event registrations (cheques.md).</summary>
public static class ChequeEvents
{
    /// <summary>cheques.md.</summary>
    public const string Registered = "cheque.registered";

    /// <summary>cheques.md.</summary>
    public const string StatusChanged = "cheque.status_changed";

    /// <summary>cheques.md (`cheque`).</summary>
    public const string Aggregate = "cheque";

    /// <summary>Full external snapshot (cheques.md).</summary>
    public static object RegisteredPayload(DbSession session, long chequeId, string via)
    {
        var row = Row(session, "cheques", chequeId);
        var partyType = row["party_type"] as string;
        // A party_id that isn't a long becomes 0, while a non-long source_id becomes null, and a
        // null source_id makes source_uuid null without any lookup.
        long partyId = row["party_id"] is long p ? p : 0;
        var sourceType = row["source_type"] as string;
        long? sourceId = row["source_id"] as long?;
        return new
        {
            via,
            cheque = row,
            party = new { party_type = partyType, party_id = partyId,
                party_uuid = PartyUuid(session, partyType, partyId) },
            source = new
            {
                source_type = sourceType,
                source_id = sourceId,
                // What this source points at, when the row still exists.
                source_uuid = sourceId is not { } s ? null
                    : (SourceTable(sourceType) is { } st && Exists(session, st, s)
                        ? RowIdentity.For(session, st, s) : null),
            },
        };
    }

    /// <summary>
    /// Only these three source types map to a table. Others, such as the recovery and payment
    /// sources ChequeService files, give null, so their source_uuid is always null.
    /// </summary>
    static string? SourceTable(string? sourceType) => sourceType switch
    {
        "sale" => "sales",
        "wholesale_sale" => "wholesale_sales",
        "booking" => "bookings",
        _ => null,
    };

    /// <summary>Full external snapshot (cheques.md).</summary>
    public static object StatusChangedPayload(DbSession session, ChequeChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var row = Row(session, "cheques", change.ChequeId);
        // endorsedToSupplier is filled only when the new status is "endorsed" and the column holds
        // an id. Each of the three recovery and payment parts is null unless the change carries
        // it.
        var endorsedTo = row["endorsed_to_supplier_id"] as long?;
        return new
        {
            to = change.Status,
            from = change.PreviousStatus,
            settledAs = row["settled_as"],
            cheque = row,
            endorsedToSupplier = change.Status == "endorsed" && endorsedTo is { } su
                ? Row(session, "suppliers", su) : null,
            customerRecovery = change.CustomerRecovery is { } cr
                ? RecoveryEvents.RecoveryPayload(session, cr, "cheque_register") : null,
            shopRecovery = change.ShopRecovery is { } sr ? ShopPayload(session, sr) : null,
            supplierPayment = change.SupplierPayment is { } sp ? SupplierPaymentPayload(session, sp) : null,
        };
    }

    /// <summary>
    /// Runs in the caller's write session, so the snapshot is read after the cheque row is written
    /// and is committed together with it.
    /// </summary>
    internal static void AppendRegistered(DbSession session, ChequeFiled filed, string via) =>
        Outbox.Append(session, Registered, Aggregate, filed.ChequeUuid,
            RegisteredPayload(session, filed.ChequeId, via));

    internal static void AppendStatusChanged(DbSession session, ChequeChange change) =>
        Outbox.Append(session, StatusChanged, Aggregate, change.ChequeUuid,
            StatusChangedPayload(session, change));

    /// <summary>
    /// Each allocation copies only the applied amount beside the wholesale_sales row; BalanceAfter
    /// and PaidAfter from the write are not included.
    /// </summary>
    static object ShopPayload(DbSession session, ShopRecoveryWrite shop) => new
    {
        shop = Row(session, "shops", shop.ShopId),
        ledger = Row(session, "ledgers", shop.Ledger.LedgerId),
        allocations = shop.Allocations.Select(a => new
        { wholesaleSale = Row(session, "wholesale_sales", a.BillId), applied = a.Applied }).ToList(),
    };

    /// <summary>
    /// The supplier row is looked up from the payment row's supplier_id column, not from the write
    /// record, and is null when that column isn't a long.
    /// </summary>
    static object SupplierPaymentPayload(DbSession session, Purchases.SupplierPaymentWrite write)
    {
        var payment = Row(session, "supplier_payments", write.PaymentId);
        return new
        {
            payment,
            ledger = Row(session, "ledgers", write.Ledger.LedgerId),
            allocations = write.Allocations.Select(a => new
            {
                purchaseId = a.PurchaseId,
                // a.PurchaseId is `purchases.id`; its uuid is resolved explicitly.
                purchaseUuid = RowIdentity.For(session, "purchases", a.PurchaseId),
                applied = a.Applied, balanceAfter = a.BalanceAfter, paidAfter = a.PaidAfter,
            }).ToList(),
            supplier = payment["supplier_id"] is long sup ? Row(session, "suppliers", sup) : null,
        };
    }

    static string? PartyUuid(DbSession session, string? partyType, long partyId)
    {
        // Only customer and shop parties resolve to a table. The Exists check comes first, so a
        // party row that is gone gives null instead of a RowIdentity lookup on a missing id.
        var table = partyType switch { "customer" => "customers", "shop" => "shops", _ => null };
        return table is not null && Exists(session, table, partyId)
            ? RowIdentity.For(session, table, partyId) : null;
    }

    /// <summary>
    /// The table name is interpolated into the SQL and comes from the fixed names chosen in this
    /// class; the id goes in as a parameter.
    /// </summary>
    static bool Exists(DbSession session, string table, long id) =>
        session.Scalar($"SELECT 1 FROM {table} WHERE id = @id", new { id }) is not null;

    static Dictionary<string, object?> Row(DbSession session, string table, long id) =>
        Ledger.RowSnapshots.Of(session, table, id);
}
