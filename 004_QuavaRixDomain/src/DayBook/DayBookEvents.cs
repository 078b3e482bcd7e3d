using QuavaRix.Data;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.DayBook;

/// <summary>
/// Event types and snapshot payloads for the day aggregate
/// (<c>DAY_BOOK_PORT_PLAN.md</c> §5).
/// </summary>
/// <remarks>
/// A day book has no customer or batch to point at and no monetary amount
/// of its own — the consolidated figures are a computation
/// (<see cref="DayFigures"/>). What the operator actually did is exactly
/// two decisions: OPEN ("I am starting from this much in the till") and
/// CLOSE ("I counted this much"), plus one move against them — REOPEN,
/// which retires the CLOSE and leaves history where the OPEN was.
/// </remarks>
public static class DayBookEvents
{
    /// <summary>
    /// Aggregate type for the whole day family — future print/diff events
    /// join it (step 21's PRINT-not-SEND decision).
    /// </summary>
    public const string Aggregate = "day";

    /// <summary>The <c>day_book</c> row first went live, or a REOPEN put it back.</summary>
    public const string Opened = "day.opened";

    /// <summary>A close was counted.</summary>
    public const string Closed = "day.closed";

    /// <summary>A close was retired; the day is live again under a new counting.</summary>
    public const string Reopened = "day.reopened";

    /// <summary>The day's one shared bank deposit was set or replaced (including to ZERO).</summary>
    public const string BankDepositSet = "day.bank_deposit_set";

    /// <summary>
    /// Every <c>day_book</c> column, unit and deadness included, by id.
    /// </summary>
    /// <param name="session">The session the transaction is open on.</param>
    /// <param name="rowId">The just-written or just-retired row.</param>
    /// <returns>The column map.</returns>
    /// <exception cref="InvalidOperationException">The row does not exist.</exception>
    internal static Dictionary<string, object?> Snapshot(
        DbSession session, long rowId) =>
        RowSnapshots.Of(session, "day_book", rowId)
        ?? throw new InvalidOperationException(
            $"day_book {rowId} vanished inside its own transaction");

    /// <summary>
    /// Every column of the day's row for the <see cref="DayBookWrite"/> that
    /// just wrote it — the shop book or a counter's drawer sheet
    /// (<c>step22_COUNTER_SHEET_PLAN.md</c> §1.5), read from the table the
    /// write went to.
    /// </summary>
    /// <param name="session">The session the transaction is open on.</param>
    /// <param name="written">The fact reduction's report.</param>
    /// <returns>The column map.</returns>
    /// <exception cref="InvalidOperationException">The row does not exist.</exception>
    internal static Dictionary<string, object?> Snapshot(DbSession session, DayBookWrite written) =>
        RowSnapshots.Of(session,
            written.Table, written.RowId)
            ?? throw new InvalidOperationException(
                $"{written.Table} {written.RowId} vanished inside its own " +
                "transaction");

    /// <summary>
    /// The day's row with the drawer sheet it mirrors under
    /// <c>drawer</c>, when the write had a counter — the payload every
    /// day_book event gets, so a station can always tell which till it
    /// is hearing about.
    /// </summary>
    /// <param name="session">The session the transaction is open on.</param>
    /// <param name="written">The fact reduction's report.</param>
    /// <param name="payload">The day's own column map.</param>
    /// <returns>The payload, with the drawer folded in when there is one.</returns>
    internal static object? WithDrawer(
        DbSession session, DayBookWrite written, object? payload)
    {
        // A write with no counter sheet leaves the payload exactly as passed in, still a plain
        // column map and not a JSON node.
        if (written.DrawerRowId is not { } sheet)
        {
            return payload;
        }

        // The sheet was written in this same transaction, so a missing row means the transaction
        // is inconsistent and the event must not be booked with a silent gap.
        var drawer = RowSnapshots.Of(session, "v2_drawer_days", sheet)
            ?? throw new InvalidOperationException(
                $"v2_drawer_days {sheet} vanished inside " +
                "its own transaction");

        // Serializing through Outbox.Json keeps the folded payload under the same naming and
        // number rules the outbox uses for every other event, so the drawer sits beside the day's
        // columns as one JSON object rather than a wrapper around them.
        var node = System.Text.Json.JsonSerializer
            .SerializeToNode(payload, Outbox.Json)!.AsObject();
        // The drawer object carries counter_id and counter_name beside the full sheet so a station
        // can key the till without digging into the nested row; it replaces any top-level drawer
        // key the day's own payload had.
        node["drawer"] = System.Text.Json.JsonSerializer
            .SerializeToNode(
                new { counter_id = drawer["counter_id"],
                    counter_name = drawer["counter_name"], drawer },
                Outbox.Json);

        // The result is a JsonObject, not the dictionary that came in; callers get back object?
        // for that reason.
        return node;
    }

    /// <summary>
    /// The consolidated figures as an ordered anonymous value, the
    /// <c>figures</c> nested column pattern every other header uses: one
    /// struct, source order, so a differ cannot misread a renumbered view
    /// as a wholesale change.
    /// </summary>
    /// <param name="d">The consolidated figures.</param>
    /// <returns>The nested value.</returns>
    internal static object Figures(DayBookDay d) =>
        new
        {
            opening_cash = d.OpeningCash,
            cash_sales = d.CashSales,
            banked_sales = d.BankedSales,
            credit_sales = d.CreditSales,
            cash_recovery = d.CashRecovery,
            banked_recovery = d.BankedRecovery,
            cash_expenses = d.CashExpenses,
            cash_purchases = d.CashPurchases,
            cash_supplier_payments = d.CashSupplierPayments,
            banked_purchases = d.BankedPurchases,
            banked_supplier_payments = d.BankedSupplierPayments,
            cash_loans = d.CashLoans,
            banked_loans = d.BankedLoans,
            bank_deposit = d.BankDeposit,
            cash_in = d.CashIn,
            cash_out = d.CashOut,
            expected_cash = d.ExpectedCash,
            counted_cash = d.CountedCash,
            variance = d.Variance,
            balances = d.Balances,
            banked_in = d.BankedIn,
            banked_out = d.BankedOut,
        };

    /// <summary>
    /// Every day event, of whichever type, goes under the single "day" aggregate keyed by the day's
    /// uuid, so one day's open, close, reopen and deposit events share a stream.
    /// </summary>
    internal static void Append(
        DbSession session, string eventType, string dayUuid, object payload) =>
        Outbox.Append(session, eventType, Aggregate, dayUuid, payload);

    /// <summary>
    /// Every current balance among the accounts the day's movements hit —
    /// the banked part of a figure recomputing (five buckets —
    /// <c>DAY_BOOK_PORT_PLAN.md</c> §3) is the account's balance moving by
    /// those movements, and a remembered full balance is what those
    /// movements set OFF it.
    /// </summary>
    /// <param name="session">The session the transaction is open on.</param>
    /// <param name="accountIds">Local ids of the accounts involved.</param>
    /// <returns>
    /// Each balance as a uuid (the receiving laptop's key), id and balance,
    /// one per distinct existing account; a missing account (a stranger's
    /// movement) is simply not there.
    /// </returns>
    internal static List<object?> AccountBalances(
        DbSession session, IEnumerable<long> accountIds) =>
        [.. accountIds
            .Distinct()
            .Order()
            .Select(id => new
            {
                account_uuid = RowIdentity.For(session, "bank_accounts", id),
                account_id = id,
                balance = session.QuerySingleOrDefault(
                    "SELECT balance FROM bank_accounts WHERE id = @id",
                    new { id })?.Dec("balance"),
            })];

    /// <summary>
    /// The bank accounts one write expressed, removals first then
    /// the posting — what a bank event's balance list is made of.
    /// </summary>
    /// <param name="written">The fact reduction's report.</param>
    /// <returns>The ids, in order and possibly repeated.</returns>
    internal static IEnumerable<long> AccountsOf(DayBookWrite written) =>
        written.Removed.Select(r => r.AccountId)
            .Concat(written.Posting is null
                ? []
                : [written.Posting.Entry.AccountId]);
}
