/*
 * Recovery writes to the outbox using the event names, aggregate types and payload shapes defined
 * here, and the internal appenders build each payload and append it. Payloads are snapshots of
 * rows read through the caller's session when the appender runs, so an appender must be called
 * after the writes it reports. Recorded payments, loans and write-offs use the ledger row's uuid
 * as the aggregate id. Promise events use the promise row's uuid. A sweep gets a fresh id, and a
 * score reset uses the customer's row identity.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Recovery;

/// <summary>the outbound event names and payload shapes for Recovery — to be shared with other apps</summary>
public static class RecoveryEvents
{
    /// <summary>a payment received against a CUSTOMER's due — money coming IN</summary>
    public const string RecoveryRecorded = "recovery.recorded";

    /// <summary>an advance to a customer</summary>
    public const string LoanRecorded = "loan.recorded";

    /// <summary>a customer's due forgiven</summary>
    public const string WriteOffRecorded = "write_off.recorded";

    /// <summary>a promise saved — added, or its date edited</summary>
    public const string PromiseSaved = "recovery_promise.saved";

    /// <summary>a promise's resolution — overdue when the window closes</summary>
    public const string PromiseResolved = "recovery_promise.resolved";

    /// <summary>a customer's credit score reset</summary>
    public const string CreditScoreReset = "credit_score.reset";

    /// <summary>
    /// These aggregate types are paired with each event's aggregate id. A sweep has its own type
    /// because its id names the sweep run, not any one promise.
    /// </summary>
    public const string RecoveryAggregate = "recovery";
    public const string LoanAggregate = "loan";
    public const string WriteOffAggregate = "write_off";
    public const string PromiseAggregate = "recovery_promise";
    public const string PromiseSweepAggregate = "recovery_promise_sweep";
    public const string CustomerAggregate = "customer";

    /// <summary>a payment with the customer, its linked supplier, the ledger row, the bills it was applied to and the promise it touched</summary>
    public static object RecoveryPayload(DbSession session, RecoveryRecorded r, string? via = null) => new
    {
        via,
        customer = Row(session, "customers", r.CustomerId),
        supplier = LinkedSupplier(session, r.CustomerId),
        ledger = Row(session, "ledgers", r.LedgerId),
        allocations = Allocations(session, r.Allocations),
        promise = r.Promise == null ? null : Row(session, "recovery_promises", r.Promise.PromiseId),
        entry = r.Posting?.Entry,
        accountBalance = r.Posting?.AccountBalance,
    };

    /// <summary>an advance with the customer, its linked supplier and the ledger row</summary>
    public static object LoanPayload(DbSession session, LoanRecorded r) => new
    {
        customer = Row(session, "customers", r.CustomerId),
        supplier = LinkedSupplier(session, r.CustomerId),
        ledger = Row(session, "ledgers", r.LedgerId),
        entry = r.Posting?.Entry,
        accountBalance = r.Posting?.AccountBalance,
    };

    /// <summary>
    /// This has the same shape as the loan payload, plus the requested and forgiven amounts, the
    /// expense row and the bills the write-off was applied to.
    /// </summary>
    public static object WriteOffPayload(DbSession session, WriteOffRecorded r) => new
    {
        requested = r.Requested,
        forgiven = r.Forgiven,
        customer = Row(session, "customers", r.CustomerId),
        supplier = LinkedSupplier(session, r.CustomerId),
        ledger = Row(session, "ledgers", r.LedgerId),
        expense = Row(session, "expenses", r.ExpenseId),
        allocations = Allocations(session, r.Allocations),
    };

    // ---- run inside the writer's own transaction ----

    internal static void AppendRecovery(DbSession session, RecoveryRecorded r, string? via) =>
        Outbox.Append(session, RecoveryEvents.RecoveryRecorded, RecoveryAggregate, aggregateId: r.LedgerUuid,
            payload: RecoveryPayload(session, r, via));

    /// <summary>
    /// Loans and write-offs are keyed by the ledger row's uuid, so every event about one ledger
    /// entry shares an aggregate id.
    /// </summary>
    internal static void AppendLoan(DbSession session, LoanRecorded r) =>
        Outbox.Append(session, RecoveryEvents.LoanRecorded, LoanAggregate, aggregateId: r.LedgerUuid,
            payload: LoanPayload(session, r));

    internal static void AppendWriteOff(DbSession session, WriteOffRecorded r) =>
        Outbox.Append(session, RecoveryEvents.WriteOffRecorded, WriteOffAggregate, aggregateId: r.LedgerUuid,
            payload: WriteOffPayload(session, r));

    internal static void AppendPromiseAdded(DbSession session, PromiseAdded added, string via)
    {
        // The promise row is read first because its uuid becomes the aggregate id, and a snapshot
        // without a uuid key makes the indexer throw. When adding this promise closed an earlier
        // one, that earlier row is sent in the same event as closed.
        var promise = Row(session, "recovery_promises", added.PromiseId);
        Outbox.Append(session, RecoveryEvents.PromiseSaved, PromiseAggregate,
            aggregateId: (string)promise["uuid"]!, payload: new
            {
                kind = "added",
                via,
                promise,
                closed = added.ClosedPromiseId is { } closed ? Row(session, "recovery_promises", closed) : null,
            });
    }

    internal static void AppendPromiseDateEdited(DbSession session, long promiseId)
    {
        var promise = Row(session, "recovery_promises", promiseId);
        // This uses the same event and shape as an added promise, with kind date_edited and a
        // fixed via. Closed is cast to object? because an anonymous-type property cannot take its
        // type from a bare null.
        Outbox.Append(session, RecoveryEvents.PromiseSaved, PromiseAggregate,
            aggregateId: (string)promise["uuid"]!, payload: new
            {
                kind = "date_edited",
                via = "due_promises_screen",
                promise,
                closed = (object?)null,
            });
    }

    /// <summary>
    /// One event covers every promise turned overdue in a sweep. It is keyed by a new id made from
    /// the clock's current time, and asOf is the local date. An empty list still appends an event
    /// with an empty promises list.
    /// </summary>
    internal static void AppendSweep(DbSession session, IReadOnlyList<long> promiseIds) =>
        Outbox.Append(session, RecoveryEvents.PromiseResolved, PromiseSweepAggregate,
            aggregateId: Ids.New(session.Database.Clock.Now), payload: new
            {
                kind = "overdue",
                asOf = LegacyDates.ToDateOnly(session.Database.Clock.LocalNow),
                promises = promiseIds.Select(id => Row(session, "recovery_promises", id)).ToList(),
            });

    internal static void AppendScoreReset(DbSession session, long customerId)
    {
        // The reset row and its identity are both keyed by the customer id alone. The score is
        // read through the same session, so it reflects the reset just written.
        var reset = session.QuerySingleOrDefault(
            "SELECT * FROM credit_score_resets WHERE customer_id = @customerId", new { customerId });
        Outbox.Append(session, RecoveryEvents.CreditScoreReset, CustomerAggregate,
            aggregateId: RowIdentity.For(session, "customers", customerId), payload: new
            {
                customer = Row(session, "customers", customerId),
                reset = new
                {
                    uuid = RowIdentity.For(session, "credit_score_resets", customerId),
                    customerId,
                    resetAt = reset.Text("reset_at"),
                    resetBy = reset.NullableLong("reset_by"),
                    reason = reset.Text("reason"),
                },
                score = RecoveryPromiseRepository.ScoreOf(session, customerId),
            });
    }

    /// <summary>
    /// Every row in a payload comes through here as a dictionary of column name to value.
    /// </summary>
    private static Dictionary<string, object?> Row(DbSession session, string table, long id) => RowSnapshots.Of(session, table, id);

    /// <summary>the supplier linked to the customer, if it has one</summary>
    private static Dictionary<string, object?>? LinkedSupplier(DbSession session, long customerId) =>
        PartyBalance.LinkedSupplierOf(session, customerId) is { } supplierId ? Row(session, "suppliers", supplierId) : null;

    private static List<object> Allocations(DbSession session, IEnumerable<SaleAllocation> allocations) =>
        allocations.Select(a => (object)new
        {
            // Each allocation sends the bill's row as it stands now, next to the amount applied
            // and the bill's balance and paid amount from before, so both states are visible.
            bill = Row(session, "sales", a.SaleId),
            applied = a.Applied,
            balanceBefore = a.BalanceBefore,
            paidBefore = a.PaidBefore,
        }).ToList();
}
