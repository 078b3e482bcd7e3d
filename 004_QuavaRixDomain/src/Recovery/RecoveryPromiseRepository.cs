using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Data;

namespace QuavaRix.Domain.Recovery;

/// <summary>
/// Persistence for recovery promises: the dates customers promise to pay by.
///
/// Every dated operation resolves "now" through the session's clock, per
/// the seam rule: no <c>DateTime.Today</c> below a service.
/// </summary>
public sealed class RecoveryPromiseRepository
{
    readonly AgroDatabase db;

    public const string Table = "recovery_promises";

    /// <summary>The window the Catch-up screen shows after today.</summary>
    public const int UpcomingDays = 60;

    public RecoveryPromiseRepository(AgroDatabase database) => db = database;

    /// <summary>
    /// Records a promised date for a customer.
    /// <para>
    /// Any still-pending promise is closed first — the history is kept, the
    /// open one is not left dangling. That is how a customer who keeps
    /// re-promising their date never leaves a stale "pending" behind.
    /// </para>
    /// </summary>
    public static PromiseAdded Add(DbSession session, long customerId, DateOnly dueDate,
        decimal amount, string? note, long? userId)
    {
        // Stamped once and shared by the close of the old promise and the
        // insert of the new one, so the two writes agree.
        var now = Now(session);

        // The promise found here is the one with the latest due date; any other pending promise
        // the customer has stays pending.
        var open = OpenPromise(session, customerId);

        // What the closed promise had become by today, if there was one.
        PromiseStatus? supersededAs = null;
        if (open is not null)
        {
            var paid = open.Dec("paid_amount");
            // A promise due today is not yet missed; only a due date strictly before today counts.
            // Example: due on the 10th and re-promised on the 10th closes as Superseded, while the
            // same re-promise on the 11th closes as Broken.
            var missed = DueDateOf(open) < Today(session);
            // Any payment above zero closes the old promise as Paid, even one short of the
            // promised amount. Paid is checked before the date, so a late partial payment still
            // counts as Paid here.
            supersededAs = paid > 0m
                ? PromiseStatus.Paid
                : missed ? PromiseStatus.Broken : PromiseStatus.Superseded;

            session.Execute(
                "UPDATE recovery_promises SET status = @status, settled_at = @now "
                + "WHERE id = @id",
                new { status = PromiseStatuses.Code(supersededAs.Value), now,
                      id = open.Long("id") });
        }

        // The new row always starts pending with nothing paid, whatever the old promise had
        // collected.
        var id = session.Insert(
            "INSERT INTO recovery_promises "
            + "(customer_id, due_date, amount, paid_amount, status, note, "
            + "previous_promise_id, created_at, created_by)\r\n"
            + "VALUES (@customerId, @dueDate, @amount, 0.0, 'pending', @note, "
            + "@previous, @now, @userId)",
            new
            {
                customerId,
                dueDate = QuavaRix.Core.LegacyDates.ToDateOnly(dueDate),
                amount = QuavaRix.Core.Dec.ToReal(amount),
                note,
                // A link for the history.
                previous = open?.Long("id"),
                now,
                userId,
            });

        // The id a promise hangs off must be stable across devices; the
        // local id alone (often 1, a user's first promise) is not.
        RowIdentity.For(session, Table, id);

        // Both the previous id and its closing status are null when there was no open promise.
        return new PromiseAdded(id, open?.Long("id"), supersededAs);
    }

    /// <summary>
    /// Corrects the date on a promise already made.
    /// <para>
    /// Targets the row by id rather than taking a customer: resolving the
    /// customer's open promise again could edit a different one than the
    /// caller is showing.
    /// </para>
    /// </summary>
    public static int EditDate(DbSession session, long promiseId, DateOnly newDate, string? note)
    {
        // Converted to the stored date form, so SQL date() comparisons read it the same as dates
        // written by Add.
        var date = QuavaRix.Core.LegacyDates.ToDateOnly(newDate);

        // A null note leaves the note as it is: editing a date without
        // touching the note must not blank it.
        if (note is null)
            return session.Execute(
                "UPDATE recovery_promises SET due_date = @dueDate, status = 'pending', settled_at = NULL "
                + "WHERE id = @promiseId", new { dueDate = date, promiseId });

        // A blank note is stored as null, and any other note is trimmed. This differs from the
        // null case above, which keeps the existing note.
        var cleaned = QuavaRix.Core.DartText.IsBlank(note) ? null : QuavaRix.Core.DartText.Trim(note);

        // Setting a new date reopens a promise that had already been settled.
        return session.Execute(
            "UPDATE recovery_promises SET due_date = @dueDate, status = 'pending', settled_at = NULL, "
            + "note = @cleaned WHERE id = @promiseId",
            new { dueDate = date, cleaned, promiseId });
    }

    /// <summary>The note a counter promise carries — named once for the two callers that write and withdraw it.</summary>
    public static string CounterPromiseNote(string invoiceNumber)
        => "Promised at the counter on invoice " + invoiceNumber;

    /// <summary>
    /// Supersedes the promise a counter visit opened when that visit is undone.
    /// <para>
    /// Found by the visit's own note, so the customer's other promises are
    /// left alone.
    /// </para>
    /// <para>
    /// <b>Returns</b> the withdrawn promise's id, or null when there was none.
    /// Superseded, not deleted: the same rule as every other supersede here,
    /// and what keeps <c>SettleOverdue</c> from ever resurrecting this one.
    /// </para>
    /// </summary>
    public static long? WithdrawCounterPromise(DbSession session, long customerId, string invoiceNumber)
    {
        // Matches the exact note text written for that invoice. If several pending promises share
        // it, only the newest id is withdrawn.
        var id = session.QuerySingleOrDefault(
            "SELECT id FROM recovery_promises WHERE customer_id = @customerId AND status = 'pending' "
            + "AND note = @note ORDER BY id DESC LIMIT 1",
            new { customerId, note = CounterPromiseNote(invoiceNumber) })
            ?.Long("id");

        // Only a pending row can be found, so a promise already paid or broken is never turned
        // into superseded.
        if (id is not null)
            session.Execute(
                "UPDATE recovery_promises SET status = @status, settled_at = @now WHERE id = @promiseId",
                new { status = "superseded", now = Now(session), promiseId = id.Value });

        return id;
    }

    /// <summary>
    /// Adds a payment made today to the customer's open promise and settles it.
    /// <para>
    /// A payment made by the due date settles the promise as <c>Paid</c>;
    /// one made after the date has passed settles it as <c>Broken</c>.
    /// There is no grace.
    /// </para>
    /// </summary>
    public static PromiseCredit? CreditPaymentIn(DbSession session, long customerId, decimal amount)
    {
        // Zero or negative amounts change nothing and return null, as does a customer with no
        // pending promise.
        if (amount <= 0m) return null;

        var open = OpenPromise(session, customerId);
        if (open is null) return null;

        var alreadyPaid = open.Dec("paid_amount");
        // Payments accumulate on the row. Example: 500 already paid plus 300 today stores 800. The
        // promise is settled on this first credit, so a later payment finds a different open
        // promise, or none.
        var paid = alreadyPaid + amount;
        // The same cut-off as Add: a payment on the due date itself settles as Paid, and one a day
        // later as Broken. Whether the running total reaches the promised amount plays no part.
        var state = DueDateOf(open) < Today(session)
            ? PromiseStatus.Broken
            : PromiseStatus.Paid;

        session.Execute(
            "UPDATE recovery_promises SET paid_amount = @paid, status = @status, settled_at = @now "
            + "WHERE id = @id",
            new { paid = QuavaRix.Core.Dec.ToReal(paid), status = PromiseStatuses.Code(state), now = Now(session),
                  id = open.Long("id") });

        return new PromiseCredit(open.Long("id"), alreadyPaid, paid, state);
    }

    /// <summary>
    /// Settles the overdue promises that were never paid against at all.
    /// <para>
    /// With no payment to settle it, such a row would stay "pending" forever
    /// and the score could never close on it; the first missed date counts.
    /// </para>
    /// <para>
    /// Only a promise with nothing paid is settled here.
    /// </para>
    /// <b>Returns</b> the ids that just turned broken, so a caller can
    /// act once per promise.
    /// </summary>
    public static IReadOnlyList<long> SettleOverdue(DbSession session)
    {
        var today = QuavaRix.Core.LegacyDates.ToDateOnly(Today(session));

        // The select and the update use the same filter and the same today, so the returned ids
        // are exactly the rows the update turns broken. A row with any payment on it is never
        // touched here.
        var ids = session.Query(
                "SELECT id FROM recovery_promises "
                + "WHERE status = 'pending' AND paid_amount <= 0 "
                + "AND date(due_date) < date(@today) ORDER BY id",
                new { today })
            .Select(r => r.Long("id")).ToList();

        // The write is skipped when nothing is overdue, so a quiet day stamps nothing.
        if (ids.Count > 0)
            session.Execute(
                "UPDATE recovery_promises SET status = 'broken', settled_at = @now "
                + "WHERE status = 'pending' AND paid_amount <= 0 "
                + "AND date(due_date) < date(@today)",
                new { now = Now(session), today });

        return ids;
    }

    /// <summary>
    /// Lifts the repayment score: broken promises settled before the reset
    /// stop counting. The promises themselves are never deleted; a reset is
    /// a fresh page, not erased history.
    /// <para>
    /// Keyed by customer: at most one row, because a new reset replaces
    /// the prior one rather than accumulating.
    /// </para>
    /// </summary>
    public static void ResetScore(DbSession session, long customerId, long? userId, string? reason)
    {
        // Delete then insert keeps at most one reset row per customer. The new stamp replaces the
        // old one, so promises broken between the two resets count again.
        session.Execute("DELETE FROM credit_score_resets WHERE customer_id = @customerId", new { customerId });
        session.Execute(
            "INSERT INTO credit_score_resets (customer_id, reset_at, reset_by, reason) "
            + "VALUES (@customerId, @now, @userId, @reason)",
            new { customerId, now = Now(session), userId, reason });

        // Keyed by customer, so the customer id is this row's identity.
        RowIdentity.For(session, "credit_score_resets", customerId);
    }

    public static IReadOnlyList<RecoveryPromise> ForCustomer(DbSession session, long customerId)
        => session.Query(
                "SELECT * FROM recovery_promises WHERE customer_id = @customerId "
                + "ORDER BY due_date DESC, id DESC",
                new { customerId })
            .Select(RecoveryPromise.FromRow).ToList();

    /// <summary>
    /// One promise by id. Null once the row no longer exists.
    /// </summary>
    public static RecoveryPromise? Get(DbSession session, long promiseId)
    {
        var row = session.QuerySingleOrDefault(
            "SELECT * FROM recovery_promises WHERE id = @promiseId", new { promiseId });

        // A missing row gives null rather than throwing.
        return row is null ? null : RecoveryPromise.FromRow(row);
    }

    // ── Reads for the view ──────────────────────────────────────────────

    /// <summary>
    /// Promises falling due on <paramref name="day"/> or already overdue,
    /// for the open-promises board on the Recovery screen, each with its
    /// active customer's name, phone, village and balance.
    /// </summary>
    public static IReadOnlyList<PromiseRow> DueOn(DbSession session, DateOnly day)
        => session.Query(
                "SELECT p.*, c.name AS c_name, c.phone AS c_phone,\r\n"
                + "       c.village AS c_village, c.balance AS c_balance\r\n"
                + "FROM recovery_promises p\r\n"
                + "JOIN customers c ON c.id = p.customer_id\r\n"
                + "WHERE p.status = 'pending' AND date(p.due_date) <= date(@d)\r\n"
                + "  AND c.is_active = 1\r\n"
                + "ORDER BY date(p.due_date) ASC NULLS FIRST, c.name ASC, p.id",
                new { d = QuavaRix.Core.LegacyDates.ToDateOnly(day) })
            .Select(ToRow).ToList();

    /// <summary>
    /// Promises falling due in the next <paramref name="withinDays"/> days,
    /// from tomorrow. The Catch-up screen's upcoming list — overdue items
    /// are left to the counter, which owns that conversation.
    /// </summary>
    public static IReadOnlyList<PromiseRow> Upcoming(DbSession session, int withinDays = UpcomingDays)
    {
        // The window starts tomorrow, so today's promises belong to DueOn. Example: with the
        // default 60, the window is today + 1 through today + 60. A withinDays below 1 makes the
        // bounds cross, and the list comes back empty.
        var now = session.Database.Clock.LocalNow;

        return session.Query(
                "SELECT p.*, c.name AS c_name, c.phone AS c_phone,\r\n"
                + "       c.village AS c_village, c.balance AS c_balance\r\n"
                + "FROM recovery_promises p\r\n"
                + "JOIN customers c ON c.id = p.customer_id\r\n"
                + "WHERE p.status = 'pending'\r\n"
                + "  AND date(p.due_date) >= date(@from)\r\n"
                + "  AND date(p.due_date) <= date(@to)\r\n"
                + "  AND c.is_active = 1\r\n"
                + "ORDER BY date(p.due_date) ASC NULLS FIRST, c.name ASC, p.id",
                new
                {
                    from = QuavaRix.Core.LegacyDates.ToDateOnly(now.AddDays(1)),
                    to = QuavaRix.Core.LegacyDates.ToDateOnly(now.AddDays(withinDays)),
                })
            .Select(ToRow).ToList();
    }

    /// <summary>
    /// The open promise, if any, keyed by customer — for merging into a
    /// customer list whose rows are already loaded. One query for the whole
    /// page rather than one per customer.
    /// </summary>
    public static IReadOnlyDictionary<long, RecoveryPromise> OpenFor(
        DbSession session, IReadOnlyCollection<long> customerIds)
    {
        var result = new Dictionary<long, RecoveryPromise>();

        // An empty id list returns an empty map before any query runs, so an empty IN list never
        // reaches the database.
        if (customerIds.Count == 0) return result;

        var rows = session.Query(
                "SELECT * FROM recovery_promises "
                + "WHERE customer_id IN @customerIds AND status = 'pending' "
                + "ORDER BY date(due_date) ASC NULLS FIRST, id ASC",
                new { customerIds })
            .Select(RecoveryPromise.FromRow);

        // Rows arrive earliest due date first, and TryAdd keeps the first row per customer. The
        // promise returned is therefore the earliest pending one, not the latest-due one that
        // OpenPromise picks.
        foreach (var promise in rows)
            result.TryAdd(promise.CustomerId, promise);

        return result;
    }

    /// <summary>
    /// How many promises this customer has let run out since the last
    /// reset — the input to the credit score.
    /// </summary>
    public static int BrokenCount(DbSession session, long customerId)
    {
        // A null stamp drops the time filter, so every broken promise the customer ever had
        // counts.
        var resetAt = ResetAt(session, customerId);

        // Strictly after the reset stamp rather than `<=`: the reset and a
        // promise settled in the same second must not cancel each other, and
        // the reset is always the later write.
        var sql = "SELECT COUNT(*) AS n FROM recovery_promises "
                  + "WHERE customer_id = @customerId AND status = 'broken'"
                  + (resetAt is null ? string.Empty
                                     : " AND datetime(COALESCE(settled_at, created_at)) "
                                       + "> datetime(@reset)");

        // COUNT always yields a row; the fallback to 0 covers a missing row or a null read.
        return session.QuerySingleOrDefault(sql, new { customerId, reset = resetAt })
                       ?.Int("n") ?? 0;
    }

    public static int ScoreOf(DbSession session, long customerId)
        => CreditScore.ScoreFor(BrokenCount(session, customerId));

    /// <summary>
    /// Scores for every customer id given — one query for a whole page
    /// (sales list, customers list), with the <c>credit_score_resets</c>
    /// join dropping broken promises settled before each customer's reset.
    /// A customer with no broken promise is scored as
    /// <see cref="CreditScore.ScoreFor"/> of zero.
    /// </summary>
    public static IReadOnlyDictionary<long, int> ScoresFor(
        DbSession session, IReadOnlyCollection<long> customerIds)
    {
        var result = new Dictionary<long, int>();

        if (customerIds.Count == 0) return result;

        // The LEFT JOIN keeps customers who were never reset; their reset_at is null, so all their
        // broken promises count.
        var broken = session.Query(
                "SELECT p.customer_id AS cid, COUNT(*) AS n\r\n"
                + "FROM recovery_promises p\r\n"
                + "LEFT JOIN credit_score_resets r ON r.customer_id = p.customer_id\r\n"
                + "WHERE p.customer_id IN @customerIds AND p.status = 'broken'\r\n"
                + "  AND (r.reset_at IS NULL\r\n"
                + "       OR datetime(COALESCE(p.settled_at, p.created_at)) > datetime(r.reset_at))\r\n"
                + "GROUP BY p.customer_id",
                new { customerIds })
            .ToDictionary(r => r.Long("cid"), r => r.Int("n"));

        // Every requested id gets an entry; a customer absent from the grouped query has a broken
        // count of zero.
        foreach (var id in customerIds)
            result[id] = CreditScore.ScoreFor(broken.GetValueOrDefault(id));

        return result;
    }

    /// <summary>The reset stamp, or null when the customer's count has never been lifted.</summary>
    public static string? ResetAt(DbSession session, long customerId)
        => session.QuerySingleOrDefault(
                "SELECT reset_at FROM credit_score_resets WHERE customer_id = @customerId LIMIT 1",
                new { customerId })
            ?.Text("reset_at");

    /// <summary>
    /// Today's pending promises: due today, already overdue, and the
    /// balances those account for. Drives the Recovery screen's follow-up
    /// counts — one query.
    /// </summary>
    public static PromiseCounts TodayCounts(DbSession session)
    {
        // Counts and balances cover only pending promises of active customers on or before today.
        // The amount adds c.balance once per matching promise row.
        var row = session.QuerySingleOrDefault(
            "SELECT\r\n"
            + "  SUM(CASE WHEN date(due_date) = date(@today) THEN 1 ELSE 0 END) AS due_today,\r\n"
            + "  SUM(CASE WHEN date(due_date) <  date(@today) THEN 1 ELSE 0 END) AS overdue,\r\n"
            + "  COALESCE(SUM(c.balance), 0) AS amount\r\n"
            + "FROM recovery_promises p\r\n"
            + "JOIN customers c ON c.id = p.customer_id\r\n"
            + "WHERE p.status = 'pending' AND c.is_active = 1\r\n"
            + "  AND date(p.due_date) <= date(@today)",
            new { today = QuavaRix.Core.LegacyDates.ToDateOnly(Today(session)) });

        // Each value falls back to zero when the row or the column is null.
        return new PromiseCounts(
            row?.Int("due_today") ?? 0,
            row?.Int("overdue") ?? 0,
            row?.Dec("amount") ?? 0m);
    }

    /// <summary>
    /// The high-risk warning shown before credit is given.
    /// Null unless <see cref="CreditScore.ShouldWarnOnCredit"/> says the
    /// score warrants it — a clean history gets no warning.
    /// </summary>
    public static HighRiskWarning? HighRiskFor(
        DbSession session, long customerId, string customerName, decimal balance)
    {
        var broken = BrokenCount(session, customerId);
        // The score is worked out from the count since the last reset, so a reset can silence the
        // warning.
        var score = CreditScore.ScoreFor(broken);

        if (!CreditScore.ShouldWarnOnCredit(score))
            return null;

        // ForCustomer is newest-first, so the first pending promise is the
        // one the warning is about.
        var promise = ForCustomer(session, customerId)
            .FirstOrDefault(p => p.Status == PromiseStatus.Pending);

        var daysLate = promise?.DaysLate(Today(session));

        // Only a positive lateness is reported. A promise due today or later, or no pending
        // promise at all, leaves DaysLate null.
        return new HighRiskWarning(
            customerId,
            customerName,
            score,
            broken,
            balance,
            OpenPromise: promise?.DueDate.ToDateTime(TimeOnly.MinValue),
            PromiseDaysLate: daysLate is > 0 ? daysLate : null);
    }

    // MARK: - Instance surface over a read session

    /// <summary>Legacy; prefer <see cref="ForCustomer(DbSession,long)"/>.</summary>
    public IReadOnlyList<RecoveryPromise> ForCustomer(long customerId)
        => db.Read(s => ForCustomer(s, customerId));

    /// <summary>Legacy; prefer <see cref="DueOn(DbSession,DateOnly)"/>.</summary>
    public IReadOnlyList<PromiseRow> DueOn(DateOnly day)
        => db.Read(s => DueOn(s, day));

    /// <summary>Legacy; prefer <see cref="Upcoming(DbSession,int)"/>.</summary>
    public IReadOnlyList<PromiseRow> Upcoming(int withinDays = UpcomingDays)
        => db.Read(s => Upcoming(s, withinDays));

    /// <summary>Legacy; prefer <see cref="OpenFor(DbSession,IReadOnlyCollection{long})"/>.</summary>
    public IReadOnlyDictionary<long, RecoveryPromise> OpenFor(IReadOnlyCollection<long> customerIds)
        => db.Read(s => OpenFor(s, customerIds));

    /// <summary>Legacy; prefer <see cref="BrokenCount(DbSession,long)"/>.</summary>
    public int BrokenCount(long customerId) => db.Read(s => BrokenCount(s, customerId));

    /// <summary>Legacy; prefer <see cref="ScoreOf(DbSession,long)"/>.</summary>
    public int ScoreOf(long customerId) => db.Read(s => ScoreOf(s, customerId));

    /// <summary>Legacy; prefer <see cref="ScoresFor(DbSession,IReadOnlyCollection{long})"/>.</summary>
    public IReadOnlyDictionary<long, int> ScoresFor(IReadOnlyCollection<long> customerIds)
        => db.Read(s => ScoresFor(s, customerIds));

    /// <summary>Legacy; prefer <see cref="TodayCounts(DbSession)"/>.</summary>
    public PromiseCounts TodayCounts() => db.Read(TodayCounts);

    /// <summary>Legacy; prefer <see cref="HighRiskFor(DbSession,long,string,decimal)"/>.</summary>
    public HighRiskWarning? HighRiskFor(long customerId, string customerName, decimal balance)
        => db.Read(s => HighRiskFor(s, customerId, customerName, balance));

    // MARK: - Helpers

    /// <summary>
    /// The promise the next visit acts on: the customer's pending promise
    /// with the latest due date, newest id first on a tie.
    /// </summary>
    static DbRow? OpenPromise(DbSession session, long customerId)
        => session.QuerySingleOrDefault(
            "SELECT * FROM recovery_promises "
            + "WHERE customer_id = @customerId AND status = 'pending' "
            + "ORDER BY due_date DESC, id DESC LIMIT 1",
            new { customerId });

    /// <summary>
    /// An unreadable due date throws instead of being treated as missed, so a bad row stops Add or
    /// CreditPaymentIn rather than settling wrongly.
    /// </summary>
    static DateOnly DueDateOf(DbRow row)
        => QuavaRix.Core.LegacyDates.TryParse(row.Text("due_date")) is { } d
            ? DateOnly.FromDateTime(d)
            : throw new FormatException(
                $"recovery_promises.due_date '{row.Text("due_date")}' is not a date.");

    /// <summary>
    /// "Today" through the session's clock — the seam rule. Internal, so
    /// there is one place to say what today is for the whole domain.
    /// </summary>
    internal static DateOnly Today(DbSession session)
        => DateOnly.FromDateTime(session.Database.Clock.LocalNow);

    /// <summary>
    /// Stamps are ISO text; the SQL reads them back through datetime() when comparing settle times
    /// with reset stamps.
    /// </summary>
    static string Now(DbSession session)
        => QuavaRix.Core.LegacyDates.ToIso(session.Database.Clock.LocalNow);

    /// <summary>
    /// A missing customer name becomes an empty string; phone and village stay null.
    /// </summary>
    static PromiseRow ToRow(DbRow r) => new(
        RecoveryPromise.FromRow(r),
        r.Text("c_name") ?? string.Empty,
        r.Text("c_phone"),
        r.Text("c_village"),
        r.Dec("c_balance"));
}

/// <summary>
/// The numbers the Recovery screen's summary cards show.
/// </summary>
public sealed record RecoveryOverview(
    decimal TotalPending,
    int PendingCount,
    decimal PendingCustomers,
    decimal PendingShops,
    decimal TodayRecovered,
    decimal MonthRecovered);

/// <summary>
/// One customer's collections: how much came in, over how many payments,
/// and when the last one was.
/// </summary>
public sealed record RecoveredRow(string Name, string Village, decimal Amount, int Payments, string LastPayment);
