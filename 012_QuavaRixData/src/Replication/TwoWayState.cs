using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Data.Replication;

/// <summary>The device-side pointers for two-way sync, stored in
/// <c>v2_sync_state</c> (§5.1).</summary>
public static class TwoWayState
{
    public const string Key = "sync.two_way";
    public const string FeedCursorKey = "sync.feed.cursor";
    public const string FeedAppliedAtKey = "sync.feed.applied_at";

    /// <summary>Non-null holds the reason the device must reset its copy (§5.5).</summary>
    public const string NeedsDownloadKey = "sync.two_way.needs_download";

    /// <summary>
    /// Checked for the table first, so a device that never joined reads as off instead of failing
    /// the query. Only the exact text "1" counts as on.
    /// </summary>
    public static bool IsOn(DbSession session)
        => session.TableExists("v2_sync_state")
            && session.Scalar("SELECT value FROM v2_sync_state WHERE key = @key",
                new { key = Key }) is "1";

    /// <summary>
    /// A missing, signed or unparsable cursor reads as 0, which is the start of the feed.
    /// </summary>
    public static long FeedCursor(DbSession session)
        => session.Scalar("SELECT value FROM v2_sync_state WHERE key = @key",
               new { key = FeedCursorKey }) is string s
           && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var v)
                ? v : 0L;

    public static string? NeedsDownload(DbSession session)
        => session.Scalar("SELECT value FROM v2_sync_state WHERE key = @key",
            new { key = NeedsDownloadKey }) as string;

    /// <summary>
    /// A null value deletes the key rather than storing NULL, so a missing row and a null value
    /// read back the same way.
    /// </summary>
    internal static void Set(DbSession session, string key, string? value)
    {
        if (value is null)
        {
            session.Execute("DELETE FROM v2_sync_state WHERE key = @key", new { key });
        }
        else
        {
            session.Execute(
                "INSERT INTO v2_sync_state (key, value) VALUES (@key, @value) " +
                "ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                new { key, value });
        }
    }

    internal static void SetCursor(DbSession session, long cursor)
        => Set(session, FeedCursorKey, cursor.ToString(CultureInfo.InvariantCulture));

    /// <summary>Ask the next round for a download (plan §5.5). No-op unless
    /// two-way sync is on. Returns whether the request was recorded.</summary>
    public static bool RequestDownload(AgroDatabase database, string reason)
    {
        ArgumentNullException.ThrowIfNull(database);
        // The check and the write share one write session, so two-way sync cannot be switched off
        // between them.
        return database.Write(session =>
        {
            if (!IsOn(session))
            {
                return false;
            }

            Set(session, NeedsDownloadKey, reason);
            return true;
        });
    }

    /// <summary>Join this device to two-way sync: the two-way schema is ensured,
    /// the database takes the given writer, and the flag, cursor and optional
    /// invoice prefix are stored — all in one write.</summary>
    public static void Join(AgroDatabase database, long writer, long cursor,
        string? invoicePrefix = null)
    {
        Join(database, writer, cursor, invoicePrefix, false);
    }

    /// <summary>Join as a signed-in seat of an already-synced shop
    /// (§7.4): a different live writer must have sent all its changes
    /// first; then the seat is replaced, unlocked and a download is
    /// requested.</summary>
    public static void JoinSeat(AgroDatabase database, long writer,
        string invoicePrefix)
    {
        Join(database, writer, 0L, invoicePrefix, seat: true);
    }

    private static void Join(AgroDatabase database, long writer, long cursor,
        string? invoicePrefix, bool seat)
    {
        ArgumentNullException.ThrowIfNull(database);
        // Everything below runs in one uncaptured write. Capture is off, so joining itself does
        // not produce changes to send.
        database.WriteUncaptured(session =>
        {
            TwoWaySchema.Ensure(session);
            TwoWaySchema.RecordCompat(session);
            // This check runs before WriterBlocks.Join replaces the seat. Taking over a live
            // writer's block while it still holds unsent changes would leave those changes under a
            // writer that is no longer this database's.
            if (seat && WriterBlocks.Writer(session) is { } live && live != writer
                && !PcSeat.Drained(session))
            {
                throw new InvalidOperationException(
                    "This PC still holds changes it has not sent to the cloud; " +
                    "they are sent first.");
            }

            // For a seat, replace is true and skips the different-writer refusal, since the drain
            // check above has already guarded that case.
            WriterBlocks.Join(session, writer, replace: seat);
            if (seat)
            {
                PcSeat.Unlock(session);
                Set(session, NeedsDownloadKey, "signed in to the shop");
            }

            V2Schema.EnsureDrawerDays(session);
            Set(session, Key, "1");
            Set(session, "sync.local_enabled", "1");
            // A seat always joins at cursor 0, so the download it requests starts from the
            // beginning of the feed.
            SetCursor(session, cursor);
            if (invoicePrefix is not null)
            {
                session.Execute(
                    "INSERT INTO settings (key, value) VALUES ('invoice_prefix', @p) " +
                    "ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                    new { p = invoicePrefix });
            }

            // Rebuild the hook list after commit: joining is what turns the
            // two-way replication flags on, so the capture hooks must pick
            // them up for this process.
            session.AfterCommit(database.ReloadCaptureMode);
            return true;
        });
    }
}
