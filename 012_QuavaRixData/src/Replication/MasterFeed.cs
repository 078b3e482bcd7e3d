using System.Globalization;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>The master's log of committed change sets (server_master.md §2). Append only: seq no gaps, deletes propagate, and the
/// per-writer cursors the sync controller already uses are the acks. The head is a row lock — no two devices ever get the same seq.</summary>
public static class MasterFeed
{
    /// <summary>
    /// Name of the PostgreSQL notification channel that Append signals after each feed row;
    /// listeners must use the same string.
    /// </summary>
    public const string Channel = "quavarix_feed";

    /// <summary>
    /// Applied statement by statement on every Enable, so each statement is guarded to rerun
    /// harmlessly; the CHECK keeps the head to the single row id 1 that every head query reads.
    /// </summary>
    public const string Ddl =
        "CREATE TABLE IF NOT EXISTS sqlite_sync_head (\r\n" +
        "  id bigint PRIMARY KEY CHECK (id = 1),\r\n" +
        "  seq bigint NOT NULL,\r\n" +
        "  inbound_seq bigint NOT NULL DEFAULT 0\r\n" +
        ");\r\n" +
        "INSERT INTO sqlite_sync_head (id, seq, inbound_seq) VALUES (1, 0, 0) ON CONFLICT (id) DO NOTHING;\r\n" +
        "CREATE TABLE IF NOT EXISTS sqlite_sync_feed (\r\n" +
        "  seq bigint PRIMARY KEY,\r\n" +
        "  writer bigint NOT NULL,\r\n" +
        "  origin text UNIQUE,\r\n" +
        "  status text NOT NULL,\r\n" +
        "  tables text NOT NULL,\r\n" +
        "  entry text NOT NULL,\r\n" +
        "  committed_at timestamptz NOT NULL DEFAULT clock_timestamp()\r\n" +
        ");\r\n" +
        "CREATE TABLE IF NOT EXISTS sqlite_sync_parts (\r\n" +
        "  txn text NOT NULL,\r\n" +
        "  part bigint NOT NULL,\r\n" +
        "  parts bigint NOT NULL,\r\n" +
        "  writer bigint NOT NULL,\r\n" +
        "  device text,\r\n" +
        "  payload text NOT NULL,\r\n" +
        "  received_at timestamptz NOT NULL DEFAULT clock_timestamp(),\r\n" +
        "  PRIMARY KEY (txn, part)\r\n" +
        ")";

    public static void Enable(AgroDatabase master, string? sourceDevice = null, string webInvoicePrefix = "B1-W",
        string sourceInvoicePrefix = "INV")
    {
        ArgumentNullException.ThrowIfNull(master);
        // The sink is cleared while the schema is prepared, so nothing done here is appended to
        // the feed; it is set again only after the uncaptured write returns.
        master.MasterSink = null; // catch-up is not device traffic
        using var tenant = new TenantWrite(1, "sync.enable").Begin();
        master.WriteUncaptured<bool>(session =>
        {
            foreach (var stmt in V2Schema.SplitStatements(Ddl)) session.Execute(stmt);
            TwoWaySchema.Ensure(session);
            WriterBlocks.Prepare(session);
            V2Schema.EnsureDrawerDays(session);
            // Runs on every Enable, so any password value written into users later is blanked
            // again the next time the feed is enabled.
            session.Execute("UPDATE users SET password = '' WHERE password <> ''"); // logins live in v2_user_credentials now (affinity on V2; T.8)
            session.Execute("DELETE FROM v2_user_credentials WHERE legacy_hash <> ''"); // credential-proof hashes are verifier-owned secrets, not master tables
            return true;
        });
        // From here on, master writes go through the sink and land on the feed, so the writer rows
        // registered below reach devices as ordinary entries.
        master.MasterSink = MasterFeedSink.Instance;
        master.Write(session =>
        {
            var writers = WriterRegistry.Read(session);
            // Writer 0 is registered only once: its label depends on whether a source device was
            // given, and only the device-less form stamps the current local time.
            if (writers.Find(0) is null)
                WriterRegistry.Register(session, sourceDevice is null
                    ? new WriterInfo(0, "pc", 1, null, "Starting data", sourceInvoicePrefix, null,
                        LegacyDates.ToIso(session.Database.Clock.LocalNow))
                    : new WriterInfo(0, "pc", 1, sourceDevice, "Main PC", sourceInvoicePrefix, null, null));
            if (writers.Find(1) is null)
                WriterRegistry.Register(session, new WriterInfo(1, "web", 1, null, "Web — Branch 1", webInvoicePrefix, "Web", null));
            // Branch 1 already has writer 1 from the registration above, so only the other
            // branches get a web writer ensured here.
            foreach (var branch in BranchStore.All(session).Where(b => b.Id != 1))
                WriterRegistry.EnsureWebWriter(session, branch.Id, branch.Code);
            session.Execute("INSERT INTO settings (key, value) VALUES ('invoice_prefix', @p) ON CONFLICT (key) DO UPDATE SET value = excluded.value",
                new { p = webInvoicePrefix });
        });
    }

    public static bool IsEnabled(DbSession session)
        => Pg(session) is { } pg && pg.Run("to_regclass", () =>
        {
            // to_regclass yields null for a missing table instead of raising, so a master without
            // the feed reads as not enabled; the schema is quoted because the data schema name is
            // spliced into the lookup text.
            using var command = pg.Internal("SELECT to_regclass(@t) IS NOT NULL", ("t", PgCapture.Quote(pg.DataSchema) + ".sqlite_sync_feed"));
            return command.ExecuteScalar() is bool b && b;
        });

    /// <summary>The last committed seq — 0 on an empty feed; a fresh install, or one whose feed was truncated, starts there (T.7).</summary>
    public static long Head(DbSession session)
        => (long)(session.Scalar("SELECT seq FROM sqlite_sync_head WHERE id = 1") ?? 0L);

    /// <summary>The inbound cursor: the last relayed event this master has consumed, so already handled events are not applied
    /// again.</summary>
    public static long InboundSeq(DbSession session)
        => (long)(session.Scalar("SELECT inbound_seq FROM sqlite_sync_head WHERE id = 1") ?? 0L);

    /// <summary>
    /// GREATEST keeps the cursor from moving backwards, so a late or repeated call with a smaller
    /// seq changes nothing.
    /// </summary>
    internal static void SetInboundSeq(DbSession session, long seq)
        => session.Execute("UPDATE sqlite_sync_head SET inbound_seq = GREATEST(inbound_seq, @seq) WHERE id = 1",
            new { seq });

    /// <summary>
    /// The origin column is UNIQUE, so at most one entry matches a transaction id; null means that
    /// change set has not reached the feed yet.
    /// </summary>
    public static FeedEntry? FindOrigin(DbSession session, string txn)
    {
        var row = session.QuerySingleOrDefault("SELECT seq, entry FROM sqlite_sync_feed WHERE origin = @txn", new { txn });
        return row is null ? null : WithSeq(row.Long("seq", 0), row.TextOrEmpty("entry"));
    }

    /// <summary>Entries after <paramref name="after"/>, at most <paramref name="limit"/>, oldest first.</summary>
    public static IReadOnlyList<FeedEntry> Read(DbSession session, long after, int limit = 200)
        => session.Query("SELECT seq, entry FROM sqlite_sync_feed WHERE seq > @after ORDER BY seq LIMIT @limit", new { after, limit })
            .Select(r => WithSeq(r.Long("seq", 0), r.TextOrEmpty("entry"))).ToList();

    /// <summary>Wire form: each entry is the change-set formats 1/2 unchanged (<see cref="ChangeSet.ToJson"/> / the two-way line)
    /// wrapped with <c>seq</c>, <c>origin</c>, <c>status</c>, <c>at</c>, and <c>refusals</c> (server_master.md §2.2). Old clients
    /// ignore the wrapper fields and reject two-way entries the way they always rejected change-sets they cannot apply whole (§2.7).</summary>
    public static IReadOnlyList<string> ReadJson(DbSession session, long after, int limit = 200)
        => Read(session, after, limit).Select(e => e.ToJson()).ToList();

    /// <summary>
    /// The stored JSON is written with seq 0, so the real seq always comes from the column and is
    /// put back on each read.
    /// </summary>
    private static FeedEntry WithSeq(long seq, string json)
        => FeedEntry.Parse(json) with { Seq = seq };

    /// <summary>Appends an entry's JSON to the feed under the next seq; returns the committed seq. Private-by-convention seam:
    /// <see cref="MasterFeedSink"/> is the only caller, inside the same transaction as the master's apply.</summary>
    internal static long Append(DbSession session, FeedEntry entry)
    {
        // The head-row lock serializes writers, so feed rows commit in seq order.
        var seq = (long)session.Scalar("UPDATE sqlite_sync_head SET seq = seq + 1 WHERE id = 1 RETURNING seq")!;
        // The stored JSON carries seq 0, so the seq column is the only source of the entry's
        // number.
        var payload = entry with { Seq = 0 };
        session.Execute(
            "INSERT INTO sqlite_sync_feed (seq, writer, origin, status, tables, entry) VALUES (@seq, @writer, @origin, @status, @tables, @entry)",
            new
            {
                seq = seq, writer = entry.Writer, origin = entry.Origin, status = entry.Status,
                tables = string.Join(",", entry.Tables), entry = payload.ToJson()
            });
        // The notification is queued inside the same transaction, and PostgreSQL delivers it only
        // on commit, so listeners never hear of a seq that was rolled back.
        if (Pg(session) is { } pg)
        {
            // Format is schema:seq:writer:tables, e.g. "public:42:3:invoices,payments"; listeners
            // can filter by schema and writer without reading the feed.
            var payloadText = pg.DataSchema + ":" + seq.ToString(CultureInfo.InvariantCulture) + ":"
                + entry.Writer.ToString(CultureInfo.InvariantCulture) + ":" + string.Join(",", entry.Tables);
            // PostgreSQL refuses notify payloads of 8000 bytes or more; cutting at 7900 characters
            // keeps plain ASCII text under that limit, though the table list may end mid-name.
            if (payloadText.Length > 7900) payloadText = payloadText[..7900];
            pg.Run("pg_notify", () =>
            {
                using var command = pg.Internal("SELECT pg_notify(@c, @p)", ("c", Channel), ("p", payloadText));
                return command.ExecuteScalar()!;
            });
        }
        // The seq is only final once the caller's transaction commits; the head-row lock holds
        // other appenders back until then.
        return seq;
    }

    private static PgBackend? Pg(DbSession session) => session.Backend as PgBackend;
}
