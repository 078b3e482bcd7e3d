using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Ledger;

/// <summary>What <see cref="LedgerPosting.Post"/> recorded: the book row and the
/// balance it moved the party to.</summary>
public sealed record Posted(
    long LedgerId, string LedgerUuid, string EntityType, long EntityId, decimal Amount, decimal BalanceAfter);

/// <summary>The shared ledger writer — <c>LedgerService::insertLedger</c> plus the
/// balance move every posting path performs around it.</summary>
public static class LedgerPosting
{
    /// <summary>The <c>date_time</c> stamped on ledger rows the moment they were
    /// written.</summary>
    public static string Now(DbSession session) =>
        LegacyDates.ToIso(session.Database.Clock.LocalNow);

    /// <summary>A document's ledger date: the date its lines carry when that falls on
    /// another day than today, otherwise the current moment.</summary>
    public static string DatedOn(DbSession session, DateTime? documentDate)
    {
        DateTime today = session.Database.Clock.LocalNow;
        // Only the calendar day is compared, so a document dated today takes the current clock
        // time instead of its own time of day.
        return documentDate is { } d && d.Date != today.Date
            ? LegacyDates.ToIso(d)
            : LegacyDates.ToIso(today);
    }

    /// <summary>Insert one <c>ledgers</c> row (the event source).</summary>
    public static WrittenLedgerRow Insert(DbSession session, LedgerRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Called only for its check: an unknown entity type throws here, before any row is
        // written.
        LedgerEntity.TableFor(row.EntityType); // validate before we touch the DB

        const string cols =
            "entity_type, entity_id, transaction_type, reference_id, reference_type, amount, balance_after,\r\n" +
            "  description, transaction_date, created_by, created_at";
        const string vals =
            "@EntityType, @EntityId, @TransactionType, @ReferenceId, @ReferenceType, @amount, @balanceAfter,\r\n" +
            "  @Description, @TransactionDate, @CreatedBy, @CreatedAt";
        // The payment_mode column is only named when a mode is given, so rows without one keep
        // whatever the table supplies for that column.
        bool modeColumn = row.PaymentMode != null;
        long id = session.Insert(
            $"INSERT INTO ledgers ({cols}{(modeColumn ? ", payment_mode" : string.Empty)})\r\n" +
            $"VALUES ({vals}{(modeColumn ? ", @PaymentMode" : string.Empty)})",
            new
            {
                row.EntityType,
                row.EntityId,
                row.TransactionType,
                row.ReferenceId,
                row.ReferenceType,
                amount = Dec.ToReal(row.Amount),
                balanceAfter = Dec.ToReal(row.BalanceAfter),
                row.Description,
                row.TransactionDate,
                row.CreatedBy,
                row.CreatedAt,
                row.PaymentMode,
            });
        // The uuid is read back by id after the insert, so it reflects what the row actually
        // stored.
        return new WrittenLedgerRow(id, RowIdentity.For(session, "ledgers", id));
    }

    /// <summary>
    /// Move a party's balance by a signed delta and record the <c>ledgers</c> row that
    /// explains the move — the two halves <c>LedgerService::insertLedger</c> performs in
    /// every posting path it is embedded in.
    /// </summary>
    /// <param name="request">What was posted and against which side.</param>
    /// <returns>The row id and the balance the transaction left the party at.</returns>
    public static Posted Post(DbSession session, PostingRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string now = Now(session);
        // A caller may stamp the balance change with its own time; otherwise it shares the same
        // moment as created_at.
        string balanceStamp = request.BalanceStamp ?? now;

        // The balance is moved first because the ledger row records the amount and balance-after
        // that this move returns; reversing the order would write a row without its resulting
        // balance.
        BalanceMove move = PartyBalance.ApplyDelta(session, request.SourceSide, request.SourceId, request.Delta, balanceStamp);
        WrittenLedgerRow ledger = Insert(session, new LedgerRow(
            EntityType: move.Type,
            EntityId: move.Id,
            TransactionType: request.TransactionType,
            Amount: move.Amount,
            BalanceAfter: move.BalanceAfter,
            Description: request.Description,
            TransactionDate: request.TransactionDate ?? now,
            CreatedAt: now,
            ReferenceId: request.ReferenceId,
            ReferenceType: request.ReferenceType,
            CreatedBy: request.CreatedBy,
            PaymentMode: request.PaymentMode));
        // Type and id come from the move rather than the request, so the row matches the party
        // whose balance actually changed.
        return new Posted(ledger.Id, ledger.Uuid, move.Type, move.Id, move.Amount, move.BalanceAfter);
    }

    /// <summary>A party's ledger rows, newest first.</summary>
    public static IReadOnlyList<LedgerEntry> Entries(DbSession session, string entityType, long entityId) =>
        session.Query(
                "SELECT * FROM ledgers WHERE entity_type = @entityType AND entity_id = @entityId "
                + "ORDER BY transaction_date DESC, id DESC",
                new { entityType, entityId })
            .Select(LedgerEntry.FromRow)
            .ToList();

    /// <summary>One party's ledger rows of a single transaction type (all types when
    /// none is given), newest first.</summary>
    public static IReadOnlyList<LedgerEntry> EntriesOfType(
        DbSession session, string entityType, long entityId, string? transactionType)
    {
        // The type filter is appended only when a type is given; the parameter is still passed,
        // and it goes unused when null.
        string sql =
            "SELECT * FROM ledgers WHERE entity_type = @entityType AND entity_id = @entityId"
            + (transactionType == null ? string.Empty : " AND transaction_type = @transactionType")
            + " ORDER BY transaction_date DESC, id DESC";
        // Ties on transaction_date fall back to id descending, so rows written later come first.
        return session.Query(sql, new { entityType, entityId, transactionType })
            .Select(LedgerEntry.FromRow)
            .ToList();
    }

    /// <summary>The stored snapshot of a ledger row.</summary>
    internal static Dictionary<string, object?> Snapshot(DbSession session, long ledgerId) =>
        RowSnapshots.Of(session, "ledgers", ledgerId)
            ?? throw new InvalidOperationException($"ledger row {ledgerId} vanished");
}
