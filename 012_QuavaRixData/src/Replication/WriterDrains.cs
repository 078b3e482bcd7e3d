using QuavaRix.Core;

namespace QuavaRix.Data.Replication;

/// <summary>The writer drains: a writer that a branch move or a renumber flow retires gets a row here, from the
/// instant it retires until its drain is finished.</summary>
public static class WriterDrains
{
    public const string Table = "sqlite_writer_drains";

    public const string Freed = "freed";

    public const string Moved = "moved";

    private const string Ddl =
        "CREATE TABLE IF NOT EXISTS sqlite_writer_drains (\r\n" +
        "  writer bigint NOT NULL PRIMARY KEY,\r\n" +
        "  reason text NOT NULL,\r\n" +
        "  moved_to bigint,\r\n" +
        "  retired_at text NOT NULL,\r\n" +
        "  drained_at text\r\n" +
        ")";

    /// <summary>The writer at <paramref name="writer"/> retires at once (a renumber flow is starting).</summary>
    public static void Start(DbSession session, long writer, string reason, long? movedTo)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The table is created on first use, so Find and All treat a missing table as "no drains"
        // rather than failing.
        session.Execute(Ddl);
        // A second Start for the same writer keeps the first row: the original reason, target and
        // retire time stand, and a finished drain is not reopened.
        session.Execute(
            "INSERT INTO sqlite_writer_drains (writer, reason, moved_to, retired_at, drained_at) " +
            "VALUES (@writer, @reason, @movedTo, @now, NULL) ON CONFLICT (writer) DO NOTHING",
            new { writer, reason, movedTo, now = LegacyDates.ToIso(session.Database.Clock.LocalNow) });
    }

    /// <summary>The renumber finished: the drain ends (the row is kept).</summary>
    public static Drain? Finish(DbSession session, long writer)
    {
        ArgumentNullException.ThrowIfNull(session);
        var current = Find(session, writer);
        if (current is null)
        {
            // Null when the writer never started a drain (or the table does not exist yet).
            return null;
        }

        // Only an open drain is stamped, so a repeated Finish keeps the first drained_at.
        if (current.Open)
        {
            session.Execute(
                "UPDATE sqlite_writer_drains SET drained_at = @now WHERE writer = @writer",
                new { writer, now = LegacyDates.ToIso(session.Database.Clock.LocalNow) });
        }

        // Read back so the caller sees the row as stored, including a drained_at set by an earlier
        // call.
        return Find(session, writer);
    }

    public static Drain? Find(DbSession session, long writer)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!session.TableExists(Table))
        {
            return null;
        }

        var row = session.QuerySingleOrDefault(
            "SELECT * FROM sqlite_writer_drains WHERE writer = @writer", new { writer });
        return row is null
            ? null
            : new Drain(
                row.Long("writer"),
                row.TextOrEmpty("reason"),
                row.NullableLong("moved_to"),
                row.TextOrEmpty("retired_at"),
                row.Text("drained_at"));
    }

    public static IReadOnlyList<Drain> All(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return session.TableExists(Table)
            ? session.Query("SELECT * FROM sqlite_writer_drains ORDER BY writer")
                .Select(r => new Drain(
                    r.Long("writer"),
                    r.TextOrEmpty("reason"),
                    r.NullableLong("moved_to"),
                    r.TextOrEmpty("retired_at"),
                    r.Text("drained_at")))
                .ToList()
            : new List<Drain>();
    }

    /// <summary>Whether the writer has a drain that has not finished yet.</summary>
    public static bool MaySend(DbSession session, long writer)
    {
        var drain = Find(session, writer);
        // True only while a drain row exists and drained_at is still null; a finished or absent
        // drain gives false.
        return drain is not null && drain.Open;
    }

    /// <summary>
    /// RetiredAt and DrainedAt are kept as the ISO text written by LegacyDates, not parsed.
    /// </summary>
    public sealed record Drain(
        long Writer,
        string Reason,
        long? MovedTo,
        string RetiredAt,
        string? DrainedAt)
    {
        /// <summary>Whether the drain has not finished.</summary>
        public bool Open => DrainedAt is null;
    }
}
