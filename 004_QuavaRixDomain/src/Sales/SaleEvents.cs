/*
 * Builds the payload dictionaries for committed retail sale events by reading whole rows through
 * the given DbSession. PostedPayload and DeletedPayload both snapshot the sale row and, via Item,
 * each line with its product and batch identities, batch allocations and stock movement. They also
 * include ledger rows and, via Customer, the customer with any linked supplier. DeletedPayload
 * adds restored allocations, removed bank entries, a withdrawn recovery promise and, through
 * LiftingPayload, a reversed booking lifting. Rows are read at call time, so a payload shows
 * whatever the session sees when it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaRix.Domain.Sales;

using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Bookings;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Stock;

/// <summary>
/// The retail book's committed-event vocabulary and payload shapes, in one place. The shapes are
/// whole rows: a replica converges by upserting them, and needs no column-key knowledge.
/// </summary>
public static class SaleEvents
{
    public const string Posted = "sale.posted";
    public const string Deleted = "sale.deleted";
    public const string ParkedSaved = "parked_sale.saved";
    public const string ParkedRemoved = "parked_sale.removed";

    /// <summary>
    /// The aggregate names double as the payload key under which the sale row snapshot is stored.
    /// </summary>
    public const string SaleAggregate = "sale";
    public const string ParkedAggregate = "parked_sale";

    /// <summary>
    /// Each line's allocations come from the deduction actually taken, not re-read from the column.
    /// bank_postings holds at most one entry, and customer is null when the sale has no customer or
    /// that row is gone.
    /// </summary>
    public static Dictionary<string, object?> PostedPayload(DbSession session, PostedSale posted)
    {
        ArgumentNullException.ThrowIfNull(posted);
        Dictionary<string, object?> payload = new(StringComparer.Ordinal)
        {
            ["book"] = "retail",
            [SaleAggregate] = RowPayload.Snapshot(session, "sales", posted.SaleId),
            ["invoice"] = new
            {
                number = posted.Invoice.Number,
                prefix = posted.Invoice.Prefix,
                sequence = posted.Invoice.Sequence,
                next_sequence = posted.Invoice.NextSequence
            },
            ["items"] = posted.Lines
                .Select(l => Item(session, l.ItemId, l.Taken.Allocations, l.Movement.Id)).ToList(),
            ["ledger"] = RowSnapshots.Ledger(session,
                posted.Ledger.Select(r => r.Id)),
            ["customer"] =
                posted.CustomerId is { } c ? Customer(session, c) : null,
            ["bank_postings"] = posted.Posting != null
                ? new[] { posted.Posting.Entry }
                : Array.Empty<BankEntrySnapshot>()
        };
        return payload;
    }

    /// <summary>
    /// Booking items are listed in id order so replicas get a stable sequence. quantity_back keys
    /// are turned into invariant-culture strings, so an entry keyed 42 is written as "42".
    /// </summary>
    private static Dictionary<string, object?> LiftingPayload(DbSession session, LiftingReversed l)
    {
        Dictionary<string, object?> payload = new(StringComparer.Ordinal)
        {
            ["booking"] = RowSnapshots.Of(session, "bookings", l.BookingId),
            ["items"] = session
                .Query(
                    "SELECT id FROM booking_items WHERE booking_id = @id ORDER BY id",
                    new
                    {
                        id = l.BookingId
                    })
                .Select(r => RowSnapshots.Of(session, "booking_items",
                    r.Long("id", 0)))
                .ToList(),
            ["lifting"] = l.Lifting,
            ["quantity_back"] = l.QuantityBack.ToDictionary(
                e => e.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
                e => (object?)e.Value),
            ["advance_back"] = l.AdvanceBack,
            ["khata"] = l.Khata != null
                ? RowSnapshots.Of(session, "ledgers", l.Khata.Id)
                : null
        };
        return payload;
    }

    public static Dictionary<string, object?> DeletedPayload(DbSession session, DeletedSale deleted)
    {
        ArgumentNullException.ThrowIfNull(deleted);
        Dictionary<string, object?> payload = new(StringComparer.Ordinal)
        {
            ["book"] = "retail",
            [SaleAggregate] = RowPayload.Snapshot(session, "sales", deleted.SaleId),
            ["items"] = deleted.Lines.Select(l =>
            {
                // Item gets null allocations here, so it parses the stored batch_allocations
                // column. The restored allocations are added separately. The null-forgiving
                // operator is sound because Item throws instead of returning null.
                Dictionary<string, object?> item =
                    Item(session, l.ItemId, null, l.Movement.Id)!;
                item["restored"] =
                    BatchAllocations.Payload(session, l.Allocations);
                item["restored_qty"] = l.Restored.Restored;
                return item;
            }).ToList()
        };
        // A single-element ledger list when the deletion affected a ledger row, otherwise an empty
        // list, never null.
        payload["ledger"] = deleted.Ledger != null
            ? RowSnapshots.Ledger(session, [deleted.Ledger.Id])
            : [];
        payload["customer"] =
            deleted.CustomerId is { } c ? Customer(session, c) : null;
        payload["bank_postings_removed"] =
            deleted.BankRemoved ?? Array.Empty<BankEntrySnapshot>();
        payload["promise_withdrawn"] =
            deleted.PromiseWithdrawn is { } p
                ? RowSnapshots.Of(session, "recovery_promises", p)
                : null;
        // Builds the lifting section only when the deletion reversed a booking lifting, otherwise
        // stores null.
        payload["lifting_reversed"] =
            deleted.Lifting != null ? LiftingPayload(session, deleted.Lifting) : null;
        return payload;
    }

    private static Dictionary<string, object?>? Item(DbSession session, long itemId,
        System.Collections.Generic.IReadOnlyList<BatchAllocation>? taken, long movementId)
    {
        // A missing sale_items row is an error, not a skipped line. The later cast of product_id
        // to long requires the snapshot to hold that column as a long.
        Dictionary<string, object?> item =
            RowPayload.Snapshot(session, "sale_items", itemId)
            ?? throw new InvalidOperationException($"sale_items row {itemId} vanished");
        item["product_uuid"] =
            RowIdentity.For(session, "products", (long)item["product_id"]!);
        // batch_uuid is set only when batch_id is a long and that batch row still exists. A
        // deleted batch gives null rather than failing the lookup.
        item["batch_uuid"] = item["batch_id"] is long batch && StockMovements.BatchExists(session, batch)
            ? RowIdentity.For(session, "product_batches", batch)
            : null;
        // What the deduction ACTUALLY took (merged or piece-level), not the flat batch_id column.
        item["batch_allocations"] = taken != null
            ? BatchAllocations.Payload(session, taken)
            : BatchAllocations.Payload(session,
                BatchAllocations.Parse(item["batch_allocations"] as string));
        item["movement"] = StockMovements.Payload(session, movementId);
        return item;
    }

    private static Dictionary<string, object?>? Customer(DbSession session, long customerId)
    {
        DbRow? row = session.QuerySingleOrDefault(
            "SELECT id, balance, linked_supplier_id FROM customers WHERE id = @customerId",
            new { customerId });
        // An unknown customer id gives a null customer section instead of throwing.
        if (row == null)
        {
            return null;
        }

        object? linkedSupplier = null;
        // The supplier block is included only when the link is set and the supplier row is found.
        // Otherwise linked_supplier stays null.
        if (row.NullableLong("linked_supplier_id") is { } supplierId)
        {
            DbRow? supplier = session.QuerySingleOrDefault(
                "SELECT id, balance FROM suppliers WHERE id = @supplierId",
                new { supplierId });
            if (supplier != null)
            {
                linkedSupplier = new
                {
                    id = supplierId,
                    uuid = RowIdentity.For(session, "suppliers", supplierId),
                    balance = supplier.Dec("balance")
                };
            }
        }

        // Returns identity and current balance only, so replicas overwrite the balance rather than
        // recompute it.
        return new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["id"] = customerId,
            ["uuid"] = RowIdentity.For(session, "customers", customerId),
            ["balance"] = row.Dec("balance"),
            ["linked_supplier"] = linkedSupplier
        };
    }
}
