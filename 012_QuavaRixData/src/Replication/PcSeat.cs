using QuavaRix.Data.Branches;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>
/// What one PC's seat is in this shop's day, read from its own database:
/// everything the "Set up this PC" screen and the write gate need in one go.
/// 
/// A PC has exactly one seat — the one the main counter last handed it — so
/// there is no roster here, only this PC's answer and, when it is refused, the
/// seat on the same device that can be switched to.
/// </summary>
public sealed record PcSeatInfo(
    SeatState State,
    long? Writer,
    long? Branch,
    WriterInfo? Next)
{
    // Nothing paired, nothing to show: a Branch machine's database before the
    // owner sets it up, a full offline install, or a shop no longer two-way —
    // the whole "Set up this PC" page is skipped on these.
    public static PcSeatInfo NoSeat { get; } = new(SeatState.None, null, null, null);
}

/// <summary>The one place a PC's seat is answered and taken, on either side:
/// read from the writer marker plus the registry. While a PC is two-way and
/// its seat is gone, commands and sales are refused. A seat held elsewhere
/// is switchable; a removed one waits for its owner.</summary>
public static class PcSeat
{
    /// <summary>The key of the lock that freezes this PC.</summary>
    public const string LockedKey = "pc.seat.locked";

    /// <summary>This PC's seat, as its own marker and directory say it is.</summary>
    public static PcSeatInfo Read(DbSession session, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Any of these three means the PC is not paired for two-way work: sync off, no writer
        // marker yet, or no writer registry table. The page and the gate then treat it as having
        // no seat.
        if (!TwoWayState.IsOn(session) || WriterBlocks.Writer(session) is not { } writer
            || !session.TableExists("v2_writers"))
            return PcSeatInfo.NoSeat;

        // The registry is read once and searched in memory for both this PC's writer and the
        // replacement seat.
        WriterRegistry registry = WriterRegistry.Read(session);
        WriterInfo? mine = registry.Find(writer);

        // Still my seat: unknown to the registry or not retired.
        if (mine == null || !mine.Retired)
            return new PcSeatInfo(SeatState.Seated, writer, mine?.Branch, null);

        // The seat is gone: offer the newest live pc seat of this same device.
        string? device = deviceId ?? mine.DeviceId;
        // A null deviceId falls back to the device recorded on the retired seat. With no device
        // known at all, no replacement is offered and the state is NotSeated.
        WriterInfo? next = device == null ? null : registry.All
            .Where(w => w.Kind == "pc" && !w.Retired
                && w.Writer != writer && string.Equals(w.DeviceId, device, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(w => w.Writer).FirstOrDefault();
        // Removed means a live seat exists to switch to, and NotSeated means none does. The old
        // writer and branch are kept either way so the screen can show what was lost.
        return new PcSeatInfo(
            next == null ? SeatState.NotSeated : SeatState.Removed,
            writer, mine.Branch, next);
    }

    /// <summary>True when this PC is frozen.</summary>
    public static bool Locked(DbSession session) =>
        session.TableExists("v2_sync_state")
        && session.Scalar("SELECT value FROM v2_sync_state WHERE key = @key", new { key = LockedKey }) as string == "1";

    /// <summary>Why `writer` may no longer save, or null when it may: this PC
    /// is frozen, or the seat is a removed one still sending its last
    /// changes.</summary>
    public static string? RetiredRefusal(DbSession session, long writer)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The going-back plan is read before the lock check because a frozen PC shows a different
        // message when the shop is returning to offline.
        GoingBackPlan? back = GoingBack.Read(session);
        if (Locked(session))
        {
            // Two reasons wear the same frozen mark.
            if (back != null)
                return GoingBack.RoleHere(session) == GoingBackRole.Till
                     ? "This shop went back to QuavaRix Offline. This PC now works as a till of the main counter: open \"Set up this PC\" and pair it."
                     : "This branch stopped when the shop went back to QuavaRix Offline. Its data stays on this PC to read.";
            return "This PC no longer has a seat in the shop's QuavaRix Cloud plan. The owner or an Admin can sign it in again.";
        }
        // A writer with no registry row, or one whose retired_at is empty, may still save. Only a
        // retired row that is not yet frozen refuses with the "sending last changes" text.
        if (!session.TableExists("v2_writers") ||
            session.QuerySingleOrDefault(
                "SELECT retired_at FROM v2_writers WHERE writer = @writer", new { writer })
                is not { } row || row.Text("retired_at") == null)
            return null;
        return back == null
            ? "This PC's seat was freed or moved in QuavaRix Cloud. It is sending its last changes to the cloud; nothing new can be saved here until that is done."
            : "This shop is going back to QuavaRix Offline. This PC is sending its last changes to the cloud; nothing new can be saved here.";
    }

    /// <summary>True when the PC's own outbox and unanswered changes are both
    /// empty: it holds nothing anyone else must be asked to send. The move
    /// insists on it first, so nothing the old seat wrote is left behind.</summary>
    public static bool Drained(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // pending and retry rows both count as unsent. A row in any other status does not hold the
        // move back.
        bool pending = session.TableExists("v2_sync_outbox")
            && session.Scalar("SELECT 1 FROM v2_sync_outbox WHERE status IN ('pending', 'retry') LIMIT 1", null) != null;
        // A change counts as unanswered until the master has given it a matched_seq.
        bool unanswered = session.TableExists("v2_sync_changes")
            && session.Scalar("SELECT 1 FROM v2_sync_changes WHERE matched_seq IS NULL LIMIT 1", null) != null;
        // Credentials follow the same rule: a move must not leave the old
        // seat's PIN changes behind.
        bool credentials = session.TableExists("v2_credential_outbox")
            && session.Scalar("SELECT 1 FROM v2_credential_outbox LIMIT 1", null) != null;
        // A missing table counts as empty, so a PC that never created these tables is drained.
        return !pending && !unanswered && !credentials;
    }

    /// <summary>Freezes this PC and reloads its capture mode once committed.</summary>
    public static void Lock(AgroDatabase pc)
    {
        ArgumentNullException.ThrowIfNull(pc);
        // This write is uncaptured so the lock flag itself never enters the outbox as a shop
        // change.
        pc.WriteUncaptured(s =>
        {
            TwoWayState.Set(s, PcSeat.LockedKey, "1");
            // The capture mode is reloaded only after commit, so a rolled-back lock leaves capture
            // as it was.
            s.AfterCommit(pc.ReloadCaptureMode);
            return true;
        });
    }

    /// <summary>Moves this PC to another of its seats; refuses until this PC
    /// holds no unsent data.</summary>
    public static void SwitchWriter(AgroDatabase pc, WriterInfo next)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentNullException.ThrowIfNull(next);
        pc.WriteUncaptured(s =>
        {
            // The drain check runs inside the same write, so nothing can be queued between the
            // check and the writer change.
            if (!Drained(s))
                throw new InvalidOperationException("This PC still has changes for the cloud; it moves once they are answered.");
            // The writer marker, invoice prefix and home branch change in the
            // same transaction.
            WriterBlocks.Prepare(s);
            var pg = (PgBackend)s.Backend;
            // The marker table is emptied before the insert, so it holds exactly one row, the new
            // writer.
            pg.Run("sqlite_writer", () =>
            {
                using var device = pg.Internal(
                    $"DELETE FROM {PgCapture.Quote(pg.DataSchema)}.sqlite_writer; INSERT INTO {PgCapture.Quote(pg.DataSchema)}.sqlite_writer (writer) VALUES (@w)",
                    ("w", (object)next.Writer));
                return device.ExecuteNonQuery();
            });
            string? prefix = next.InvoicePrefix;
            // A null or empty prefix leaves the existing invoice_prefix in place rather than
            // clearing it.
            if (prefix is { Length: > 0 })
                s.Execute(
                    "INSERT INTO settings (key, value) VALUES ('invoice_prefix', @p) "
                    + "ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                    new { p = prefix });
            // The invariant culture keeps the branch id digits-only, for example "12", whatever
            // the locale.
            TwoWayState.Set(s, "pc.branch", next.Branch.ToString(System.Globalization.CultureInfo.InvariantCulture));
            s.AfterCommit(pc.ReloadCaptureMode);
            return true;
        });
        // The home branch follows the new seat.
        BranchContext.SetHome(pc, next.Branch);
    }

    /// <summary>Opens this PC for writing again.</summary>
    internal static void Unlock(DbSession session) => TwoWayState.Set(session, LockedKey, null);
}
