using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Domain.Banking;
using QuavaRix.Domain.Payments;

namespace QuavaRix.Domain.Expenses;

/// <summary>
/// Expense persistence and reporting. Static members take a caller's session so several writes can
/// share one; the instance members open one read per call.
/// </summary>
public sealed class ExpenseRepository
{
    private AgroDatabase database;

    public const string Table = "expenses";

    public ExpenseRepository(AgroDatabase database)
    {
        this.database = database;
    }

    // ---- Session identities (ADR-0006) ----------------------------------------

    public static long InsertRow(DbSession session, Expense e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Amount is stored as a real via ToReal, so sums come back through Dec rather than as
        // exact decimals.
        var id = session.Insert("""
            INSERT INTO expenses (category, description, amount, payment_mode, expense_date, notes, created_by, created_at, reference_id, reference_type)
            VALUES (@Category, @Description, @amount, @PaymentMode, @ExpenseDate, @Notes, @CreatedBy, @CreatedAt, @ReferenceId, @ReferenceType)
            """, new { e.Category, e.Description, amount = e.Amount.ToReal(), e.PaymentMode, e.ExpenseDate, e.Notes, e.CreatedBy, e.CreatedAt, e.ReferenceId, e.ReferenceType });
        // The computed identity is discarded here; Record recomputes it after the account posting.
        RowIdentity.For(session, Table, id);
        return id;
    }

    /// <summary>
    /// Write an expense owning its own <c>created_at</c> (the create path — sqlite-impl.js.txt
    /// <c>createExpense</c>) and, when it is paid out of a bank account, post that account's
    /// withdrawal in the same session (ADR-0006). The payment mode picks the account (<c>cash</c>
    /// → the default cash drawer, otherwise the matching bank account — <see cref="AccountPosting"/>);
    /// <paramref name="accountId"/> overrides that with an exact pick (the Expenses screen sends
    /// one). The statement entry carries this expense's <c>expense_date</c>.
    /// </summary>
    public static ExpenseWritten Record(DbSession session, Expense e, DateTime expenseDate, long? accountId = null, long? userId = null)
    {
        ArgumentNullException.ThrowIfNull(e);
        // CreatedAt is always replaced with the clock's local now, so any value on the input is
        // ignored on this path.
        var id = InsertRow(session, e with { CreatedAt = LegacyDates.ToIso(session.Database.Clock.LocalNow) });
        // The posting uses the expenseDate argument, not e.ExpenseDate, so callers must keep the
        // two in step; it may return null when no posting is made.
        BankPosting? posting = AccountPosting.PostIfEnabled(session, accountId, e.PaymentMode, e.Amount,
            "out", expenseDate, "expense", id, e.Category, e.Description, userId);
        return new ExpenseWritten(id, RowIdentity.For(session, Table, id), posting);
    }

    /// <summary>
    /// Edit an expense in place (sqlite-impl.js.txt <c>updateExpense</c>). The prepared SQL names
    /// every column, so the row is written from <paramref name="e"/> as-is; the caller re-posts the
    /// account movement with <see cref="Repost"/>.
    /// </summary>
    public static int Update(DbSession session, Expense e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Every column is written, so fields left default on e overwrite stored values, including
        // created_at.
        return session.Execute("""
            UPDATE expenses SET id = @Id, category = @Category, description = @Description, amount = @amount, payment_mode = @PaymentMode,
              expense_date = @ExpenseDate, notes = @Notes, created_by = @CreatedBy, created_at = @CreatedAt,
              reference_id = @ReferenceId, reference_type = @ReferenceType
            WHERE id = @Id
            """, new { e.Id, e.Category, e.Description, amount = e.Amount.ToReal(), e.PaymentMode, e.ExpenseDate, e.Notes, e.CreatedBy, e.CreatedAt, e.ReferenceId, e.ReferenceType });
    }

    /// <summary>
    /// Delete an expense together with its account movement (sqlite-impl.js.txt <c>deleteExpense</c>)
    /// — the movement is reversed first so the account balance stays consistent.
    /// </summary>
    public static int Delete(DbSession session, long id)
    {
        // Reversal runs before the row delete so the movement is found by its expense reference;
        // if the id matches no row, entries are still reversed and zero is returned.
        Unpost(session, id);
        return session.Execute("DELETE FROM expenses WHERE id = @id", new { id });
    }

    /// <summary>
    /// Reverse this expense's account movement — used both before deleting one and by the edit
    /// path (sqlite-impl.js.txt <c>reverseExpenseAccountMovement</c>). A movement elsewhere
    /// (cash → bank funded by an expense) is a different reference and is left alone.
    /// </summary>
    public static IReadOnlyList<QuavaRix.Domain.Banking.BankEntrySnapshot> Unpost(DbSession session, long expenseId)
    {
        // Only entries referenced as "expense" with this id are removed; RemoveEntry results that
        // are not snapshots are dropped from the list.
        return AccountPosting.EntriesFor(session, "expense", expenseId)
            .Select(t => AccountPosting.RemoveEntry(session, t.Id)).OfType<QuavaRix.Domain.Banking.BankEntrySnapshot>().ToList();
    }

    /// <summary>
    /// Re-post this expense's account movement to match its current values (remove the existing
    /// entry, then book a fresh one) — the second half of the edit path.
    /// </summary>
    public static (IReadOnlyList<QuavaRix.Domain.Banking.BankEntrySnapshot> Removed, BankPosting? Posting) Repost(DbSession session, Expense e, DateTime expenseDate, long? userId)
    {
        ArgumentNullException.ThrowIfNull(e);
        var removed = Unpost(session, e.Id);
        // An expense with no prior movement gets no new posting here, even if its new payment mode
        // would otherwise post one.
        if (removed.Count == 0)
            return (removed, null);
        // The fresh posting goes to the account the removed entry was on (ADR-0006).
        BankPosting? posting = AccountPosting.Post(session, removed[0].AccountId, e.PaymentMode, e.Amount,
            "out", expenseDate, "expense", e.Id, e.Category, e.Description, userId);
        return (removed, posting);
    }

    public static Expense? Get(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault("SELECT * FROM expenses WHERE id = @id", new { id });
        return row is null ? null : Expense.FromRow(row);
    }

    public static IReadOnlyList<Expense> GetAll(DbSession session, DateTime? from = null, DateTime? to = null, string? category = null)
    {
        // Starts with an always-true clause so each optional filter can be appended with AND.
        var where = "1=1";
        if (from is not null) where += " AND expense_date >= @from";
        // Compared as ISO text, so a "to" at midnight excludes later times on that day.
        if (to is not null) where += " AND expense_date <= @to";
        if (category is not null) where += " AND category = @category";
        // Newest day first, then newest created, then highest id, which keeps same-day order
        // stable.
        return session.Query($"SELECT * FROM {Table} WHERE {where} ORDER BY DATE(expense_date) DESC NULLS LAST, created_at DESC NULLS LAST, id DESC", new { from = from?.ToIso(), to = to?.ToIso(), category })
            .Select(Expense.FromRow).ToList();
    }

    /// <summary>
    /// The desktop screen's default window (sqlite-impl.js.txt <c>ipcMain.handle('get-expenses')</c>)
    /// — the <b>last 30 days</b> of expenses, not all of them.
    /// </summary>
    public static IReadOnlyList<Expense> ScreenList(DbSession session)
        => GetAll(session, from: session.Database.Clock.LocalNow.AddDays(-30));

    /// <summary>
    /// Matches on the date part only, so any time of day counts toward today.
    /// </summary>
    public static decimal TodayTotal(DbSession session)
        => session.QuerySingleOrDefault("SELECT COALESCE(SUM(amount), 0) as total FROM expenses WHERE DATE(expense_date) = @today", new { today = session.Database.Clock.LocalNow.ToDateOnly() })?.Dec("total") ?? 0m;

    public static IReadOnlyList<CategoryTotal> CategoryWise(DbSession session, DateTime? from = null, DateTime? to = null)
    {
        var now = session.Database.Clock.LocalNow;
        // Without bounds the window is the last 30 days up to now; the branch filter is appended
        // after the date clause.
        return session.Query($"""
            SELECT category, COALESCE(SUM(amount), 0) as total
            FROM {Table}
            WHERE expense_date BETWEEN @fromStr AND @toStr{BranchContext.Of(session).Filter("id")}
            GROUP BY category ORDER BY total DESC NULLS LAST, category DESC NULLS LAST
            """, new { fromStr = (from ?? now.AddDays(-30)).ToIso(), toStr = (to ?? now).ToIso() })
            .Select(r => new CategoryTotal(r.Text("category") ?? string.Empty, r.Dec("total"))).ToList();
    }

    /// <summary>
    /// An empty row filter adds nothing to the WHERE clause.
    /// </summary>
    public static decimal CashOutOn(DbSession session, string dayKey)
        => CashOutOn(session, dayKey, string.Empty);

    /// <summary>
    /// This drawer's paid-out cash on one <c>DATE(expense_date)</c> key — the Expenses filter's
    /// expected cash (admin `app.js.txt`: <c>cashExpenseTotal</c>), backed by the cash mode set
    /// ({@link PaymentMethods.SqlIsCash}: the drawer method plus the recognised legacy aliases),
    /// so a drawer counted out in a pre-canonicalisation cash mode still reconciles. The screen
    /// passes the shift's rows restriction (admin
    /// <c>cashFilteredExpenses</c> → <c>cashRowFilter()</c>) hoisted where the branch scope hoists.
    /// </summary>
    public static decimal CashOutOn(DbSession session, string dayKey, string rowFilter)
        => session.QuerySingleOrDefault($"SELECT COALESCE(SUM(CASE WHEN {PaymentMethods.SqlIsCash("payment_mode")} THEN amount ELSE 0 END), 0) AS v FROM {Table} WHERE DATE(expense_date) = @dayKey{rowFilter}", new { dayKey })?.Dec("v") ?? 0m;

    /// <summary>
    /// Expenses NET of return refunds per category in the admin overview's profit window
    /// (admin db.ts <c>computeProfitMetrics</c>): inclusive dates (end pushed to 23:59:59), this
    /// branch's rows only, and the internal <c>"Sale Return Refund"</c> / <c>"Bill Adjustment
    /// Refund"</c> rows excluded (they belong to tender-gap profit, not expense breakdown).
    /// </summary>
    public static IReadOnlyList<CategoryTotal> ProfitCategories(DbSession session, DateTime from, DateTime to)
    {
        // Pushes the end to 23:59:59 on the to date so that whole day is included; for example, a
        // to of the 5th at 10:00 becomes the 5th at 23:59:59.
        var end = to.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
        // The two refund categories are excluded by exact text, so differently cased or spelled
        // rows still count.
        return session.Query($"""
            SELECT category, COALESCE(SUM(amount), 0) AS total
            FROM {Table}
            WHERE expense_date >= @start AND expense_date <= @end{BranchContext.Of(session).Filter("id")}
              AND category != 'Sale Return Refund' AND category != 'Bill Adjustment Refund'
            GROUP BY category
            ORDER BY total DESC NULLS LAST, category DESC NULLS LAST
            """, new { start = from.Date.ToIso(), end = end.ToIso() })
            .Select(r => new CategoryTotal(r.Text("category") ?? "Other", r.Dec("total"))).ToList();
    }

    // ---- Legacy entry points (ADR-0006): one statement per call. --------------

    public Expense? Get(long id) => database.Read(s => Get(s, id));
    public IReadOnlyList<Expense> GetAll(DateTime? from = null, DateTime? to = null, string? category = null) => database.Read(s => GetAll(s, from, to, category));
    public IReadOnlyList<Expense> ScreenList() => database.Read(ScreenList);
    public decimal TodayTotal() => database.Read(TodayTotal);
    public IReadOnlyList<CategoryTotal> CategoryWise(DateTime? from = null, DateTime? to = null) => database.Read(s => CategoryWise(s, from, to));
    public decimal CashOutOn(string dayKey) => database.Read(s => CashOutOn(s, dayKey));
    public IReadOnlyList<CategoryTotal> ProfitCategories(DateTime from, DateTime to) => database.Read(s => ProfitCategories(s, from, to));
}
