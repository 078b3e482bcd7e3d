/*
 * Keeps one cash-drawer day per counter in v2_drawer_days and derives the shop-wide day_book row
 * from those rows. Open, SetBankDeposit, Close and Reopen each find the drawer's stored row for
 * the day key, insert or update it, then hand the row id to Derived. Derived either returns that
 * drawer row or re-sums every drawer of the day into day_book through SyncShopRow, depending on
 * WriterDrawers.DerivesShopRow. A row first created by a deposit or a close takes its opening cash
 * from CarriedForward. All assembles one day's drawer list for display: main first, then the
 * paired counters, then any other drawer that stored a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Banking;

namespace QuavaRix.Domain.DayBook;

/// <summary>
/// Every drawer's day, opening, counting, deposit and derived shop day
/// </summary>
internal static class DrawerDays
{
    private const string Table = "v2_drawer_days";

    /// <summary>
    /// Matches on book_date and counter_id = scope.DrawerId, so a null result means this drawer has
    /// no row for the day yet; LIMIT 1 keeps the result a single row.
    /// </summary>
    public static DbRow? Stored(DbSession session, string key, DrawerScope scope)
        => session.QuerySingleOrDefault(
            "SELECT * FROM v2_drawer_days WHERE book_date = @key AND counter_id = @counterId LIMIT 1",
            new { key, counterId = scope.DrawerId });

    /// <summary>
    /// What the named drawer counted the last time it closed before <paramref name="beforeDay"/>
    /// </summary>
    public static decimal CarriedForward(DbSession session, string beforeDay, DrawerScope scope)
    {
        // Merges the drawer's own counted days with day_book rows, and takes the latest day
        // strictly before beforeDay. day_book rows count only for the main drawer (@main = 1) and
        // only on days no drawer row exists. Example: main counted 500 on day A, and day B after A
        // has only a day_book count of 650; asked before a later day, this returns 650.
        var row = session.QuerySingleOrDefault(
            @"SELECT counted_cash FROM (
  SELECT book_date, counted_cash FROM v2_drawer_days
   WHERE counter_id = @counterId AND book_date < @beforeDay AND counted_cash IS NOT NULL
  UNION ALL
  SELECT d.book_date, d.counted_cash FROM day_book d
   WHERE @main = 1 AND d.book_date < @beforeDay AND d.counted_cash IS NOT NULL
     AND NOT EXISTS (SELECT 1 FROM v2_drawer_days x WHERE x.book_date = d.book_date)
)
ORDER BY book_date DESC LIMIT 1",
            new
            {
                counterId = scope.DrawerId,
                beforeDay,
                main = scope.DrawerId == "main" ? 1 : 0,
            });

        // With no earlier counted day the carried opening is 0.
        return row?.Dec("counted_cash") ?? 0m;
    }

    /// <summary>
    /// The days of the local history, newest first, in the left-hand column
    /// <para>
    /// A writer lists only the days its own drawer kept. Elsewhere the list holds the
    /// shop-wide days no drawer kept, plus those this drawer kept.
    /// </para>
    /// </summary>
    public static IReadOnlyList<DbRow> RecentDays(DbSession session, int limit)
    {
        // A positive writer id limits the list to the days that writer's drawer kept, under the
        // drawer id WriterDrawers.DrawerId derives.
        var writer = WriterDrawers.Of(session);
        if (writer is { } id && id > 0)
        {
            return session.Query(
                @"SELECT book_date FROM v2_drawer_days WHERE counter_id = @counterId ORDER BY book_date DESC LIMIT @limit",
                new { counterId = WriterDrawers.DrawerId(id), limit });
        }

        // Without a configured counter this session is treated as the main drawer's.
        var own = (session.Database.Counter
            ?? CounterIdentity.Main(null)).Id;
        // Days are taken from day_book, so a drawer row is listed only once a shop row exists for
        // its date.
        return session.Query(
            @"SELECT book_date FROM day_book d
 WHERE NOT EXISTS (SELECT 1 FROM v2_drawer_days x WHERE x.book_date = d.book_date)
    OR EXISTS (SELECT 1 FROM v2_drawer_days x WHERE x.book_date = d.book_date AND x.counter_id = @counterId)
 ORDER BY book_date DESC LIMIT @limit",
            new { counterId = own, limit });
    }

    /// <summary>
    /// Creates the drawer's day with the given opening cash, or, when an open row already exists,
    /// replaces only its opening cash and leaves deposit and opener untouched.
    /// </summary>
    public static DayBookWrite Open(DbSession session, string key, DrawerScope scope,
        decimal openingCash, long userId, string now)
    {
        var stored = Stored(session, key, scope);
        if (stored != null)
        {
            // A closed row is rejected here; only Reopen clears the close.
            if (!stored.IsNull("closed_at"))
            {
                throw new DomainException("day_closed",
                    "This day has been closed. It cannot be reopened.");
            }

            session.Execute(
                @"UPDATE v2_drawer_days SET opening_cash = @openingCash WHERE id = @id",
                new { openingCash = Dec.ToReal(openingCash), id = stored.Long("id") });

            return Derived(session, key, stored.Long("id"), created: false);
        }

        // A fresh day starts with a zero bank deposit and no count.
        var rowId = session.Insert(
            @"INSERT INTO v2_drawer_days (book_date, counter_id, counter_name, opening_cash, bank_deposit, opened_at, opened_by)
VALUES (@key, @counterId, @name, @openingCash, 0, @now, @userId)",
            new
            {
                key,
                counterId = scope.DrawerId,
                name = scope.Name,
                openingCash = Dec.ToReal(openingCash),
                now,
                userId,
            });

        return Derived(session, key, rowId, created: true);
    }

    /// <summary>
    /// Records the drawer's deposit for the day and posts the matching bank entry. When no row
    /// exists, one is opened with the carried-forward opening cash and the deposit already set.
    /// </summary>
    public static DayBookWrite SetBankDeposit(DbSession session, string key, DateOnly day, DrawerScope scope,
        decimal amount, long userId, long? accountId, string now, decimal? entry = null)
    {
        var stored = Stored(session, key, scope);
        long rowId;
        string name;
        bool created;
        if (stored == null)
        {
            created = true;
            name = scope.Name;
            rowId = session.Insert(
                @"INSERT INTO v2_drawer_days (book_date, counter_id, counter_name, opening_cash, bank_deposit, opened_at, opened_by)
VALUES (@key, @counterId, @name, @opening, @amount, @now, @userId)",
                new
                {
                    key,
                    counterId = scope.DrawerId,
                    name,
                    opening = Dec.ToReal(CarriedForward(session, key, scope)),
                    amount = Dec.ToReal(amount),
                    now,
                    userId,
                });
        }
        else
        {
            // A closed day cannot take a deposit.
            if (!stored.IsNull("closed_at")) throw new DomainException("day_closed", "This day has been closed.");
            rowId = stored.Long("id");
            // An existing row keeps the name it was opened under, so the deposit notes and
            // name-based reference stay tied to that name.
            name = stored.TextOrEmpty("counter_name");
            created = false;
            session.Execute(@"UPDATE v2_drawer_days SET bank_deposit = @amount WHERE id = @id",
                new { amount = Dec.ToReal(amount), id = rowId });
        }

        // Keyed on the drawer's id when a writer owns the drawer, otherwise on the drawer's
        // name, and on a writer limited to the rows of its own origin.
        var entryKey = DayBookRepository.DepositReference(key,
            WriterDrawers.WriterOf(scope.DrawerId).HasValue ? scope.DrawerId : name);
        // An empty origin filter leaves the deposit lookup unrestricted for drawers no writer
        // owns.
        var entryOrigin = WriterDrawers.WriterOf(scope.DrawerId).HasValue
            ? scope.OriginFilter("bank_transactions", "id") : "";

        // A supplied entry amount goes to PostDepositEntry; otherwise PostDeposit posts from the
        // deposit amount and the day key. Both return the bank entries they removed and the new
        // posting, which the write passes on.
        var (removed, posting) = entry is { } fixedEntry
            ? DayBookRepository.PostDepositEntry(session, day, fixedEntry, accountId, userId,
                entryKey, DayBookRepository.DepositNotes(key, name), entryOrigin)
            : DayBookRepository.PostDeposit(session, key, day, amount, accountId, userId,
                entryKey, DayBookRepository.DepositNotes(key, name), entryOrigin);

        // The deposit placed its row against this drawer, so the write derives its own
        // drawer's day and names the row it owns.
        return Derived(session, key, rowId, created, removed, posting);
    }

    /// <summary>
    /// Closes the drawer with its counted cash and notes. A drawer that never opened is inserted
    /// opened and closed at once, with the same time and user and the carried-forward opening.
    /// </summary>
    public static DayBookWrite Close(DbSession session, string key, DrawerScope scope,
        decimal countedCash, string? notes, long userId, string now)
    {
        var stored = Stored(session, key, scope);
        if (stored != null && !stored.IsNull("closed_at"))
        {
            // A second close is refused rather than overwriting the earlier count.
            throw new DomainException("day_closed", "This day has already been closed.");
        }

        if (stored == null)
        {
            var rowId = session.Insert(
                @"INSERT INTO v2_drawer_days (book_date, counter_id, counter_name, opening_cash, bank_deposit, counted_cash, notes, opened_at, opened_by, closed_at, closed_by)
VALUES (@key, @counterId, @name, @opening, 0, @counted, @notes, @now, @userId, @now, @userId)",
                new
                {
                    key,
                    counterId = scope.DrawerId,
                    name = scope.Name,
                    opening = Dec.ToReal(CarriedForward(session, key, scope)),
                    counted = Dec.ToReal(countedCash),
                    notes,
                    now,
                    userId,
                });
            return Derived(session, key, rowId, created: true);
        }
        else
        {
            session.Execute(
                @"UPDATE v2_drawer_days SET counted_cash = @counted, notes = @notes,
       closed_at = @now, closed_by = @userId WHERE id = @id",
                new { counted = Dec.ToReal(countedCash), notes, now, userId, id = stored.Long("id") });

            return Derived(session, key, stored.Long("id"), created: false);
        }
    }

    /// <summary>
    /// Returns null when the drawer has no row for the day. Otherwise it clears the count and
    /// closing fields and keeps opening cash and deposit; an already open row passes through
    /// unchanged.
    /// </summary>
    public static DayBookWrite? Reopen(DbSession session, string key, DrawerScope scope)
    {
        var stored = Stored(session, key, scope);
        if (stored == null) return null;
        session.Execute(
            @"UPDATE v2_drawer_days SET counted_cash = NULL, closed_at = NULL, closed_by = NULL WHERE id = @id",
            new { id = stored.Long("id") });

        return Derived(session, key, stored.Long("id"), created: false);
    }

    /// <summary>
    /// What came of writing one drawer's day
    /// <para>
    /// `removed` and `posting` exist only when the write placed a bank deposit, and default
    /// to an empty result for every other write.
    /// </para>
    /// </summary>
    private static DayBookWrite Derived(DbSession session, string key, long drawerRowId, bool created,
        IReadOnlyList<BankEntrySnapshot>? removed = null, BankPosting? posting = null)
        // Where no shop row is derived, the drawer's own row is the one written.
        => !WriterDrawers.DerivesShopRow(session)
            ? new DayBookWrite(drawerRowId, created, removed ?? [], posting, drawerRowId)
            { ShopRow = false }
            : new DayBookWrite(SyncShopRow(session, key), created, removed ?? [], posting, drawerRowId);

    /// <summary>
    /// Write the shop-wide day out of every drawer's
    /// <para>
    /// Sums the opening cash, the deposit and, once every drawer is closed, the counted cash
    /// into the shared `day_book` row. With one drawer stored the shop day is that drawer's
    /// row verbatim.
    /// </para>
    /// </summary>
    public static long SyncShopRow(DbSession session, string key)
    {
        // Main sorts first, then the other drawers by name and id. rows[0] and the order of the
        // joined notes depend on this.
        var rows = session.Query(
            @"SELECT * FROM v2_drawer_days WHERE book_date = @key
             ORDER BY CASE WHEN counter_id = @main THEN 0 ELSE 1 END NULLS FIRST, counter_name, id",
            new { key, main = "main" });

        // A shop day is derived only from at least one drawer row.
        if (rows.Count == 0)
            throw new InvalidOperationException($"The day {key} has no drawer to derive its day book from.");

        // Opening cash and deposits add up across drawers: openings of 200 and 100 give a shop
        // opening of 300.
        var opening = rows.Sum(d => d.Dec("opening_cash"));
        var deposit = rows.Sum(d => d.Dec("bank_deposit"));
        // The earliest opened_at wins, compared as ordinal strings with ties broken by lowest id.
        var opener = rows.OrderBy(d => d.TextOrEmpty("opened_at"), StringComparer.Ordinal)
            .ThenBy(d => d.Long("id")).First();
        // The shop closes only when every drawer has closed. The closer is then the latest
        // closed_at, and the counted cash is the sum of the counts: 450 plus 300 gives 750. While
        // any drawer is open, the count and the closing fields stay null.
        var closed = rows.All(d => !d.IsNull("closed_at"));
        var closer = closed ? rows.OrderBy(d => d.TextOrEmpty("closed_at"), StringComparer.Ordinal)
            .ThenBy(d => d.Long("id")).Last() : null;
        decimal? counted = closed ? rows.Sum(d => d.NullableDec("counted_cash") ?? 0m) : (decimal?)null;
        // One drawer's notes pass through as they are, null included. With several drawers, each
        // non-blank note is trimmed and prefixed with its counter name, for example "main: short
        // 5". The notes are joined by newlines, and the result is null when no drawer left a note.
        var notes = rows.Count == 1
            ? rows[0].Text("notes")
            : rows.Where(d => !DartText.IsBlank(d.Text("notes")))
                .Select(d => $"{d.TextOrEmpty("counter_name")}: {DartText.Trim(d.Text("notes"))}").ToList() is { Count: > 0 } bag
                ? string.Join("\n", bag) : null;

        // Decimals are stored as reals through Dec.ToReal; a null count stays null.
        var shop = new
        {
            key,
            opening = Dec.ToReal(opening),
            counted = counted is { } c ? (double?)Dec.ToReal(c) : null,
            deposit = Dec.ToReal(deposit),
            notes,
            openedAt = opener.TextOrEmpty("opened_at"),
            openedBy = opener.NullableLong("opened_by"),
            closedAt = closer?.Text("closed_at"),
            closedBy = closer?.NullableLong("closed_by"),
        };
        // The shop row for the date is updated in place when present and inserted otherwise, so
        // each write leaves one derived row per book_date.
        var stored = session.QuerySingleOrDefault(
            "SELECT id FROM day_book WHERE book_date = @key LIMIT 1", new { key });

        if (stored != null)
        {
            var rowId = stored.Long("id");
            session.Execute(
                @"UPDATE day_book SET opening_cash = @opening, counted_cash = @counted, bank_deposit = @deposit, notes = @notes,
       opened_at = @openedAt, opened_by = @openedBy, closed_at = @closedAt, closed_by = @closedBy
 WHERE id = @id", new { shop.opening, shop.counted, shop.deposit, shop.notes, shop.openedAt, shop.openedBy, shop.closedAt, shop.closedBy, id = rowId });
            return rowId;
        }

        return session.Insert(
            @"INSERT INTO day_book (book_date, opening_cash, counted_cash, bank_deposit, notes, opened_at, opened_by, closed_at, closed_by)
VALUES (@key, @opening, @counted, @deposit, @notes, @openedAt, @openedBy, @closedAt, @closedBy)", shop);
    }

    /// <summary>
    /// Every drawer's day and the shop day derived from them, or null when the day is not kept per counter
    /// </summary>
    public static DayBookDrawers? All(DbSession session, DateOnly day)
    {
        // A writer reads only its own drawer; the main till reads every drawer.
        var writer = WriterDrawers.Of(session);
        // A writer's registry entry supplies the branch, and branch 1 is used when the writer is
        // not found.
        if (writer is { } writerId)
        {
            var sibling = WriterRegistry.Read(session).Find(writerId);
            return WriterDrawers.All(session, day, sibling?.Branch ?? 1L);
        }

        var key = DayBookRepository.DayKey(day);
        var scope = DrawerScope.For(session, key);
        // Days not kept per counter have no drawer breakdown.
        if (scope == null || !scope.KeptPerCounter)
            return null;

        // Maps counter_id to the name stored on the day's row; ToDictionary throws if two rows
        // share a counter_id.
        var stored = session.Query(
                @"SELECT counter_id, counter_name FROM v2_drawer_days WHERE book_date = @key",
                new { key })
            .ToDictionary(r => r.TextOrEmpty("counter_id"), r => r.TextOrEmpty("counter_name"),
                StringComparer.Ordinal);

        var known = new List<(string Id, string Name)>();

        var own = session.Database.Counter;
        // The main drawer is listed even without a row, named from its stored row, this counter
        // when it is main, or the configured main drawer name.
        var mainDrawer = own is { IsMain: true } ? own : CounterIdentity.Main(session.Database.MainDrawerName);
        known.Add(("main", stored.TryGetValue("main", out var main) ? main : mainDrawer.Name));

        if (session.TableExists("v2_counters"))
        {
            // Unrevoked paired counters follow in pairing order, preferring the name stored for
            // the day.
            foreach (var row in session.Query(
                "SELECT counter_id, name FROM v2_counters WHERE revoked_at IS NULL ORDER BY paired_at, counter_id"))
            {
                var id = row.TextOrEmpty("counter_id");
                known.Add((id, stored.TryGetValue(id, out var name) ? name : row.TextOrEmpty("name")));
            }
        }

        // Drawers that stored a row but are neither main nor paired, such as revoked counters, are
        // appended in name order.
        foreach (var (id, name) in stored.OrderBy(p => p.Value, StringComparer.Ordinal))
        {
            if (known.Any(c => c.Id == id)) continue;
            known.Add((id, name));
        }

        var origin = session.TableExists("v2_counter_origin");
        var drawers = known.Select(c =>
        {
            // The counter id is passed as the scope's second argument only when v2_counter_origin
            // exists, and as null otherwise.
            var drawer = new DrawerScope(c.Name, origin ? c.Id : null, c.Id);
            // The last flag records whether this drawer stored a row for the day, since Build is
            // called even for drawers that never opened.
            return new DrawerDay(c.Id, c.Name, DayBookRepository.Build(session, day, key, drawer), stored.ContainsKey(c.Id));
        }).ToList();

        // The shop day is read separately through ShopDay rather than summed from the drawer days
        // built here.
        return new DayBookDrawers(drawers, DayBookRepository.ShopDay(session, day));
    }
}
