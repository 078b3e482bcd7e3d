namespace QuavaRix.Domain.Purchases;

using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

// The outbox payloads for the purchase side. Each event carries the rows its change touched - the
// record, its items, stock movements, ledger rows and the supplier - so the receiver can fold it in
// without an extra round trip. Device-local ids are not comparable between devices, so references
// to other rows also carry the referenced row's uuid.

public static class PurchaseEvents
{
    public const string Posted = "purchase.posted", Ordered = "purchase.ordered", Delivered = "purchase.delivered", Deleted = "purchase.deleted";
    public const string ReturnPosted = "purchase_return.posted", ReturnCancelled = "purchase_return.cancelled";
    public const string SupplierPaymentRecorded = "supplier_payment.recorded";
    public const string SupplierNotePosted = "supplier_note.posted", SupplierNoteCancelled = "supplier_note.cancelled";

    /// <summary>
    /// These aggregate names group events per record; each event's key is its row's uuid, not its
    /// local id.
    /// </summary>
    public const string PurchaseAggregate = "purchase", ReturnAggregate = "purchase_return", PaymentAggregate = "supplier_payment", NoteAggregate = "supplier_note";

    // The two moments a purchase is born in: placing the order (Ordered) and taking delivery
    // (Posted). The purchase's status decides which event is written.
    internal static void AppendPurchaseRecorded(DbSession session, PurchaseWrite write)
    {
        var row = Row(session, "purchases", write.PurchaseId);
        // Only the exact status text "Ordered" yields the Ordered event; any other status,
        // including null, is sent as Posted.
        bool ordered = Equals(row["status"], "Ordered");
        Outbox.Append(session, ordered ? Ordered : Posted, PurchaseAggregate, (string)row["uuid"], new
        {
            purchase = row,
            items = Items(session, write.PurchaseId),
            // The stock movement behind each receipt, and the batch each one went into - marked with
            // whether the receipt merged into an existing batch.
            receiptMovements = write.Receipts.Select(r => StockMovements.Payload(session, r.Movement.Id)).ToList(),
            batches = Batches(session, write.Receipts),
            ledger = RowSnapshots.Ledger(session, write.Ledger.Select(p => p.LedgerId)),
            bank = write.BankPosting?.Entry,
            supplier = RowSnapshots.Of(session, "suppliers", (long)row["supplier_id"]),
        });
    }

    // Delivering the goods of an order: stock in, with no ledger rows and no bank entry in the
    // payload. It carries the batches behind the receipts.
    internal static void AppendDelivered(DbSession session, PurchaseChange change)
    {
        // No ledger or bank rows are read here, because delivering an order only moves stock.
        var row = Row(session, "purchases", change.PurchaseId);
        Outbox.Append(session, Delivered, PurchaseAggregate, (string)row["uuid"], new
        {
            purchase = row,
            items = Items(session, change.PurchaseId),
            receiptMovements = change.MovementIds.Select(id => StockMovements.Payload(session, id)).ToList(),
            batches = Batches(session, change.Receipts),
        });
    }

    // Deleting the whole record, with its items, stock movements, ledger rows and supplier.
    internal static void AppendDeleted(DbSession session, PurchaseChange change)
    {
        // The uuid is read before the append because it is the aggregate key that ties this
        // deletion to the earlier events of the same purchase.
        var purchase = Row(session, "purchases", change.PurchaseId);
        string uuid = (string)purchase["uuid"];
        Outbox.Append(session, Deleted, PurchaseAggregate, uuid, new
        {
            purchase,
            items = Items(session, change.PurchaseId),
            movements = change.MovementIds.Select(id => StockMovements.Payload(session, id)).ToList(),
            ledger = RowSnapshots.Ledger(session, change.Ledger.Select(p => p.LedgerId)),
            supplier = RowSnapshots.Of(session, "suppliers", (long)purchase["supplier_id"]),
        });
    }

    /// <summary>
    /// A posted return carries the purchase's balance as it stands after the return, so receivers
    /// need not recompute it.
    /// </summary>
    internal static void AppendReturnPosted(DbSession session, PurchaseReturnWrite write)
    {
        var row = Row(session, "purchase_returns", write.ReturnId);
        Outbox.Append(session, ReturnPosted, ReturnAggregate, (string)row["uuid"], new
        {
            // Header, lines, movements and ledger rows travel together.
            header = row,
            items = write.ItemIds.Select(id => Row(session, "purchase_return_items", id)).ToList(),
            movements = write.MovementIds.Select(id => StockMovements.Payload(session, id)).ToList(),
            ledger = RowSnapshots.Ledger(session, write.Ledger.Select(p => p.LedgerId)),
            // The purchase's balance, paid_amount and status as they stand after this return,
            // identified by its uuid as well as its local id.
            purchase = PurchaseBalance(session, write.PurchaseId),
            supplier = RowSnapshots.Of(session, "suppliers", (long)row["supplier_id"]),
        });
    }

    // Cancelling a purchase return: the header and lines, the restored rows, the movements and
    // ledger rows, and the purchase's standing afterwards.
    internal static void AppendReturnCancelled(DbSession session, PurchaseReturnCancel cancel)
    {
        // The header comes from the caller rather than a fresh read, since the return's rows may
        // already be changed or removed by the cancel itself.
        Outbox.Append(session, ReturnCancelled, ReturnAggregate, (string)cancel.Header["uuid"], new
        {
            header = cancel.Header,
            items = cancel.Items,
            restored = cancel.Restored,
            movements = cancel.MovementIds.Select(id => StockMovements.Payload(session, id)).ToList(),
            ledger = RowSnapshots.Ledger(session, cancel.Ledger.Select(p => p.LedgerId)),
            purchase = PurchaseBalance(session, cancel.PurchaseId),
            supplier = RowSnapshots.Of(session, "suppliers", cancel.SupplierId),
        });
    }

    // A supplier payment. Each application carries which purchase it settled and what that left it as.
    internal static void AppendSupplierPayment(DbSession session, SupplierPaymentWrite write)
    {
        // The payment row's supplier_id picks the supplier snapshot, so a payment never travels
        // without its supplier.
        var payment = Row(session, "supplier_payments", write.PaymentId);
        Outbox.Append(session, SupplierPaymentRecorded, PaymentAggregate, (string)payment["uuid"], new
        {
            // A negative amount is money received from the supplier rather than paid to them.
            direction = write.Amount < 0m ? "received" : "paid",
            payment,
            ledger = RowSnapshots.Ledger(session, [write.Ledger.LedgerId]),
            applications = write.Allocations.Select(a => new
            {
                purchaseId = a.PurchaseId,
                purchase = RowIdentity.For(session, "purchases", a.PurchaseId),
                applied = a.Applied,
                balanceAfter = a.BalanceAfter,
                paidAfter = a.PaidAfter,
            }).ToList(),
            bank = write.BankPosting?.Entry,
            supplier = RowSnapshots.Of(session, "suppliers", (long)payment["supplier_id"]),
        });
    }

    // A supplier debit/credit note: the note, the ledger charge it produced and the supplier. No
    // stock and no purchase allocation travel with it.
    internal static void AppendNotePosted(DbSession session, long noteId, Posted ledger)
    {
        var row = Row(session, "supplier_notes", noteId);
        Outbox.Append(session, SupplierNotePosted, NoteAggregate, (string)row["uuid"], new
        {
            note = row,
            ledger = RowSnapshots.Ledger(session, [ledger.LedgerId]),
            supplier = RowSnapshots.Of(session, "suppliers", (long)row["supplier_id"]),
        });
    }

    internal static void AppendNoteCancelled(DbSession session, Dictionary<string, object?> noteAsItWas, Posted ledger)
    {
        // The note is passed in as it was before cancelling, so its uuid and supplier_id come from
        // that snapshot and not from the current row.
        Outbox.Append(session, SupplierNoteCancelled, NoteAggregate, (string)noteAsItWas["uuid"], new
        {
            note = noteAsItWas,
            ledger = RowSnapshots.Ledger(session, [ledger.LedgerId]),
            supplier = RowSnapshots.Of(session, "suppliers", (long)noteAsItWas["supplier_id"]),
        });
    }

    /// <summary>
    /// Every row written in the same transaction must still be readable here; a missing one means
    /// the change went wrong, so it throws rather than emitting a partial payload.
    /// </summary>
    internal static Dictionary<string, object?> Row(DbSession session, string table, long id) =>
        RowSnapshots.Of(session, table, id)
        ?? throw new InvalidOperationException($"{table} row {id} vanished inside its own transaction");

    // The purchase's own items, with each one's product and batch identified by uuid as well. The
    // batch uuid is null when the line has no batch or its batch no longer exists.
    internal static List<Dictionary<string, object?>> Items(DbSession session, long purchaseId) =>
        session.Query("SELECT id FROM purchase_items WHERE purchase_id = @purchaseId ORDER BY id",
            new { purchaseId }).Select(r =>
        {
            // Each item is re-read through Row so a line missing mid-transaction throws, as with
            // the header.
            var item = Row(session, "purchase_items", r.Long("id"));
            // product_id is device-local, so the product's uuid is added for the receiver to match
            // on.
            item["product_uuid"] = RowIdentity.For(session, "products", (long)item["product_id"]);
            // batch_uuid is resolved only when the line still names a batch row that exists, so a
            // receiver never gets a uuid for a batch it cannot find; otherwise it is sent as null.
            item["batch_uuid"] = item["batch_id"] is long batchId && StockMovements.BatchExists(session, batchId)
                ? RowIdentity.For(session, "product_batches", batchId)
                : null;
            return item;
        }).ToList();

    // The batch behind each receipt, marked with whether the receipt merged into an existing one.
    // Null where the batch row is gone.
    private static List<Dictionary<string, object?>> Batches(DbSession session, IEnumerable<Receipt> receipts) =>
        receipts.Select(r =>
        {
            // A receipt whose batch row is gone still takes a slot as null, so the list keeps the
            // same order and count as the receipts.
            var batch = RowSnapshots.Of(session, "product_batches", r.BatchId);
            // merged tells the receiver whether to add to an existing batch or create one, so it
            // is only set on a batch that was found.
            if (batch != null) batch["merged"] = r.Merged;
            return batch;
        }).ToList();


    // A purchase's balance, paid amount and status as they stand now, with its uuid. Null if the
    // row is already gone.
    private static object? PurchaseBalance(DbSession session, long purchaseId)
    {
        // The row may already be gone when this runs, so it is read with SingleOrDefault and null
        // is returned instead of throwing as Row would.
        var row = session.QuerySingleOrDefault("SELECT id, balance, paid_amount, status FROM purchases WHERE id = @purchaseId",
            new { purchaseId });
        // The local id travels beside the uuid because ids are device-local; receivers match on
        // the uuid.
        return row == null ? null : new
        {
            id = purchaseId,
            uuid = RowIdentity.For(session, "purchases", purchaseId),
            balance = row.Dec("balance"),
            paidAmount = row.Dec("paid_amount"),
            status = row.Text("status"),
        };
    }
}
