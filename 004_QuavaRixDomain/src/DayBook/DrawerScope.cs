using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Settings;
using System.Globalization;

namespace QuavaRix.Domain.DayBook;

/// <summary>
/// Which drawer - which day book - this database writes to.
///
/// <para>Separate drawers are not a second bookkeeping system: they are the same day book, <b>one
/// per drawer</b>. Where one shared drawer is kept there is no scope at all, or one named
/// <see cref="SharedDrawer"/>; where a drawer is kept per counter, that counter's rows are told
/// apart by the origin recorded for them in <c>v2_counter_origin</c>.</para>
///
/// <para>Where the drawer follows the writer (<see cref="WriterDrawers"/>) the writes are
/// delimited by rowid: each writer has its own block, and <see cref="OriginFilter"/> keeps a query
/// to it.</para>
/// </summary>
public sealed record DrawerScope(string Name, string? CounterId, string? DrawerId = null)
{
    /// <summary>The name the one shared drawer's days go under.</summary>
    public const string SharedDrawer = "Shop";

    /// <summary>The error code for changing the drawer setting while a day is open.</summary>
    public const string OpenDayCode = "drawer_day_open";

    /// <summary>The drawer kept per counter. Null where there is no separate drawer.</summary>
    public string? DrawerId { get; init; } = DrawerId;

    /// <summary>True where a separate drawer is kept.</summary>
    public bool KeptPerCounter => DrawerId is not null;

    /// <summary>The block this database writes, where there is one block per writer.</summary>
    public long? Writer { get; init; }

    /// <summary>True where this scope writes block 0 and keeps no drawer of its own: its days are
    /// the day book's own rows.</summary>
    public bool InDayBook => Writer == 0 && DrawerId is null;

    /// <summary>Whether this database has a <c>counter_name</c> column on its day book at all.</summary>
    public static bool HasMultiCounterDayBook(DbSession session)
        => session.ColumnExists("day_book", "counter_name");

    public static DrawerScope For(DbSession session)
    {
        if (WriterDrawers.Of(session) is { } writer)
        {
            // Where the drawer follows the writer, the scope comes from the writer block before
            // any day-book check, and the separate_drawers setting does not decide it.
            return WriterDrawers.Scope(session, writer, null, null);
        }
        if (HasMultiCounterDayBook(session))
        {
            return OnMultiCounterDayBook(session);
        }
        // On a single counter's day book with the setting off, the result is null, not a scope.
        // Callers must treat null as the shared day book.
        return SeparateOnSingleCounterDayBook(session) ? PerCounter(session) : null!;
    }

    /// <summary>The drawer whose day carries <paramref name="dayKey"/>, rather than whichever this
    /// counter's own is.
    ///
    /// <para>Where the drawer follows the writer, the writer's drawer for that day; on a day book
    /// with several counters, this counter's. Otherwise a per-counter drawer where
    /// <c>v2_drawer_days</c> has that day, the shared day book where <c>day_book</c> has it, and for
    /// a day in neither the setting decides, as in <see cref="For(DbSession)"/>.</para>
    /// </summary>
    public static DrawerScope For(DbSession session, string dayKey)
    {
        if (WriterDrawers.Of(session) is { } writer)
        {
            return WriterDrawers.Scope(session, writer, dayKey, null);
        }
        if (HasMultiCounterDayBook(session))
        {
            return OnMultiCounterDayBook(session);
        }
        if (!session.TableExists("v2_drawer_days"))
        {
            // Without v2_drawer_days no per-counter day can exist, so every date belongs to the
            // shared day book whatever the setting says.
            return null!;
        }
        // A day already opened in v2_drawer_days stays per counter even if the setting has since
        // changed, so a day's sales are never split between two books.
        if (session.QuerySingleOrDefault("SELECT 1 AS one FROM v2_drawer_days WHERE book_date = @dayKey LIMIT 1",
                new { dayKey }) is not null)
        {
            return PerCounter(session);
        }
        // The shared day book already has this day: it stays there.
        if (session.QuerySingleOrDefault("SELECT 1 AS one FROM day_book WHERE book_date = @dayKey LIMIT 1",
                new { dayKey }) is not null)
        {
            return null!;
        }
        // A date in neither is a day this database is making for the first time: the setting decides.
        return SettingSaysSeparate(session, multiCounterDayBook: false) ? PerCounter(session) : null!;
    }

    private static DrawerScope OnMultiCounterDayBook(DbSession session)
    {
        // With the setting off, every counter writes the one shared drawer.
        if (!SettingSaysSeparate(session, multiCounterDayBook: true))
        {
            return new DrawerScope(SharedDrawer, null);
        }
        // No counter identity: the main drawer, under the database's own name.
        CounterIdentity counter = session.Database.Counter
                                  ?? CounterIdentity.Main(session.Database.MainDrawerName);
        // Without v2_counter_origin, CounterId is null and OriginFilter adds no counter condition.
        // The scope then carries only the name.
        return new DrawerScope(counter.Name,
            // The counter's id filters rows only where their origin is recorded.
            session.TableExists("v2_counter_origin") ? counter.Id : null);
    }

    /// <summary>This counter's own drawer, kept apart by its id.</summary>
    private static DrawerScope PerCounter(DbSession session)
    {
        CounterIdentity counter = session.Database.Counter
                                  ?? CounterIdentity.Main(session.Database.MainDrawerName);
        // DrawerId is always set here, so KeptPerCounter is true even where CounterId is null for
        // want of v2_counter_origin.
        return new DrawerScope(counter.Name, session.TableExists("v2_counter_origin") ? counter.Id : null,
            counter.Id);
    }

    /// <summary>Whether this database currently keeps a drawer apiece. Where the drawer follows the
    /// writer, or the day book has several counters, that is so unless the setting switches it off;
    /// on a single counter's day book only where the setting switches it on.</summary>
    public static bool SeparateDrawers(DbSession session)
    {
        // Only a single counter's day book with no writer block uses the opt-in. Writer drawers
        // and multi-counter day books read the setting as opt-out.
        if (WriterDrawers.Of(session) is null && !HasMultiCounterDayBook(session))
        {
            return SeparateOnSingleCounterDayBook(session);
        }
        return SettingSaysSeparate(session, multiCounterDayBook: true);
    }

    /// <summary>The single-counter opt-in. Off wherever the database predates <c>v2_drawer_days</c>:
    /// a row which cannot be written is worse than the shared day book it would split off from.</summary>
    private static bool SeparateOnSingleCounterDayBook(DbSession session)
        => SettingSaysSeparate(session, multiCounterDayBook: false) && session.TableExists("v2_drawer_days");

    private static bool SettingSaysSeparate(DbSession session, bool multiCounterDayBook)
    {
        // On a day book with several counters the drawers are separate unless switched off; on a
        // single counter's they are shared unless switched on.
        string? value = SettingsRepository.Get(session, "separate_drawers")?.Trim();
        // A missing setting gives separate drawers on a multi-counter day book and shared ones on
        // a single counter's. Only the exact trimmed text "false" or "true" flips either default,
        // and a value such as "False" does not.
        return multiCounterDayBook ? value != "false" : value == "true";
    }

    public string OriginFilter(string table, string idColumn)
    {
        // A counter's drawer is its rows recorded in v2_counter_origin; the main counter's is every
        // row not recorded there, so that every old, unmarked row still counts.
        // <c>table</c> and <c>idColumn</c> come from code, never from a user.
        if (Writer is { } block)
        {
            (long From, long To) = WriterBlocks.RangeOf(block);
            // Block 0 gets only an upper bound, so any row whose id lies below the first block's
            // start also counts as block 0's. Other blocks are bounded on both sides, From
            // inclusive and To exclusive.
            string byBlock = block == 0
                ? $" AND {idColumn} < {To.ToString(CultureInfo.InvariantCulture)}"
                : $" AND {idColumn} >= {From.ToString(CultureInfo.InvariantCulture)} AND {idColumn} < {To.ToString(CultureInfo.InvariantCulture)}";
            return byBlock + CounterOrigin(table, idColumn);
        }
        return CounterOrigin(table, idColumn);
    }

    private string CounterOrigin(string table, string idColumn)
    {
        // With no counter id there is no origin filter, and every row of the table belongs to this
        // scope.
        if (CounterId is null)
        {
            return string.Empty;
        }
        // The table name and the counter id go into the SQL as quoted literals with their single
        // quotes doubled, not as parameters, so the filter can be appended to any query text.
        string t = Literal(table);
        // The main counter's drawer is the complement: every row of this table not recorded in
        // v2_counter_origin. An old, unmarked row therefore lands with the main counter and never
        // with a named one.
        return CounterId == "main"
            ? $" AND {idColumn} NOT IN (SELECT row_id FROM v2_counter_origin WHERE tbl = {t})"
            : $" AND {idColumn} IN (SELECT row_id FROM v2_counter_origin WHERE tbl = {t} AND counter_id = {Literal(CounterId)})";
    }

    /// <summary>A quoted SQL string literal, with its quotes doubled.</summary>
    private static string Literal(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>The drawers which have a day open right now, each once.</summary>
    public static IReadOnlyList<string> OpenDrawers(DbSession session)
        => [.. OpenDays(session).Select(d => d.Drawer).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal)];

    /// <summary>Every open day there is: which drawer it is, and the date, newest first.
    ///
    /// <para>On a day book with several counters, its own open days under their counter names.
    /// Before <c>v2_drawer_days</c> every open day is the shared drawer's. Otherwise the per-counter
    /// drawers' open days, and the shared day book's open days that no drawer has.</para>
    /// </summary>
    public static IReadOnlyList<OpenDrawerDay> OpenDays(DbSession session)
    {
        if (HasMultiCounterDayBook(session))
        {
            return [.. session.Query(
                    "SELECT counter_name, book_date FROM day_book WHERE closed_at IS NULL ORDER BY book_date DESC, counter_name DESC")
                .Select(r => new OpenDrawerDay(r.TextOrEmpty("counter_name"), r.TextOrEmpty("book_date")))];
        }
        if (!session.TableExists("v2_drawer_days"))
        {
            return [.. session.Query(
                    "SELECT book_date FROM day_book WHERE closed_at IS NULL ORDER BY book_date DESC")
                .Select(r => new OpenDrawerDay(SharedDrawer, r.TextOrEmpty("book_date")))];
        }
        return [.. session.Query(
                """
                SELECT counter_name AS drawer, book_date FROM v2_drawer_days WHERE closed_at IS NULL
                UNION ALL
                SELECT @shared AS drawer, d.book_date FROM day_book d
                 WHERE d.closed_at IS NULL AND NOT EXISTS (SELECT 1 FROM v2_drawer_days x WHERE x.book_date = d.book_date)
                ORDER BY book_date DESC, drawer NULLS FIRST
                """,
                new { shared = SharedDrawer })
            .Select(r => new OpenDrawerDay(r.TextOrEmpty("drawer"), r.TextOrEmpty("book_date")))];
    }

    /// <summary>Records whether this database keeps a drawer per counter: the setting every later
    /// <see cref="For(DbSession)"/> reads. Refused where the drawer follows the writer, and while
    /// any day is still open.</summary>
    public static void Choose(DbSession session, bool separate)
    {
        if (WriterDrawers.Of(session) is not null)
        {
            // The web and a device built as the web have no drawer to choose: they are the drawer.
            throw new DomainException("drawers_per_writer",
                "On QuavaRix Cloud every PC and the web keep their own drawer: there is nothing to choose.");
        }
        // Open days of every drawer are checked, not just this counter's. One open day anywhere
        // blocks the change.
        IReadOnlyList<OpenDrawerDay> open = OpenDays(session);
        if (open.Count > 0)
        {
            // Moving the setting would move which drawer a still-open day's sales are tallied in.
            throw new DrawerDayOpenException(open);
        }
        // The table is created only on a single counter's day book, because a multi-counter day
        // book keeps its drawers in day_book itself.
        if (separate && !HasMultiCounterDayBook(session))
        {
            // Created here rather than left until the first page load: the setting is the
            // decision, and a setting that reads as separate with nothing to show for it is
            // half enabled.
            V2Schema.EnsureDrawerDays(session);
        }

        // The setting is written only after every check has passed, so a refused call leaves it
        // unchanged.
        SettingsRepository.Set(session, "separate_drawers", separate ? "true" : "false");
    }
}

/// <summary>A drawer and the day it is open on.</summary>
public sealed record OpenDrawerDay(string Drawer, string BookDate)
{
    /// <summary>The drawer, as <see cref="DrawerScope.Name"/> names it.</summary>
    public string Drawer { get; init; } = Drawer;

    /// <summary>The day, as it is kept in <c>book_date</c>.</summary>
    public string BookDate { get; init; } = BookDate;
}

/// <summary>The drawer setting was changed while a day is still open: which days, so that the
/// answer says which to close rather than that something is open.</summary>
public sealed class DrawerDayOpenException(IReadOnlyList<OpenDrawerDay> days)
    : DomainException(DrawerScope.OpenDayCode,
        "Close the open days first: " + string.Join(", ", days.Select(d => d.Drawer + " " + d.BookDate)))
{
    /// <summary>Which days are open, one row apiece.</summary>
    public IReadOnlyList<OpenDrawerDay> Days { get; } = days;
}
