using QuavaRix.Data;
using QuavaRix.Domain.Branches;
using QuavaRix.Domain.Stock;

namespace QuavaRix.Domain.Transfers;

/// The events a transfer carries. Every event's payload holds the transfer's full row, its items
/// and its stock movements, so what lands on the other side is created, never found: two branches
/// do not share a rowid.
public static class TransferEvents
{
    /// <summary>
    /// These strings are written into the outbox and read by the other branch, so changing one
    /// breaks events already recorded or still in flight.
    /// </summary>
    public const string Saved = "transfer.saved";
    public const string Sent = "transfer.sent";
    public const string Received = "transfer.received";
    public const string Cancelled = "transfer.cancelled";

    /// The aggregate name the events are recorded under.
    public const string Aggregate = "transfer";

    /// Deterministic across branches (see `NamedUuid`). Keyed by the transfer's id.
    public static string Uuid(long transferId) => NamedUuid.Of(TransferRepository.Table, transferId);

    /// Appends the event with the transfer's row, its items, and the payload of every stock
    /// movement that references the transfer.
    internal static void Append(DbSession session, string eventType, long transferId)
    {
        // Read inside the caller's transaction, so a missing row means the transfer was deleted
        // mid-write; it throws rather than sending an empty payload.
        DbRow shape = session.QuerySingleOrDefault(
            "SELECT * FROM " + TransferRepository.Table + " WHERE id = @transferId", new { transferId })
            ?? throw new InvalidOperationException($"{TransferRepository.Table} {transferId} vanished inside its own transaction");
        // Items and moves are ordered by id so the payload comes out the same each time it is
        // built from the same rows.
        var items = session.Query(
            "SELECT * FROM v2_transfer_items WHERE transfer_id = @transferId ORDER BY id", new { transferId })
            .Select(RowPayload.From).ToList();
        // Only movement ids are read here; each full movement payload is built by
        // StockMovements.Payload.
        var moves = session.Query(
            "SELECT id FROM stock_movements WHERE reference_type = @type AND reference_id = @transferId ORDER BY id",
            new { type = Aggregate, transferId })
            .Select(r => (object)StockMovements.Payload(session, r.Long("id"))).ToList();
        var payload = RowPayload.From(shape);
        // The local id means nothing on another branch, so the uuid is the key the receiver
        // matches on.
        payload["uuid"] = Uuid(transferId); // the writer's own name for the transfer
        // The event is keyed by the same uuid as the payload, so every event of one transfer lands
        // on one aggregate.
        Outbox.Append(session, eventType, Aggregate, Uuid(transferId), new { transfer = payload, items, moves });
    }
}
