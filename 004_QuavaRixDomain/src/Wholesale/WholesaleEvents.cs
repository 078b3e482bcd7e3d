using QuavaRix.Data;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Wholesale;

/// <summary>
/// The wholesale book's outbox events: the bill documents, the manual money, the stock rows
/// under each, the invoice's document-sequence fact, the party and the acting ledger keys with
/// the balance each now holds.
///
/// A bill post carries its bank entry (a cash sale's single entry, or none on credit); a manual
/// recovery or payment carries its settled documents and any bank entry.
/// </summary>
public static class WholesaleEvents
{
    /// <summary>
    /// Event names consumers match on; changing one breaks every subscriber keyed to it.
    /// </summary>
    public const string Posted = "wholesale_sale.posted";
    public const string Cancelled = "wholesale_sale.cancelled";

    /// <summary>A manual recovery from a shop.</summary>
    public const string ShopRecoveryRecorded = "shop_recovery.recorded";

    /// <summary>A direct payment to a supplier.</summary>
    public const string ShopPaymentRecorded = "shop_payment.recorded";

    /// <summary>
    /// Both bill events share this aggregate, so a bill's post and cancel stay grouped together.
    /// </summary>
    public const string BillAggregate = "wholesale_sale";

    /// <summary>Outbox aggregates of the manual money events; the `kind` rides the payload.</summary>
    public const string ShopRecoveryAggregate = "shop_recovery";
    public const string ShopPaymentAggregate = "shop_payment";

    /// <summary>A post's payload: the bill row, the invoice, the party, the key with its balances, the sold lines with their stock — every batch allocation and movement row — and the ledger rows written.</summary>
    public static Dictionary<string, object> PostedPayload(DbSession session, PostedWholesaleBill posted)
    {
        ArgumentNullException.ThrowIfNull(posted);
        // Ordinal keys keep lookups case-sensitive, matching the exact snake_case names consumers
        // read.
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["book"] = "wholesale",
            ["bill"] = RowPayload.Snapshot(session, "wholesale_sales", posted.BillId),
            ["invoice"] = new { number = posted.Invoice.Number, prefix = posted.Invoice.Prefix, sequence = posted.Invoice.Sequence, next_sequence = posted.Invoice.NextSequence },
            ["party"] = Party(session, posted.PartyType, posted.PartyId),
            ["ledger_key"] = Key(session, posted.LedgerKey),
            ["linked"] = Linked(session, posted.LedgerKey),
            ["items"] = posted.Lines.Select(l => Item(session, l.ItemId, l.Taken.Allocations, l.Movement.Id)).ToList(),
            ["ledger"] = RowSnapshots.Ledger(session, posted.Ledger.Select(r => r.Id)),
            // A cash sale writes one bank entry; a credit sale writes none.
            ["bank_postings"] = posted.Posting is null
                ? Array.Empty<Domain.Banking.BankEntrySnapshot>()
                : [posted.Posting.Entry],
        };
    }

    /// <summary>A cancel's payload: the bill row, the party, the key with its balance afterwards, the reversed lines (restored batches and returned stock), the compensating ledger row, and the bank entries removed.</summary>
    public static Dictionary<string, object> CancelledPayload(DbSession session, CancelledWholesaleBill cancelled)
    {
        ArgumentNullException.ThrowIfNull(cancelled);
        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["book"] = "wholesale",
            ["bill"] = RowPayload.Snapshot(session, "wholesale_sales", cancelled.BillId),
            ["party"] = Party(session, cancelled.PartyType, cancelled.PartyId),
            ["ledger_key"] = Key(session, cancelled.LedgerKey),
            ["linked"] = Linked(session, cancelled.LedgerKey),
            ["items"] = cancelled.Lines
                .Select(l =>
                {
                    // Null allocations make Item fall back to the stored ones, while the batches
                    // actually put back ride separately under "restored".
                    var item = Item(session, l.ItemId, null, l.Movement.Id);
                    item["restored"] = BatchAllocations.Payload(session, l.Allocations);
                    item["restored_qty"] = l.Restored.Restored;
                    return item;
                })
                .ToList(),
            // The compensating row rides singly.
            ["ledger"] = RowSnapshots.Ledger(session, [cancelled.Ledger.Id]),
            ["bank_postings_removed"] = cancelled.BankRemoved ?? Array.Empty<Domain.Banking.BankEntrySnapshot>(),
        };
    }

    /// <summary>A recovery's or payment's payload: the kind, the manually-settled documents with their applied amounts, the bank entry and its account balance where the money moved, and the one ledger row.</summary>
    public static Dictionary<string, object> ShopMoneyPayload(DbSession session, ShopMoneyRecorded recorded)
    {
        ArgumentNullException.ThrowIfNull(recorded);
        // Any kind other than "recovery" is treated as a payment, so its settled documents are
        // read from purchases.
        var table = recorded.Kind == "recovery" ? "wholesale_sales" : "purchases";

        return new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["kind"] = recorded.Kind,
            ["amount"] = recorded.Amount,
            ["shop"] = RowPayload.Snapshot(session, "shops", recorded.ShopId),
            ["ledger_key"] = Key(session, recorded.LedgerKey),
            ["linked"] = Linked(session, recorded.LedgerKey),
            ["ledger"] = RowSnapshots.Of(session, "ledgers", recorded.LedgerId),
            ["payment_mode"] = recorded.PaymentMode,
            // Null where no bank entry was written.
            ["posting"] = recorded.Posting?.Entry,
            ["account_balance"] = recorded.Posting?.AccountBalance,
            // Recoveries settle wholesale bills; payments settle purchases.
            ["settled"] = recorded.Settled
                .Select(d => new { table, applied = d.Applied, row = RowPayload.Snapshot(session, table, d.Id) })
                .ToList(),
        };
    }

    /// <summary>One line's row plus its allocations and its movement row — the stock events' lineage, per line.</summary>
    static Dictionary<string, object> Item(DbSession session, long itemId, IReadOnlyList<BatchAllocation>? taken, long movementId)
    {
        // A line written by this post or cancel must still be readable here; a missing row aborts
        // the whole payload rather than emitting an item without its product.
        var item = RowPayload.Snapshot(session, "wholesale_sale_items", itemId)
            ?? throw new InvalidOperationException($"wholesale_sale_items row {itemId} vanished");
        item["product_uuid"] = RowIdentity.For(session, "products", (long)item["product_id"]);
        // The batch id is kept only when that batch row still exists; otherwise batch_uuid is null
        // rather than pointing at a batch that is gone.
        item["batch_uuid"] = item["batch_id"] is long b && StockMovements.BatchExists(session, b)
            ? RowIdentity.For(session, "product_batches", b) : (string?)null;
        // A post passes the allocations it just took; a cancel passes null, so the line's stored
        // batch_allocations text is parsed instead, replacing that raw string with the snapshotted
        // form.
        item["batch_allocations"] = BatchAllocations.Payload(session, taken ?? BatchAllocations.Parse(item["batch_allocations"] as string));
        item["movement"] = StockMovements.Payload(session, movementId);
        return item;
    }

    static object Party(DbSession session, string partyType, long partyId)
        => new { type = partyType, id = partyId, row = RowPayload.Snapshot(session, partyType == "supplier" ? "suppliers" : "shops", partyId) };

    static object Key(DbSession session, LedgerKey key)
        => new { type = key.Type, id = key.Id, uuid = RowIdentity.For(session, LedgerEntity.TableFor(key.Type), key.Id), balance = PartyBalance.BalanceFor(session, key.Type, key.Id) };

    /// <summary>The twin key with its balance afterwards — null where the party has no twin.</summary>
    static object? Linked(DbSession session, LedgerKey key)
    {
        // A shop or customer may be linked to a supplier, and the lookup runs from the party's
        // side; a supplier is checked the other way below, shop first, then customer.
        var twin = key.Type switch
        {
            "shop" => PartyBalance.LinkedSupplierOfShop(session, key.Id),
            "customer" => PartyBalance.LinkedSupplierOf(session, key.Id),
            _ => null,
        };

        if (twin is long supplierId)
            return Key(session, new LedgerKey("supplier", supplierId));

        // Only a supplier key reaches this point, since shop and customer keys either found their
        // twin above or have none.
        if (key.Type == "supplier")
        {
            if (PartyBalance.LinkedShopOf(session, key.Id) is long sid)
                return Key(session, new LedgerKey("shop", sid));
            if (PartyBalance.LinkedCustomerOf(session, key.Id) is long cid)
                return Key(session, new LedgerKey("customer", cid));
        }

        return null;
    }
}
