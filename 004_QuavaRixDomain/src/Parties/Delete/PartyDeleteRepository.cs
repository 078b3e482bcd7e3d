/*
 * Previews and performs the removal of a customer, shop or supplier, together with its bills,
 * returns, bookings, ledger rows and links, inside the caller's DbSession. Preview only reads: it
 * loads the party row and counts what a delete would remove, for a confirmation step. DeleteWithin
 * snapshots the party, walks each bill in id order, puts stock back through RestoreStock or by
 * taking unreturned purchase quantity out of batches, and deletes children before their headers.
 * Every delete, cascade and link-clear goes through a DeleteLog, which captures the rows before
 * they change. Finish then re-reads the touched batches and products, so it must run after all
 * stock changes and before Payload builds the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Parties.Delete;

/// <summary>
/// Deletes a customer, shop or supplier and everything it owns — money <b>and</b>
/// stock — inside the caller's transaction, putting back the stock its bills moved.
///
/// <para>One JOURNAL RECORD. <c>party_deleted</c> carries every table it touched
/// (<see cref="DeleteLog"/>):</para>
///
/// <list type="bullet">
/// <item><b>Child rows are captured.</b> Rows deleted here are listed under
///   <c>deleted</c>; rows the database removes along with their parent are
///   listed under <c>cascaded</c>.</item>
/// <item><b>Links are cleared.</b> Every row whose link to the party is set to
///   NULL is listed under <c>links_cleared</c>.</item>
/// <item><b>Stock after.</b> Each touched batch and product is snapshotted once
///   the delete is done.</item>
/// </list>
///
/// The <c>orphaned</c> list is always sent empty.
/// </summary>
public static class PartyDeleteRepository
{
    /// <summary>
    /// What a delete would swallow — for the confirmation modal: the balance,
    /// the number of bills, returns and ledger transactions, the bookings and
    /// the advance they still hold, and the linked partner's name.
    /// </summary>
    public static PartyDeletePreview Preview(DbSession session, string kind, long id)
    {
        // Local counter: a null scalar becomes 0, and the invariant culture keeps the conversion
        // independent of the thread's culture.
        long Count(string sql, object? args) => Convert.ToInt64(
            session.Scalar(sql, args) ?? 0L, System.Globalization.CultureInfo.InvariantCulture);

        // The table name is spliced into the SQL text rather than bound as a parameter, so kind
        // must be one that TableOf accepts.
        var table = PartyKinds.TableOf(kind);

        // Unlike DeleteWithin, which returns null for a vanished party, the preview throws
        // party_missing.
        var row = session.QuerySingleOrDefault("SELECT * FROM " + table + " WHERE id = @id", new { id })
            ?? throw new DomainException("party_missing", "That record no longer exists.");

        var name = row.Text(PartyKinds.NameColumnOf(kind)) ?? string.Empty;
        var balance = row.Dec("balance");
        // Ledger rows are tied to the party by the kind string in entity_type plus the id, the
        // same key DeleteWithin deletes by.
        var transactions = Count("SELECT COUNT(*) FROM ledgers WHERE entity_type = @kind AND entity_id = @id", new { kind, id });
        long billCount = 0, returns = 0, bookingCount = 0;
        decimal advance = 0;
        // Bookings are counted only for customers and only where the bookings table exists;
        // otherwise the count and advance stay 0.
        if (kind == "customer" && session.TableExists("bookings"))
        {
            bookingCount = Count("SELECT COUNT(*) FROM bookings WHERE customer_id = @id", new { id });
            // Only Open bookings contribute advance_held, and COALESCE turns an empty set into 0
            // rather than NULL.
            advance = Dec.FromDbOrZero(session.Scalar(
                "SELECT COALESCE(SUM(advance_held), 0) AS t FROM bookings WHERE customer_id = @id AND status = 'Open'", new { id }));
        }

        // A kind outside the three cases leaves billCount and returns at 0.
        switch (kind)
        {
            case "customer":
                billCount = Count("SELECT COUNT(*) FROM sales WHERE customer_id = @id", new { id });
                returns = Count("SELECT COUNT(*) FROM sale_returns WHERE sale_id IN (SELECT id FROM sales WHERE customer_id = @id)", new { id });
                break;
            case "shop":
                // wholesale_sales stores both shop and supplier buyers in shop_id, so party_type
                // keeps a shop's count from picking up a supplier that has the same id.
                billCount = Count("SELECT COUNT(*) FROM wholesale_sales WHERE shop_id = @id AND party_type = 'shop'", new { id });
                returns = Count("SELECT COUNT(*) FROM wholesale_returns WHERE sale_id IN "
                    + "(SELECT id FROM wholesale_sales WHERE shop_id = @id AND party_type = 'shop')", new { id });
                break;
            case "supplier":
                // A supplier's bills are its purchases plus wholesale sales made to it; for
                // example, 3 purchases and 2 such sales give billCount 5.
                billCount = Count("SELECT COUNT(*) FROM purchases WHERE supplier_id = @id", new { id })
                    + Count("SELECT COUNT(*) FROM wholesale_sales WHERE shop_id = @id AND party_type = 'supplier'", new { id });
                // purchase_returns is matched by supplier_id, so returns not tied to one of the
                // supplier's purchases are counted too.
                returns = Count("SELECT COUNT(*) FROM purchase_returns WHERE supplier_id = @id", new { id })
                    + Count("SELECT COUNT(*) FROM wholesale_returns WHERE sale_id IN "
                    + "(SELECT id FROM wholesale_sales WHERE shop_id = @id AND party_type = 'supplier')", new { id });
                break;
        }

        // For a customer/shop the partner is the supplier it links to; for a
        // supplier it is the customer it links to, else the shop.
        string? linked = null;
        if (kind is "customer" or "shop")
        {
            // If the linked supplier row no longer exists, the null-conditional read leaves linked
            // as null.
            var linkedSupplier = row.NullableLong("linked_supplier_id");
            if (linkedSupplier is { } linkedId)
                linked = session.QuerySingleOrDefault(
                    "SELECT company_name FROM suppliers WHERE id = @linkedId", new { linkedId })?.Text("company_name");
        }
        else
        {
            var linkedCustomer = row.NullableLong("linked_customer_id");
            // The customer link wins: the shop link is looked at only when linked_customer_id is
            // null.
            if (linkedCustomer is { } linkedCust)
                linked = session.QuerySingleOrDefault(
                    "SELECT name FROM customers WHERE id = @c", new { c = linkedCust })?.Text("name");
            else if (row.NullableLong("linked_shop_id") is { } linkedShop)
                linked = session.QuerySingleOrDefault(
                    "SELECT shop_name FROM shops WHERE id = @sh", new { sh = linkedShop })?.Text("shop_name");
        }

        return new PartyDeletePreview(kind, id, name, balance, billCount, returns, transactions, bookingCount, advance, linked);
    }

    /// <summary>
    /// Delete, recording one <c>party_deleted</c> journal record carrying the
    /// party's snapshot and every captured table — bills and children before
    /// their parents. Returns <c>null</c> when the party no longer exists.
    /// </summary>
    public static PartyDeleted? DeleteWithin(DbSession session, string kind, long id)
    {
        var table = PartyKinds.TableOf(kind);

        // A missing party is not an error here: the delete steps below still run against the id,
        // and the method returns null at the end.
        var exists = session.QuerySingleOrDefault("SELECT * FROM " + table + " WHERE id = @id", new { id });
        // Both refusals, a live link and more than one branch, apply only when the party row
        // exists.
        if (exists is not null)
        {
            // LinkedPartnerName returns null when there is no link or the linked row is gone, so
            // only a link to an existing partner blocks the delete.
            var linkedName = LinkedPartnerName(session, kind, exists);
            if (linkedName is not null)
                throw new DomainException(
                    "party_linked",
                    PartyDeleteRules.LinkedRefusal(
                        exists.Text(PartyKinds.NameColumnOf(kind)) ?? string.Empty,
                        linkedName));
        }

        // A party is shared by all branches but its bills belong to one
        // branch's books.
        if (exists is not null && QuavaRix.Data.Branches.BranchContext.BranchCount(session) > 1)
            throw new DomainException(
                "party_delete_branches",
                "This shop has several branches, so customers, shops and "
                + "suppliers cannot be deleted: their bills belong to different "
                + "branches' books.");

        var log = new DeleteLog(session);
        // One timestamp is used for every updated_at write and stock recompute in this delete.
        var now = LedgerPosting.Now(session);
        // The party is snapshotted, uuid included, before any delete runs, because its row is gone
        // by the time the payload is built.
        var before = exists is null ? null : log.Snapshot(table, exists);

        switch (kind)
        {
            case "customer":
                // Sales go first so their stock is put back and their child rows removed before
                // the customer row is deleted.
                DeleteSales(session, log, "sales", "customer_id", id, now, null);
                DeleteBookings(session, log, id);
                log.Delete("parked_sales", "customer_id = @id", new { id });
                // UnlinkFrom reads linked_supplier_id from the customer's own row, so it has to
                // run before that row is deleted below.
                UnlinkFrom(session, log, "customers", id);
                // Cascade runs no statement; these rows are recorded here and are left for the
                // customers delete to remove.
                log.Cascade("recovery_promises", "customer_id = @id", new { id });
                // customer_id is passed as the id column, so capture orders by it and each
                // snapshot's uuid is looked up with the customer id.
                log.Cascade("credit_score_resets", "customer_id = @id", new { id }, "customer_id");
                // The profile row is removed without being captured, and only where that table
                // exists.
                if (session.TableExists("v2_customer_profiles"))
                    session.Execute("DELETE FROM v2_customer_profiles WHERE id = @id", new { id });
                session.Execute("DELETE FROM customers WHERE id = @id", new { id });
                break;

            case "shop":
                // The party_type filter limits the walk to bills where this id means a shop.
                DeleteSales(session, log, "wholesale_sales", "shop_id", id, now, "party_type = 'shop'");
                UnlinkFrom(session, log, "shops", id);
                session.Execute("DELETE FROM shops WHERE id = @id", new { id });
                break;

            case "supplier":
                // Purchases go first so their unreturned stock is taken out of the batches before
                // the rows describing it are deleted.
                DeletePurchases(session, log, id, now);
                DeleteSales(session, log, "wholesale_sales", "shop_id", id, now, "party_type = 'supplier'");
                log.Delete("supplier_payments", "supplier_id = @id", new { id });
                // Each Cleared call must come before its UPDATE: it selects rows by the same
                // condition, and after the UPDATE no row would match.
                log.Cleared("product_batches", "supplier_id", "supplier_id = @id", new { id });
                session.Execute("UPDATE product_batches SET supplier_id = NULL WHERE supplier_id = @id", new { id });
                log.Cleared("customers", "linked_supplier_id", "linked_supplier_id = @id", new { id });
                session.Execute("UPDATE customers SET linked_supplier_id = NULL WHERE linked_supplier_id = @id", new { id });
                log.Cleared("shops", "linked_supplier_id", "linked_supplier_id = @id", new { id });
                session.Execute("UPDATE shops SET linked_supplier_id = NULL WHERE linked_supplier_id = @id", new { id });
                // Notes are only recorded; the suppliers delete below is left to remove them.
                log.Cascade("supplier_notes", "supplier_id = @id", new { id });
                session.Execute("DELETE FROM suppliers WHERE id = @id", new { id });
                break;
        }

        // Ledger rows are deleted for every kind, after the kind-specific steps.
        log.Delete("ledgers", "entity_type = @kind AND entity_id = @id", new { kind, id });

        // For a missing party no Finish or payload is built; the delete steps above have still
        // run.
        if (before is null) return null;

        // Finish must follow every stock update so the snapshots show the final quantities.
        log.Finish();

        // The name comes from the row loaded at the start, since the party row has just been
        // deleted.
        return new PartyDeleted(kind, id, (string)before["uuid"], exists!.Text(PartyKinds.NameColumnOf(kind)) ?? string.Empty, log.Payload(kind, before));
    }

    /// <summary>
    /// Returns the name of an existing linked partner, or null. A partner whose name is null yields
    /// an empty string, so it still counts as linked. A customer link is checked before a shop
    /// link, and a dangling id counts as no link.
    /// </summary>
    private static string? LinkedPartnerName(DbSession session, string kind, DbRow row)
    {
        if (kind is "customer" or "shop")
        {
            if (row.NullableLong("linked_supplier_id") is { } linkedId)
            {
                var supplier = session.QuerySingleOrDefault(
                    "SELECT company_name FROM suppliers WHERE id = @linkedId", new { linkedId });
                if (supplier is not null)
                    return supplier.Text("company_name") ?? string.Empty;
            }
            return null;
        }
        if (row.NullableLong("linked_customer_id") is { } linkedCustomer)
        {
            var customer = session.QuerySingleOrDefault("SELECT name FROM customers WHERE id = @c", new { c = linkedCustomer });
            if (customer is not null)
                return customer.Text("name") ?? string.Empty;
        }
        if (row.NullableLong("linked_shop_id") is { } linkedShop)
        {
            var shop = session.QuerySingleOrDefault("SELECT shop_name FROM shops WHERE id = @sh", new { sh = linkedShop });
            if (shop is not null)
                return shop.Text("shop_name") ?? string.Empty;
        }
        return null;
    }

    // ── the three bill walks ───────────────────────────────────────────────

    /// <summary>
    /// Per bill: restore stock the customer/shop took, then remove the line,
    /// return, movement and return-movement ROWS; the headers go last.
    /// </summary>
    private static void DeleteSales(
        DbSession session, DeleteLog log, string table, string column, long id, string now, string? extraWhere)
    {
        // The same filter text is used for the per-bill query and the final header delete, so both
        // cover the same bills.
        var filter = extraWhere is null ? string.Empty : " AND " + extraWhere;

        // Any table other than sales is treated as wholesale, and the child-table and
        // reference-type names follow from that choice.
        var retail = table == "sales";
        var items = retail ? "sale_items" : "wholesale_sale_items";
        var itemBill = retail ? "sale_id" : "wholesale_sale_id";
        var returns = retail ? "sale_returns" : "wholesale_returns";
        var returnItems = retail ? "sale_return_items" : "wholesale_return_items";
        var reference = retail ? "sale" : "wholesale_sale";
        var referenceReturn = retail ? "sale_return" : "wholesale_return";

        // Every bill is logged, voided ones included; only the stock
        // restoration skips voided bills.
        var bills = session.Query(
            $"SELECT id, status FROM {table} WHERE {column} = @id{filter} ORDER BY id",
            new { id })
            .Select(r => new { Id = r.Long("id", 0), Voided = r.Text("status") == "Deleted" })
            .ToList();

        // The bill list was fully read with ToList before this loop, so deleting rows inside it
        // does not disturb the iteration; bills whose status is Deleted count as voided.
        foreach (var bill in bills)
        {
            var billId = bill.Id;
            // The header is snapshotted now, while it still exists, and its restore results are
            // attached to this entry.
            var bLog = log.Bill(table, billId);

            // The bill's return ids, read before the returns are deleted.
            var returnIds = session.Query(
                $"SELECT id FROM {returns} WHERE sale_id = @billId ORDER BY id", new { billId })
                .Select(r => r.Long("id", 0)).ToList();

            if (!bill.Voided)
            {
                // Stock is restored per sale line, netting off whatever that line's restocking
                // returns already put back.
                foreach (var item in session.Query(
                    $"SELECT * FROM {items} WHERE {itemBill} = @billId ORDER BY id", new { billId }))
                {
                    bLog.Restored.Add(RestoreStock(
                        session, log, item, RestockedReturns(session, returns, returnItems, item.Long("id", 0)), now));
                }
            }

            // Each return's lines and return stock movements go before the return headers, which
            // go at the next step.
            foreach (var returnId in returnIds)
            {
                log.Delete(returnItems, "sale_return_id = @returnId", new { returnId });
                log.Delete("stock_movements",
                    "reference_id = @returnId AND reference_type = @returnReference",
                    new { returnId, returnReference = referenceReturn });
            }

            // Both retail and wholesale returns point at their bill through a sale_id column.
            log.Delete(returns, "sale_id = @billId", new { billId });
            log.Delete(items, itemBill + " = @billId", new { billId });
            // The bill's own stock movements are matched by its id and the sale or wholesale_sale
            // reference type.
            log.Delete("stock_movements",
                "reference_id = @billId AND reference_type = @billReference",
                new { billId, billReference = reference });
        }

        // Finally the bill headers themselves.
        log.Delete(table, column + " = @id" + filter, new { id });
    }

    /// <summary>
    /// The batch slices that every restocking return on a sale line has
    /// already put back.
    /// </summary>
    private static List<BatchAllocation> RestockedReturns(
        DbSession session, string returnsTable, string returnItemsTable, long saleItemId)
    {
        // Collects batch slices from every return line on this sale line whose return has restock
        // NULL or 1, so a NULL restock counts as restocking.
        var all = new List<BatchAllocation>();
        foreach (var ri in session.Query(
            $"SELECT ri.batch_id, ri.quantity, ri.restock_allocations\r\n" +
            $"FROM {returnItemsTable} ri JOIN {returnsTable} sr ON sr.id = ri.sale_return_id\r\n" +
            $"WHERE ri.sale_item_id = @saleItemId AND (sr.restock IS NULL OR sr.restock = 1)\r\n" +
            $"ORDER BY ri.id", new { saleItemId }))
        {
            // ForReversal receives the stored restock allocations, the line's batch and its
            // quantity, and its slices are appended in return-line order.
            all.AddRange(BatchAllocations.ForReversal(
                ri.Text("restock_allocations"), ri.NullableLong("batch_id"), ri.Dec("quantity")));
        }
        return all;
    }

    private static void DeletePurchases(DbSession session, DeleteLog log, long supplierId, string now)
    {
        var bills = session.Query(
            "SELECT id, status FROM purchases WHERE supplier_id = @supplierId ORDER BY id", new { supplierId })
            .Select(r => new { Id = r.Long("id", 0), Voided = r.Text("status") == "Deleted" })
            .ToList();

        foreach (var bill in bills)
        {
            var purchaseId = bill.Id;
            var bLog = log.Bill("purchases", purchaseId);
            // Returned quantities are keyed by purchase item id and looked up per line below, with
            // a missing entry read as 0.
            var returned = PurchaseReturnRepository.GetReturnedQtyByPurchaseItem(session, purchaseId);

            // A voided bill has no stock left to take out — only its returns
            // and rows go.
            var items = bill.Voided
                ? new List<DbRow>()
                : session.Query("SELECT * FROM purchase_items WHERE purchase_id = @purchaseId ORDER BY id", new { purchaseId });

            // For a voided purchase the item list is empty, so no stock is taken out.
            foreach (var item in items)
            {
                var productId = item.NullableLong("product_id");
                // Worked example: 10 bought and 4 returned leaves 6 to take back. A batch holding
                // 8 drops to 2; one holding 5 is clamped to 0.
                var remaining = item.Dec("quantity") - returned.GetValueOrDefault(item.Long("id", 0));
                // Lines without a product, or already fully returned, are skipped.
                if (productId is null || remaining <= 0m) continue;

                // The batch is reduced only when the line names a batch that still exists;
                // otherwise the stock is only recomputed.
                if (item.NullableLong("batch_id") is { } batchId
                    && session.QuerySingleOrDefault("SELECT quantity FROM product_batches WHERE id = @batchId", new { batchId }) is { } batch)
                {
                    var held = batch.Dec("quantity");
                    session.Execute(
                        "UPDATE product_batches SET quantity = @q, updated_at = @now WHERE id = @batchId",
                        new { q = Dec.ToReal(Math.Max(0m, held - remaining)), now, batchId });
                    log.BatchTouched(batchId);
                    bLog.Restored.Add(new
                    {
                        itemId = item.Long("id", 0),
                        batchId,
                        batchUuid = RowIdentity.For(session, "product_batches", batchId),
                        qty = remaining,
                        before = held,
                    });
                }
                // The product's stock is recomputed even when no batch row changed.
                StockCache.Recompute(session, productId.Value, now);
                log.ProductTouched(productId.Value);
            }

            // Return ids are materialised before their rows are deleted in the loop body.
            foreach (var returnId in session.Query(
                "SELECT id FROM purchase_returns WHERE purchase_id = @purchaseId ORDER BY id", new { purchaseId })
                .Select(r => r.Long("id", 0)).ToList())
            {
                log.Delete("purchase_return_items", "purchase_return_id = @returnId", new { returnId });
                log.Delete("stock_movements", "reference_id = @returnId AND reference_type = @type",
                    new { returnId, type = "purchase_return" });
            }

            log.Delete("purchase_returns", "purchase_id = @purchaseId", new { purchaseId });
            log.Delete("purchase_items", "purchase_id = @purchaseId", new { purchaseId });
            log.Delete("stock_movements", "reference_id = @purchaseId AND reference_type = @type",
                new { purchaseId, type = "purchase" });
        }

        // Mop-up for the supplier's own standalone return lines.
        log.Cascade("purchase_return_items",
            "purchase_return_id IN (SELECT id FROM purchase_returns WHERE supplier_id = @supplierId)",
            new { supplierId });
        // Any supplier returns not tied to one of its purchases are deleted here. Their lines were
        // recorded as cascaded just above, so this delete is left to remove them.
        log.Delete("purchase_returns", "supplier_id = @supplierId", new { supplierId });
        // Headers go last, after all of their items, returns and stock movements.
        log.Delete("purchases", "supplier_id = @supplierId", new { supplierId });
    }

    // ── the stock walkers ──────────────────────────────────────────────────

    /// <summary>
    /// Put back what the line took from each batch, less what its returns
    /// already restocked, then recompute the product's stock.
    /// </summary>
    private static object RestoreStock(
        DbSession session, DeleteLog log, DbRow item, IReadOnlyList<BatchAllocation> returnedSlices, string now)
    {
        var productId = item.NullableLong("product_id");
        // A line with no product restores nothing and records an empty allocation list.
        if (productId is null) return new { itemId = item.Long("id", 0), allocations = Array.Empty<object>() };

        var itemQty = item.Dec("quantity");
        // The stored batch map is used when present; otherwise the whole quantity goes back to the
        // line's single batch, provided it is positive; otherwise nothing is restored, though the
        // stock is still recomputed.
        var parsed = BatchAllocations.Parse(item.Text("batch_allocations"));
        IReadOnlyList<BatchAllocation> allocation;
        if (parsed.Count > 0) allocation = parsed;
        else if (item.NullableLong("batch_id") is { } batchId && itemQty > 0m)
            allocation = new[] { new BatchAllocation(batchId, itemQty) };
        else allocation = Array.Empty<BatchAllocation>();

        // Nets the allocations against returned slices per batch. Worked example: a line took 5
        // from batch 7 and 3 from batch 9, and a return restocked 2 to batch 7; the net is +3 to
        // batch 7 and +3 to batch 9.
        var net = new List<(long BatchId, decimal Delta)>();
        void Add(long batchId, decimal delta)
        {
            // A linear search keeps batches in first-seen order and merges repeated batch ids into
            // one entry.
            var at = net.FindIndex(n => n.BatchId == batchId);
            if (at >= 0) net[at] = (batchId, net[at].Delta + delta);
            else net.Add((batchId, delta));
        }
        foreach (var a in allocation) Add(a.BatchId, a.Qty);
        foreach (var r in returnedSlices) Add(r.BatchId, -r.Qty);

        foreach (var (batchId, delta) in net)
        {
            // Batches that no longer exist, and batches whose net is zero, are skipped.
            if (session.QuerySingleOrDefault("SELECT quantity FROM product_batches WHERE id = @id", new { id = batchId }) is not { } batch
                || delta == 0m) continue;
            // A negative net, which happens when returns restocked more than the line took, is
            // clamped so the quantity never drops below 0.
            session.Execute(
                "UPDATE product_batches SET quantity = @q, updated_at = @now WHERE id = @id",
                new { q = Dec.ToReal(Math.Max(0m, batch.Dec("quantity") + delta)), now, id = batchId });
            log.BatchTouched(batchId);
        }
        StockCache.Recompute(session, productId.Value, now);
        log.ProductTouched(productId.Value);

        // usedMap records whether the stored batch map, rather than the single-batch fallback,
        // drove the restore.
        return new
        {
            itemId = item.Long("id", 0),
            product = productId.Value,
            usedMap = parsed.Count > 0,
            allocations = BatchAllocations.Payload(session, allocation),
            returned = BatchAllocations.Payload(session, returnedSlices),
        };
    }

    // ── links ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Clear the linked supplier's backlink to the deleted customer or shop,
    /// where it still points here.
    /// </summary>
    private static void UnlinkFrom(DbSession session, DeleteLog log, string table, long id)
    {
        // A missing party row or a null link ends the method with nothing cleared.
        var linkedSupplierId = session.QuerySingleOrDefault(
            "SELECT linked_supplier_id FROM " + table + " WHERE id = @id", new { id })?.NullableLong("linked_supplier_id");
        if (linkedSupplierId is not { } supplierId) return;

        var column = table == "shops" ? "linked_shop_id" : "linked_customer_id";
        // The backlink is cleared only while it still points at this party, so a supplier that now
        // links elsewhere is left alone; it is recorded first, because after the UPDATE the
        // condition matches nothing.
        log.Cleared("suppliers", column,
            "id = @supplierId AND " + column + " = @id",
            new { supplierId, id });
        session.Execute(
            $"UPDATE suppliers SET {column} = NULL WHERE id = @supplierId AND {column} = @id",
            new { supplierId, id });
    }

    private static void DeleteBookings(DbSession session, DeleteLog log, long customerId)
    {
        // Without a bookings table nothing is removed.
        if (!session.TableExists("bookings")) return;
        foreach (var bookingId in session.Query(
            "SELECT id FROM bookings WHERE customer_id = @customerId ORDER BY id", new { customerId })
            .Select(r => r.Long("id", 0)).ToList())
        {
            // Each booking's liftings and items are deleted before the booking rows themselves.
            log.Delete("booking_liftings", "booking_id = @bookingId", new { bookingId });
            log.Delete("booking_items", "booking_id = @bookingId", new { bookingId });
        }
        log.Delete("bookings", "customer_id = @customerId", new { customerId });
    }

    // ── the journal record ─────────────────────────────────────────────────

    /// <summary>
    /// Collects every row the delete removes, cascades or clears, plus the
    /// batches and products it touched, into one journal payload.
    /// </summary>
    private sealed class DeleteLog
    {
        private readonly DbSession _session;
        /// <summary>
        /// Keyed by table with ordinal comparison; rows from repeated calls on the same table, such
        /// as one per bill, are appended under the same key.
        /// </summary>
        private readonly Dictionary<string, List<Dictionary<string, object>>> _deleted = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<Dictionary<string, object>>> _cascaded = new(StringComparer.Ordinal);
        /// <summary>
        /// One entry per row whose link column was set to NULL: table, id, uuid and column.
        /// </summary>
        private readonly List<object> _cleared = new();
        private readonly List<BillLog> _bills = new();
        /// <summary>
        /// Sorted sets drop duplicate ids and give the after-snapshots ascending id order.
        /// </summary>
        private readonly SortedSet<long> _batches = new();
        private readonly SortedSet<long> _products = new();
        /// <summary>
        /// Stays null until Finish runs; Payload then falls back to empty lists.
        /// </summary>
        private List<object>? _batchesAfter;
        private List<object>? _productsAfter;

        public DeleteLog(DbSession session) => _session = session;

        /// <summary>
        /// The uuid is added only when the chosen id column holds a value.
        /// </summary>
        public Dictionary<string, object> Snapshot(string table, DbRow row, string idColumn = "id")
        {
            var snapshot = RowPayload.From(row);
            if (row.NullableLong(idColumn) is { } rowId)
                snapshot["uuid"] = RowIdentity.For(_session, table, rowId);
            return snapshot;
        }

        /// <summary>
        /// Loads and snapshots the bill header and returns the entry that the restore steps append
        /// to; a missing header gives a null row.
        /// </summary>
        public BillLog Bill(string table, long id)
        {
            var row = _session.QuerySingleOrDefault("SELECT * FROM " + table + " WHERE id = @id", new { id });
            var bill = new BillLog(table, id, row is null ? null : Snapshot(table, row));
            _bills.Add(bill);
            return bill;
        }

        public void Delete(string table, string where, object args, string idColumn = "id")
        {
            // The rows are captured with the same where clause and arguments just before the
            // DELETE, so the record lists what the statement matched.
            Capture(_deleted, table, where, args, idColumn);
            _session.Execute("DELETE FROM " + table + " WHERE " + where, args);
        }

        /// <summary>Records rows the database removes along with their parent.</summary>
        public void Cascade(string table, string where, object args, string idColumn = "id")
        {
            // Only captures; whatever statement later deletes the parent is relied on to remove
            // these rows.
            Capture(_cascaded, table, where, args, idColumn);
        }

        /// <summary>
        /// Records each matching row but changes nothing, so it must be called before the UPDATE
        /// that sets the column to NULL.
        /// </summary>
        public void Cleared(string table, string column, string where, object args)
        {
            foreach (var row in _session.Query($"SELECT id FROM {table} WHERE {where} ORDER BY id", args))
            {
                var rowId = row.Long("id", 0);
                _cleared.Add(new { table, id = rowId, uuid = RowIdentity.For(_session, table, rowId), column });
            }
        }

        public void BatchTouched(long batchId) => _batches.Add(batchId);

        public void ProductTouched(long productId) => _products.Add(productId);

        public void Finish()
        {
            // Each touched batch is re-read, and batches that no longer exist are dropped by
            // OfType.
            _batchesAfter = _batches
                .Select(id => _session.QuerySingleOrDefault("SELECT * FROM product_batches WHERE id = @id", new { id }))
                .OfType<DbRow>()
                .Select(r => (object)Snapshot("product_batches", r))
                .ToList();
            // Products are snapshotted with only their id, quantity and updated_at.
            _productsAfter = _products
                .Select(id => _session.QuerySingleOrDefault("SELECT id, quantity, updated_at FROM products WHERE id = @id", new { id }))
                .OfType<DbRow>()
                .Select(r => (object)Snapshot("products", r))
                .ToList();
        }

        /// <summary>
        /// The bills list keeps the order in which the walks visited them.
        /// </summary>
        public Dictionary<string, object> Payload(string kind, Dictionary<string, object> party) => new(StringComparer.Ordinal)
        {
            ["kind"] = kind,
            ["party"] = party,
            ["bills"] = _bills
                .Select(b => (object)new { table = b.Table, id = b.Id, row = b.Row, restored = b.Restored })
                .ToList(),
            ["deleted"] = _deleted,
            ["cascaded"] = _cascaded,
            ["links_cleared"] = _cleared,
            ["orphaned"] = new List<Dictionary<string, object>>(),
            ["batches_after"] = _batchesAfter ?? new List<object>(),
            ["products_after"] = _productsAfter ?? new List<object>(),
        };

        private void Capture(
            Dictionary<string, List<Dictionary<string, object>>> into, string table, string where, object args, string idColumn)
        {
            // Rows are ordered by the id column with NULLs first, giving a stable capture order.
            var rows = _session.Query($"SELECT * FROM {table} WHERE {where} ORDER BY {idColumn} NULLS FIRST", args);
            // An empty match adds no key, so a table shows up under deleted or cascaded only when
            // it actually had rows.
            if (rows.Count == 0) return;
            if (!into.TryGetValue(table, out var captured))
                into[table] = captured = new List<Dictionary<string, object>>();
            captured.AddRange(rows.Select(r => Snapshot(table, r, idColumn)));
        }

        /// <summary>
        /// One visited bill: its header snapshot, which is null if the header was already gone, and
        /// the restore entries that callers add to Restored.
        /// </summary>
        public sealed class BillLog
        {
            public BillLog(string table, long id, Dictionary<string, object>? row)
            {
                Table = table;
                Id = id;
                Row = row;
                Restored = new List<object>();
            }

            public string Table { get; }
            public long Id { get; }
            public Dictionary<string, object>? Row { get; }
            public List<object> Restored { get; }
        }
    }
}
