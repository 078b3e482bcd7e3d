using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Audit;

namespace QuavaRix.Domain.DayBook;

/// <summary>What a day is worth and what there is to do about it: open it, banked figures aside, count the drawer and close it. Checked against the shop's rules here, not on a button.</summary>
public sealed class DayBookService
{
    private readonly AgroDatabase database;

    /// <summary>
    /// Builds the service over <paramref name="database"/>. The database carries the clock, so
    /// "today" is read through it.
    /// </summary>
    public DayBookService(AgroDatabase database) => this.database = database;

    /// <summary>The figures a day reads from, computed on the way out so they are never a copy that has gone stale. The queries behind each figure are <see cref="DayBookRepository"/>'s.</summary>
    public DayBookDay ForDate(UserAccount user, Permissions permissions, DateOnly day)
    {
        // Even a read is permission-checked, with the same close-day rule as the writes.
        Require(user, permissions);
        return database.Read(s => DayBookRepository.ForDate(s, day));
    }

    /// <summary>
    /// What there is to show about a day beyond the drawer's own figures, all read in one go so the
    /// picture is one day rather than several.
    /// </summary>
    public DayBookPicture Picture(UserAccount user, Permissions permissions, DateOnly day)
    {
        Require(user, permissions);
        // All four parts are read inside one Read call so the day, its drawer and its breakdown
        // come from the same moment.
        return database.Read(s => new DayBookPicture(
            DayBookRepository.ForDate(s, day),
            DrawerScope.For(s, DayBookRepository.DayKey(day)),
            DrawerScope.SeparateDrawers(s),
            DayBookRepository.Drawers(s, day)));
    }

    /// <summary>The most recent days that have been touched at all, so the screen can say how its own figures for them stand.</summary>
    public IReadOnlyList<DayBookDay> Recent(UserAccount user, Permissions permissions, int limit = 14)
    {
        Require(user, permissions);
        return database.Read(s => DayBookRepository.Recent(s, limit));
    }

    /// <summary>Opens a day with its opening cash, or changes the opening cash of a day already open.</summary>
    public DayBookDay OpenDay(UserAccount user, Permissions permissions, DateOnly day, decimal openingCash)
    {
        // User is checked for null before Require, which would otherwise pass a null user into the
        // permission check.
        ArgumentNullException.ThrowIfNull(user);
        Require(user, permissions);
        // Opening, banking and closing are all refused for a day after the database clock's today.
        NotInFuture(day);

        return database.Write(s =>
        {
            // The row is written before ForDate reads it back, so the returned figures and the
            // event's figures include this change.
            var written = DayBookRepository.OpenDay(s, day, openingCash, user.Id);
            var book = DayBookRepository.ForDate(s, day);
            DayBookEvents.Append(s, "day.opened",
                RowIdentity.For(s, written.Table, written.RowId),
                DayBookEvents.WithDrawer(s, written, new
                {
                    kind = written.Created ? "opened" : "opening_changed",
                    day = DayBookRepository.DayKey(day),
                    openingCash,
                    data = DayBookEvents.Snapshot(s, written),
                    figures = DayBookEvents.Figures(book),
                }));
            return book;
        });
    }

    /// <summary>Records cash banked on a day, and to which account, replacing what the day held; see <see cref="AddBankDeposit"/> for adding to it.</summary>
    public DayBookDay SetBankDeposit(UserAccount user, Permissions permissions, DateOnly day, decimal amount, long? accountId)
    {
        ArgumentNullException.ThrowIfNull(user);
        Require(user, permissions);
        NotInFuture(day);

        return database.Write(s =>
        {
            var written = DayBookRepository.SetBankDeposit(s, day, amount, user.Id, accountId, entry: null);
            var book = DayBookRepository.ForDate(s, day);
            DayBookEvents.Append(s, "day.bank_deposit_set",
                RowIdentity.For(s, written.Table, written.RowId),
                DayBookEvents.WithDrawer(s, written, new
                {
                    kind = written.Created ? "opened" : "updated",
                    day = DayBookRepository.DayKey(day),
                    amount,
                    accountId,
                    data = DayBookEvents.Snapshot(s, written),
                    removed = written.Removed,
                    posting = written.Posting?.Entry,
                    accounts = DayBookEvents.AccountBalances(s, DayBookEvents.AccountsOf(written)),
                    figures = DayBookEvents.Figures(book),
                }));
            return book;
        });
    }

    /// <summary>
    /// Adds one more entry to the day's opening cash rather than replacing what is there, so
    /// a shopkeeper whose first count was short puts in what is missing, and a
    /// mistake one way is put right with a number the other way.
    /// </summary>
    public DayBookDay AddOpeningCash(UserAccount user, Permissions permissions, DateOnly day, decimal entry)
    {
        ArgumentNullException.ThrowIfNull(user);
        Require(user, permissions);
        NotInFuture(day);

        return database.Write(s =>
        {
            // Before is read inside the same write so the total is built on the figure as it
            // stands now, not on what the screen showed.
            var before = DayBookRepository.ForDate(s, day).OpeningCash;
            // A minus entry larger than what the day holds is rejected with an error; for example
            // 500 held and an entry of -600 would give -100 and is refused.
            var total = BelowZero(before, entry, "That takes the day's opening cash below 0. Take back at most what was entered.");
            // The sum, not the entry, is written, because OpenDay replaces the opening cash.
            var written = DayBookRepository.OpenDay(s, day, total, user.Id);
            var book = DayBookRepository.ForDate(s, day);
            // The audit entry records the day's total before and after, so the entry itself is the
            // difference between them.
            RecordEntry(s, day, written, "opening_cash", before, total, user.Id);
            DayBookEvents.Append(s, "day.opened",
                RowIdentity.For(s, written.Table, written.RowId),
                DayBookEvents.WithDrawer(s, written, new
                {
                    kind = written.Created ? "opened" : "opening_added",
                    day = DayBookRepository.DayKey(day),
                    openingCash = total,
                    entry,
                    data = DayBookEvents.Snapshot(s, written),
                    figures = DayBookEvents.Figures(book),
                }));
            return book;
        });
    }

    /// <summary>Adds an amount banked to the day's deposit rather than replacing what is there, so a
    /// second amount banked on the same day can be posted without overwriting the first; the
    /// counting box is the same shape as opening cash's, see <see cref="AddOpeningCash"/>.</summary>
    public DayBookDay AddBankDeposit(UserAccount user, Permissions permissions, DateOnly day, decimal entry, long? accountId)
    {
        ArgumentNullException.ThrowIfNull(user);
        Require(user, permissions);
        NotInFuture(day);

        return database.Write(s =>
        {
            // Before is the day's current deposit, so two amounts banked on one day add up instead
            // of the second replacing the first.
            var before = DayBookRepository.ForDate(s, day).BankDeposit;
            var total = BelowZero(before, entry, "That takes the cash banked today below 0. Take back at most what was entered.");
            // The entry is passed alongside the new total, which is the one difference from
            // SetBankDeposit's call with a null entry.
            var written = DayBookRepository.SetBankDeposit(s, day, total, user.Id, accountId, entry: entry);
            var book = DayBookRepository.ForDate(s, day);
            // The audit field names what the entry is about, so opening cash and banked cash
            // corrections can be told apart in the log.
            RecordEntry(s, day, written, "cash_to_bank", before, total, user.Id);
            DayBookEvents.Append(s, "day.bank_deposit_set",
                RowIdentity.For(s, written.Table, written.RowId),
                DayBookEvents.WithDrawer(s, written, new
                {
                    kind = written.Created ? "opened" : "entry_added",
                    day = DayBookRepository.DayKey(day),
                    amount = total,
                    entry,
                    accountId,
                    data = DayBookEvents.Snapshot(s, written),
                    removed = written.Removed,
                    posting = written.Posting?.Entry,
                    accounts = DayBookEvents.AccountBalances(s, DayBookEvents.AccountsOf(written)),
                    figures = DayBookEvents.Figures(book),
                }));
            return book;
        });
    }

    /// <summary>Rejects a correction that would leave the day's figure below 0, rather than
    /// quietly clearing it; otherwise returns the new total.</summary>
    private static decimal BelowZero(decimal before, decimal entry, string message)
    {
        // Zero is allowed; only a total below zero is refused, so a day can be taken back to
        // exactly nothing.
        var total = before + entry;
        return total < 0m
            ? throw new DomainException(
                "day_book_below_zero",
                message,
                "amount")
            : total;
    }

    /// <summary>Records a correcting entry's change in the audit log, as the day's total before and after the entry.</summary>
    private static void RecordEntry(DbSession session, DateOnly day, DayBookWrite written, string field, decimal before, decimal after, long userId)
    {
        var key = DayBookRepository.DayKey(day);
        var drawer = DayBookRepository.DrawerLabel(session, key);
        // The drawer's own row is preferred when there is one, so a correction is logged against
        // the drawer rather than the whole shop's row.
        AuditLog.RecordOne(session, AuditEntity, written.DrawerRowId ?? written.RowId,
            drawer is null ? key : key + " (" + drawer + ")", field, before, after, userId);
    }

    /// <summary>
    /// Closes a day against what was counted, with the closing note if one was written.
    /// </summary>
    public DayBookDay CloseDay(UserAccount user, Permissions permissions, DateOnly day,
        decimal countedCash, string? notes)
    {
        ArgumentNullException.ThrowIfNull(user);
        Require(user, permissions);
        NotInFuture(day);
        // The note is trimmed and a blank one becomes null before the write, so whitespace is
        // never saved as a note.
        var note = DayBookRules.CloseNote(notes);

        return database.Write(s =>
        {
            // Closing a day that was never opened still creates its row, which the event records
            // as opened and closed.
            var written = DayBookRepository.CloseDay(s, day, countedCash, note, user.Id);
            var book = DayBookRepository.ForDate(s, day);
            DayBookEvents.Append(s, "day.closed",
                RowIdentity.For(s, written.Table, written.RowId),
                DayBookEvents.WithDrawer(s, written, new
                {
                    kind = written.Created ? "opened_and_closed" : "closed",
                    day = DayBookRepository.DayKey(day),
                    countedCash,
                    data = DayBookEvents.Snapshot(s, written),
                    figures = DayBookEvents.Figures(book),
                }));
            return book;
        });
    }

    /// <summary>Clears the count so the day can be closed again. The change is audited, with what is being given up.</summary>
    public DayBookDay ReopenDay(UserAccount user, Permissions permissions, DateOnly day)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Reopening is not kept out of the future: it only clears what was already recorded.
        Require(user, permissions);

        return database.Write(s =>
        {
            // The row is read before reopening, because once it is reopened the counted figure and
            // the closing time are gone.
            var before = DayBookRepository.Row(s, DayBookRepository.DayKey(day));
            var written = DayBookRepository.ReopenDay(s, day);
            var book = DayBookRepository.ForDate(s, day);
            // Audit and event are written only when a row was reopened and something was really
            // cleared; reopening a day that was never closed leaves no record.
            if (written is not null && before is not null && (before.ClosedAt is not null || before.CountedCash is not null || before.ClosedBy is not null))
            {
                var key = DayBookRepository.DayKey(day);
                var drawer = DayBookRepository.DrawerLabel(s, key);
                AuditLog.Record(s, AuditEntity, written.DrawerRowId ?? written.RowId,
                    drawer is null ? key : key + " (" + drawer + ")",
                    new Dictionary<string, object?>
                    {
                        ["counted_cash"] = before.CountedCash,
                        ["closed_at"] = before.ClosedAt,
                    },
                    new Dictionary<string, object?>
                    {
                        ["counted_cash"] = null,
                        ["closed_at"] = null,
                    },
                    user.Id);
                DayBookEvents.Append(s, "day.reopened",
                    RowIdentity.For(s, written.Table, written.RowId),
                    DayBookEvents.WithDrawer(s, written, new
                    {
                        day = DayBookRepository.DayKey(day),
                        before = new { before.CountedCash, before.ClosedAt, before.ClosedBy },
                        data = DayBookEvents.Snapshot(s, written),
                        figures = DayBookEvents.Figures(book),
                    }));
            }

            return book;
        });
    }

    /// <summary>A day in the future has not started; recording against it would be closing something that is not over.</summary>
    private void NotInFuture(DateOnly day)
    {
        // Today itself is allowed; only a later day is refused.
        if (day > database.Clock.Today)
        {
            throw new DomainException("day_in_future", "That day has not started yet. Choose today or an earlier day.");
        }
    }

    private static void Require(UserAccount user, Permissions? permissions)
    {
        // Only permissions is checked for null here; callers that need a user check do it
        // themselves before calling.
        ArgumentNullException.ThrowIfNull(permissions);
        if (!permissions.Can(user, AppAction.CloseDay))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.CloseDay));
        }
    }

    /// <summary>The audit entity written against a day's figures.</summary>
    public const string AuditEntity = "day_book";
}
