using System.Linq;
using QuavaRix.Data;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Returns;

/// <summary>
/// The journal vocabulary for a return. A return writes the ledger, the stock and
/// the expenses in one unit, so one event carries all of it.
///
/// <para>
/// A posted return's payload holds the header and every item with its restock
/// movement. It also holds the batches the restock created, the bill, the ledger
/// rows, the party and the expense. A cancelled return's payload carries the
/// reversed snapshot in the same way.
/// </para>
/// </summary>
public static class ReturnEvents
{
    /// <summary>Posted retail sale return.</summary>
    public const string SaleReturnPosted = "sale_return.posted";

    /// <summary>Cancelled retail sale return.</summary>
    public const string SaleReturnCancelled = "sale_return.cancelled";

    /// <summary>Posted wholesale company return.</summary>
    public const string WholesaleReturnPosted = "wholesale_return.posted";

    /// <summary>Cancelled wholesale company return.</summary>
    public const string WholesaleReturnCancelled = "wholesale_return.cancelled";

    /// <summary>Aggregate type for retail returns.</summary>
    public const string SaleReturnAggregate = "sale_return";

    /// <summary>Aggregate type for wholesale returns.</summary>
    public const string WholesaleReturnAggregate = "wholesale_return";

    /// <summary>The event type for a posted return in <paramref name="book"/>.</summary>
    /// <param name="book">The return book.</param>
    /// <returns>The event type.</returns>
    public static string PostedType(ReturnBook book) =>
        Book(book).IsWholesale ? WholesaleReturnPosted : SaleReturnPosted;

    /// <summary>The event type for a cancelled return in <paramref name="book"/>.</summary>
    /// <param name="book">The return book.</param>
    /// <returns>The event type.</returns>
    public static string CancelledType(ReturnBook book) =>
        Book(book).IsWholesale ? WholesaleReturnCancelled : SaleReturnCancelled;

    /// <summary>The aggregate type for returns in <paramref name="book"/>.</summary>
    /// <param name="book">The return book.</param>
    /// <returns>The aggregate type.</returns>
    public static string Aggregate(ReturnBook book) =>
        Book(book).IsWholesale ? WholesaleReturnAggregate : SaleReturnAggregate;

    /// <summary>The reconstruction payload for a posted <paramref name="posted"/>.</summary>
    /// <param name="session">The write session (snapshots are read back).</param>
    /// <param name="posted">The posted return.</param>
    /// <returns>A payload the return can be rebuilt from.</returns>
    public static System.Collections.Generic.Dictionary<string, object?> PostedPayload(
        DbSession session,
        PostedReturn posted)
    {
        // Throws before any snapshot is read, so a null return never reaches the session.
        System.ArgumentNullException.ThrowIfNull(posted);
        var book = posted.Book;
        return new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
        {
            ["book"] = book.Name,
            ["return"] = RowPayload.Snapshot(session, book.ReturnsTable, posted.ReturnId),
            ["items"] = posted.Lines.Select(l =>
            {
                // Each item row is read back after the insert; a missing row throws, which fails
                // the whole write rather than journalling a partial return.
                var item = Item(session,
                    RowPayload.Snapshot(session, book.ReturnItemsTable, l.ReturnItemId)
                    ?? throw new System.InvalidOperationException(
                        $"{book.ReturnItemsTable} row {l.ReturnItemId} vanished"));
                // A line with no restock movement carries a null movement, so a replay can tell an
                // unrestocked line from a restocked one.
                item["movement"] = l.Movement is null
                    ? null
                    : StockMovements.Payload(session, l.Movement.Id);
                return item;
            }).ToList(),
            // The batches the restock created.
            ["created_batches"] = posted.Lines
                .SelectMany(l => l.CreatedBatchIds)
                .Select(id => RowPayload.Snapshot(session, "product_batches", id))
                .ToList(),
            ["bill"] = RowPayload.Snapshot(session, book.BillsTable, posted.SaleId),
            ["ledger"] = posted.Ledger is not { } ledger
                ? (object)new System.Collections.Generic.List<System.Collections.Generic.Dictionary<System.String,object?>>()
                : RowSnapshots.Ledger(session, [ledger.Id]),
            ["party"] = posted.PartyId is not long partyId
                ? null
                : Party(session, book, partyId, posted.SupplierParty),
            ["expense"] = posted.ExpenseId is not long expenseId
                ? null
                : RowPayload.Snapshot(session, "expenses", expenseId),
        };
    }

    /// <summary>The reconstruction payload for a cancelled <paramref name="cancelled"/> return.</summary>
    /// <param name="session">The write session (snapshots are read back).</param>
    /// <param name="cancelled">The cancelled return.</param>
    /// <returns>A payload the return can be undone from.</returns>
    public static System.Collections.Generic.Dictionary<string, object?> CancelledPayload(
        DbSession session,
        CancelledReturn cancelled)
    {
        System.ArgumentNullException.ThrowIfNull(cancelled);
        var book = cancelled.Book;
        var snap = cancelled.Snapshots;
        // Keyed by return item id, so each snapshot item finds its cancel line; duplicate item ids
        // would make ToDictionary throw.
        var lines = cancelled.Lines.ToDictionary(l => l.ReturnItemId);
        return new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
        {
            ["book"] = book.Name,
            ["return"] = snap.Header,
            ["items"] = snap.Items.Select(snapshot =>
            {
                // Copied into a fresh ordinal dictionary so Item's added keys land on the copy,
                // not on the stored snapshot.
                var item = Item(session, new System.Collections.Generic.Dictionary<string, object?>(
                    snapshot, System.StringComparer.Ordinal));
                // A snapshot item with no matching cancel line gets an empty removed list and a
                // null movement.
                var line = lines.GetValueOrDefault((long)snapshot["id"]!);
                item["removed"] = BatchAllocations.Payload(
                    session, line?.Removed ?? System.Array.Empty<BatchAllocation>());
                item["movement"] = line?.Movement is null
                    ? null
                    : StockMovements.Payload(session, line.Movement.Id);
                return item;
            }).ToList(),
            ["bill"] = RowPayload.Snapshot(session, book.BillsTable, cancelled.SaleId),
            ["ledger"] = cancelled.Ledger is not { } w
                ? (object)new System.Collections.Generic.List<System.Collections.Generic.Dictionary<System.String,object?>>()
                : RowSnapshots.Ledger(session, [w.Id]),
            ["party"] = cancelled.PartyId is not long partyId
                ? null
                : Party(session, book, partyId, cancelled.SupplierParty),
            // The expense rows the cancel removed.
            ["expenses_removed"] = snap.Expenses,
        };
    }

    /// <summary>
    /// Guards the book argument for the type selectors, so a null book throws ArgumentNullException
    /// rather than a NullReferenceException.
    /// </summary>
    private static ReturnBook Book(ReturnBook book)
    {
        System.ArgumentNullException.ThrowIfNull(book);
        return book;
    }

    /// <summary>
    /// Adds identities beside the raw ids, so a receiving till can resolve rows by identity instead
    /// of by local id.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object?> Item(
        DbSession session,
        System.Collections.Generic.Dictionary<string, object?> item)
    {
        item["product_uuid"] = RowIdentity.For(session, "products", (long)item["product_id"]!);
        // The batch identity is set only when the batch id is a long and the batch still exists;
        // otherwise it is null.
        item["batch_uuid"] = item["batch_id"] is long batchId && StockMovements.BatchExists(session, batchId)
            ? RowIdentity.For(session, "product_batches", batchId)
            : null;
        // The stored allocation text is parsed and re-expressed as a payload; a null or non-string
        // value is passed on as null.
        item["restock_allocations"] = BatchAllocations.Payload(
            session, BatchAllocations.Parse(item["restock_allocations"] as string));
        return item;
    }

    /// <summary>
    /// The party's identity and balance, with its linked supplier when it has one.
    /// </summary>
    /// <param name="session">The write session.</param>
    /// <param name="book">The sale book.</param>
    /// <param name="partyId">The customer party id.</param>
    /// <param name="supplier">A company return, where the supplier is the party.</param>
    /// <returns>The party snapshot.</returns>
    private static System.Collections.Generic.Dictionary<string, object?>? Party(
        DbSession session,
        ReturnBook book,
        long partyId,
        bool supplier)
    {
        // For a company return the party is a supplier row, so it is read from suppliers and never
        // carries a linked supplier.
        if (supplier)
        {
            var sup = session.QuerySingleOrDefault(
                "SELECT id, balance FROM suppliers WHERE id = @partyId",
                new {partyId});
            return sup is null
                ? null
                : new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
                {
                    ["entity_type"] = "supplier",
                    ["id"] = partyId,
                    ["uuid"] = RowIdentity.For(session, "suppliers", partyId),
                    ["balance"] = sup.Dec("balance"),
                    ["linked_supplier"] = null,
                };
        }

        // The table name is concatenated from the book, not bound, so it must come from the book's
        // own fixed names.
        var party = session.QuerySingleOrDefault(
            "SELECT id, balance, linked_supplier_id FROM " + book.PartyTable + " WHERE id = @partyId",
            new {partyId});
        // A party that is missing yields a null snapshot rather than an error.
        if (party is null)
        {
            return null;
        }
        object? link = null;
        // A linked supplier that no longer exists is left out and the link stays null.
        if (party.NullableLong("linked_supplier_id") is long linkedId)
        {
            var sup = session.QuerySingleOrDefault(
                "SELECT id, balance FROM suppliers WHERE id = @supplierId",
                new {supplierId = linkedId});
            if (sup is not null)
            {
                link = new
                {
                    id = linkedId,
                    uuid = RowIdentity.For(session, "suppliers", linkedId),
                    balance = sup.Dec("balance"),
                };
            }
        }
        return new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
        {
            ["entity_type"] = book.PartyEntityType,
            ["id"] = partyId,
            ["uuid"] = RowIdentity.For(session, book.PartyTable, partyId),
            ["balance"] = party.Dec("balance"),
            ["linked_supplier"] = link,
        };
    }
}
