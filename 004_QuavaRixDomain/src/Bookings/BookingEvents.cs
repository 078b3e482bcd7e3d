/*
 * Builds the audit event names and the payload dictionaries for booking changes. Each payload
 * starts from Snapshot, which reads the booking row and its item and lifting rows through the
 * given session. Each event method then adds its own keys on top. Values are read when the call
 * runs, so a payload shows the rows as they stand at that moment. Optional parts are stored as
 * null rather than left out, so each event always has the same keys.
 */
using QuavaRix.Data;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Bookings;

/// <summary>The audit event names for bookings and the snapshots they carry.</summary>
public static class BookingEvents
{
    public const string Created = "booking.created";
    public const string AdvanceAdded = "booking.advance_added";
    public const string Lifted = "booking.lifted";
    public const string Cancelled = "booking.cancelled";
    public const string Aggregate = "booking";

    /// <summary>The booking row with its items and liftings.</summary>
    public static Dictionary<string, object?> Snapshot(DbSession session, long bookingId)
        => new(StringComparer.Ordinal)
        {
            [Aggregate] = RowSnapshots.Of(session, "bookings", bookingId),
            ["items"] = Rows(session, "booking_items", "booking_id", bookingId),
            ["liftings"] = Rows(session, "booking_liftings", "booking_id", bookingId),
        };

    public static Dictionary<string, object?> CreatedPayload(
        DbSession session,
        BookingCreated created,
        decimal typedAdvance,
        string paymentMode,
        long? accountId,
        RecoveryRecorded? recovery)
    {
        ArgumentNullException.ThrowIfNull(created);
        var payload = Snapshot(session, created.BookingId);
        // Records the advance as it was passed in, next to the stored rows; accountId may be null.
        payload["advance"] = new { Amount = typedAdvance, PaymentMode = paymentMode, AccountId = accountId };
        payload["recovery"] = recovery is null ? null : RecoveryEvents.RecoveryPayload(session, recovery, Aggregate);
        return payload;
    }

    public static Dictionary<string, object?> AdvanceAddedPayload(DbSession session, long bookingId, decimal amount)
    {
        var payload = Snapshot(session, bookingId);
        payload["amount"] = amount;
        return payload;
    }

    public static Dictionary<string, object?> LiftedPayload(DbSession session, BookingLifted lifted)
    {
        ArgumentNullException.ThrowIfNull(lifted);
        var payload = Snapshot(session, lifted.BookingId);
        payload["lifting"] = RowSnapshots.Of(session, "booking_liftings", lifted.LiftingId);
        payload["held_before"] = lifted.HeldBefore;
        payload["drawn"] = lifted.Drawn;
        payload["held_after"] = lifted.HeldAfter;
        // Only the ledger row with the used entry's Id is snapshotted; when no advance was used,
        // the key holds null.
        payload["advance_used"] = lifted.AdvanceUsed is { } used
            ? RowSnapshots.Of(session, "ledgers", used.Id)
            : null;
        // The sale's own posted payload is nested whole under "sale", so a lifting event carries
        // both the booking and the sale.
        payload["sale"] = SaleEvents.PostedPayload(session, lifted.Sale);
        return payload;
    }

    public static Dictionary<string, object?> CancelledPayload(DbSession session, BookingCancelled cancelled)
    {
        ArgumentNullException.ThrowIfNull(cancelled);
        var payload = Snapshot(session, cancelled.BookingId);
        payload["returned"] = cancelled.Held;
        payload["ledger"] = cancelled.Ledger is { } ledger
            ? RowSnapshots.Of(session, "ledgers", ledger.Id)
            : null;
        payload["customer"] = RowSnapshots.Of(session, "customers", cancelled.CustomerId);
        // The supplier linked to the customer, if there is one, is snapshotted too; the key is
        // null when PartyBalance finds none.
        payload["linked_supplier"] = PartyBalance.LinkedSupplierOf(session, cancelled.CustomerId) is { } supplierId
            ? RowSnapshots.Of(session, "suppliers", supplierId)
            : null;
        return payload;
    }

    /// <summary>
    /// Selects the matching ids in ascending order, then snapshots each row with its own read, so
    /// the list order is stable and no matching rows give an empty list.
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(DbSession session, string table, string key, long id)
        => session.Query($"SELECT id FROM {table} WHERE {key} = @id ORDER BY id", new { id })
            .Select(r => RowSnapshots.Of(session, table, r.Long("id")))
            .ToList();
}
