using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Postgres;
using QuavaRix.Data.Replication;

namespace QuavaRix.Domain.DayBook;

/// <summary>
/// The day book answered per drawer across replicas: every PC keeps its own drawer
/// 'w{writer}', a writer-0 strand (the cloud master or a single-strand database) keeps the
/// drawer 'main', and counters of a day that belong to no writer are listed as tills of
/// their own. The drawer rows add up to the day's total.
/// </summary>
public static class WriterDrawers
{
    public const string SettingCode = "drawers_per_writer";
    public const string SettingMessage = "On QuavaRix Cloud every PC and the web keep their own drawer: there is nothing to choose.";

    /// <summary>This replica's writer id (0 = a single-strand DBCloud in a two-way island, 1-2 = the PCs); NULL = single-strand SQLite.</summary>
    public static long? Of(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Only PostgreSQL replicas carry writers; any other engine answers NULL, which callers
        // read as single-strand SQLite.
        if (session.Engine != DbEngineKind.PostgreSql) return null;
        // Checked before two-way: a cloud master keeps two_way_state at Off, so it answers
        // with the writer of the current tenant write (0 on the master itself).
        if (session.Database.MasterSink != null) return TenantWrite.Current?.Writer ?? 0;
        return TwoWayState.IsOn(session) ? WriterBlocks.Writer(session) : null;
    }

    /// <summary>Does this replica keep one shop day book (a DBCloud strand: writer 0 or single-strand SQLite)?</summary>
    public static bool DerivesShopRow(DbSession session)
    {
        long? writer = Of(session);
        // NULL and 0 both keep the shop row: single-strand SQLite and a writer-0 strand alike.
        return writer is null or 0;
    }

    /// <summary>The drawer a counter opens on a writer: 'main' only on a DBCloud strand (writer 0) or single-strand SQLite; 'w{writer}' for a PC.</summary>
    public static string DrawerId(long writer) => writer == 0 ? "main" : "w" + writer.ToString(CultureInfo.InvariantCulture);

    /// <summary>The writer a counter belongs to, read off its drawer ('w{writer}'); NULL for the strand drawer 'main'.</summary>
    public static long? WriterOf(string drawerId)
    {
        // Only 'w' followed by plain digits and a value above 0 is a writer: "w2" gives 2, while
        // "w0", "w", "w-1", "w 2" and "main" give NULL. NumberStyles.None rejects signs and
        // spaces.
        return drawerId is { Length: > 1 } && drawerId[0] == 'w' &&
               long.TryParse(drawerId.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out long writer) && writer > 0
            ? writer
            : null;
    }

    /// <summary>A drawer's display name: the drawer name the writer registered, else its display name, else 'Main PC' or 'PC {writer}'.</summary>
    public static string NameOf(WriterInfo? info, long writer)
    {
        string? name = info?.DrawerName?.Trim();
        // A registered drawer name that is blank after trimming is skipped. An unregistered writer
        // falls back to "Main PC" for 0 or "PC {writer}"; a registered one falls back to its
        // Display.
        return name is { Length: > 0 } ? name : info is null ? writer == 0 ? "Main PC" : $"PC {writer}" : info.Display;
    }

    /// <summary>
    /// A writer's drawer scope: its display name, its counter of origin and its drawer id.
    /// A PC gets its own 'w{writer}' drawer; writer 0 keeps the strand's drawer, named
    /// 'main' only on a day that was still kept per counter.
    /// </summary>
    public static DrawerScope Scope(DbSession session, long writer, string? dayKey, WriterRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        registry ??= WriterRegistry.Read(session);
        string name = NameOf(registry.Find(writer), writer);
        // A PC never carries a counter of origin; its drawer is always its own 'w{writer}'.
        if (writer != 0) return new(name, null, DrawerId(writer)) { Writer = writer };

        // The counter of origin is set only where the counter-origin table exists, so older
        // schemas get NULL.
        string? counterOrigin = session.TableExists("v2_counter_origin") ? "main" : null;
        // A day still kept per counter: the strand's row carries the counter 'main'.
        if (dayKey is not null && KeptPerCounterBeforeCloud(session, dayKey)) return new(name, counterOrigin, "main") { Writer = 0 };
        // Writer 0 on a day with only writer drawers gets no drawer id, so its row is read from
        // the strand's day book.
        return new(name, counterOrigin, null) { Writer = writer };
    }

    private static bool KeptPerCounterBeforeCloud(DbSession session, string dayKey)
    {
        if (!session.TableExists("v2_drawer_days")) return false;
        // Any drawer row for the day that is not a 'w{writer}' drawer ('main' or a till) marks the
        // day as kept per counter.
        return session.Query("SELECT counter_id FROM v2_drawer_days WHERE book_date = @dayKey", new { dayKey })
            .Any(r => WriterOf(r.Text("counter_id")) == null);
    }

    private static DrawerScope TillScope(DbSession session, string counterId, string name) =>
        new(name, session.TableExists("v2_counter_origin") ? counterId : null, counterId) { Writer = 0 };

    /// <summary>
    /// The drawer rows of a day for the UI (one per drawer). Null on a replica that reads
    /// official numbers any other way. One DBCloud strand with no drawer opened keeps the
    /// one 'Main PC' row.
    /// </summary>
    public static DayBookDrawers? All(DbSession session, DateOnly day, long? branch)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A replica with no writer id reads its official numbers some other way, so no drawer rows
        // are built.
        if (Of(session) is not { } reader) return null;
        string key = DayBookRepository.DayKey(day);
        WriterRegistry registry = WriterRegistry.Read(session);
        // Keyed by counter id with ordinal comparison, so 'Main' and 'main' stay separate keys.
        Dictionary<string, string> opened = session.TableExists("v2_drawer_days")
            ? session.Query("SELECT counter_id, counter_name FROM v2_drawer_days WHERE book_date = @key", new { key }).ToDictionary(r => r.TextOrEmpty("counter_id"), r => r.TextOrEmpty("counter_name"), StringComparer.Ordinal)
            : [];

        // Every registered writer, retired ones included: a retired writer is listed only
        // when its drawer was started or moved that day.
        List<(long Writer, long Branch, bool Retired)> writers = registry.All.Select(w => (w.Writer, w.Branch, w.Retired)).ToList();
        // Writer 0 is added with branch 1 when unregistered, so the shop row is never missing.
        if (registry.Find(0) == null) writers.Add((0L, 1L, false)); // a never-renamed "Main PC" keeps its row
        var list = new List<DrawerDay>();
        foreach (var w in writers.OrderBy(w => w.Branch).ThenBy(w => w.Writer))
        {
            // A branch filter drops writers of other branches; unfiltered, every branch is listed.
            if (branch is { } b && w.Branch != b) continue;
            DrawerScope scope = Scope(session, w.Writer, key, registry);
            string drawerId = DrawerId(w.Writer);
            // The name stored with the opened drawer wins over the current registry name, so a
            // rename does not relabel an earlier day.
            string name = opened.TryGetValue(drawerId, out string? kept) ? kept : scope.Name;
            DayBookDay day_ = DayBookRepository.Build(session, day, key, scope with { Name = name });
            // A drawer read from the day book counts as started once the day book has any row that
            // day; any other drawer counts only when its drawer row was opened.
            bool started = scope.InDayBook ? session.QuerySingleOrDefault("SELECT 1 AS one FROM day_book WHERE book_date = @key LIMIT 1", new { key }) != null : opened.ContainsKey(drawerId);
            // A retired writer is listed only when started or with movement; an active writer
            // always gets a row, even an empty one.
            if (!w.Retired || started || Moved(day_)) list.Add(new DrawerDay(drawerId, name, day_, started) { Writer = w.Writer, Branch = w.Branch });
        }
        // Unowned tills are shown with branch 1, so they appear only unfiltered or when filtering
        // on branch 1.
        if (branch is null or 1)
        {
            // Counters that belong to no writer go last.
            foreach ((string id, string tillName) in opened.Where(p => p.Key != "main" && WriterOf(p.Key) == null).OrderBy(p => p.Value, StringComparer.Ordinal))
                list.Add(new DrawerDay(id, tillName, DayBookRepository.Build(session, day, key, TillScope(session, id, tillName)), true) { Branch = 1 });
        }
        return new(list, Sum(day, list));
    }

    /// <summary>
    /// Sales, recovery and expense columns are not checked; only these cash, bank, credit and
    /// advance totals count as movement.
    /// </summary>
    private static bool Moved(DayBookDay d) => d.CashIn != 0m || d.CashOut != 0m || d.BankedIn != 0m || d.BankedOut != 0m || d.CreditSales != 0m || d.AdvanceSales != 0m;

    /// <summary>
    /// The column sum that feeds the reports and the ledger partners: drawer rows are
    /// only ever added. Closed only when EVERY drawer with activity is closed, and the
    /// note is the labelled join of the day's notes.
    /// </summary>
    public static DayBookDay Sum(DateOnly day, IReadOnlyList<DrawerDay> drawers)
    {
        ArgumentNullException.ThrowIfNull(drawers);
        // Only started or moved drawers decide the closed state, so an idle drawer left open does
        // not hold the day open.
        List<DrawerDay> moved = [.. drawers.Where(d => d.Started || Moved(d.Day))];
        // With no active drawer the day is never closed, and counted cash and close time stay
        // NULL.
        bool closed = moved.Count > 0 && moved.All(d => d.Day.IsClosed);
        // Money columns add up across all drawers, idle ones included. For example, opening cash
        // of 500 and 300 gives 500 + 300 = 800.
        decimal Sum(Func<DayBookDay, decimal> f) => drawers.Sum(d => f(d.Day));
        // Each note is labelled with its drawer name, so the joined text tells drawers apart.
        var notes = drawers.Where(d => !DartText.IsBlank(d.Day.Notes)).Select(d => d.Name + ": " + DartText.Trim(d.Day.Notes)).ToList();
        return new(day, Sum(d => d.OpeningCash), Sum(d => d.CashSales), Sum(d => d.CashRecovery),
            Sum(d => d.BankedSales), Sum(d => d.BankedRecovery), Sum(d => d.CreditSales), Sum(d => d.CashExpenses),
            Sum(d => d.CashPurchases), Sum(d => d.CashSupplierPayments), Sum(d => d.BankDeposit), Sum(d => d.AdvanceSales),
            Sum(d => d.BankedPurchases), Sum(d => d.BankedSupplierPayments),
            Sum(d => d.CashLoans), Sum(d => d.BankedLoans),
            closed ? moved.Sum(d => d.Day.CountedCash ?? 0) : null, // every active drawer closed, counted as a whole
            notes.Count > 0 ? string.Join('\n', notes) : null,
            closed ? moved.Max(d => d.Day.ClosedAt) : null,
            Sum(d => d.CashShopPayments), Sum(d => d.BankedShopPayments));
    }
}
