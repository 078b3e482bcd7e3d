using System.Globalization;
using System.Text.Json;
using QuavaRix.Core;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The shop going back to QuavaRix Offline: which writer is the main counter, which branch stays, and when it started and finished.
/// </summary>
public sealed record GoingBackPlan(long MainWriter, long Branch, string StartedAt, string? FinishedAt)
{
    public bool Finished => FinishedAt is not null;
}

/// <summary>Leaving QuavaRix Cloud, when all that is left is done.</summary>
public static class GoingBack
{
    public const string SettingKey = "cloud_going_back";
    public const string DrainReason = "offline";

    /// <summary>The marker this PC keeps that it has left.</summary>
    public const string LeftKey = "offline.back_at";

    public const string StoppedText = "This branch stopped when the shop went back to QuavaRix Offline. Its data stays on this PC to read.";

    public const string TillText = "This shop went back to QuavaRix Offline. This PC now works as a till of the main counter: open \"Set up this PC\" and pair it.";

    public const string SendingText = "This shop is going back to QuavaRix Offline. This PC is sending its last changes to the cloud; nothing new can be saved here.";

    public static GoingBackPlan? Read(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // No settings table, no row, or an empty value all read as no plan.
        string? text = session.TableExists("settings") ? session.Scalar("SELECT value FROM settings WHERE key = @key", new { key = SettingKey }) as string : null;
        if (string.IsNullOrEmpty(text)) return null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            return new GoingBackPlan(
                root.GetProperty("main_writer").GetInt64(),
                root.GetProperty("branch").GetInt64(),
                root.TryGetProperty("started_at", out JsonElement started) ? started.GetString() ?? string.Empty : string.Empty,
                root.TryGetProperty("finished_at", out JsonElement finished) && finished.ValueKind == JsonValueKind.String ? finished.GetString() : null);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    public static string Json(GoingBackPlan plan) => JsonSerializer.Serialize(new { main_writer = plan.MainWriter, branch = plan.Branch, started_at = plan.StartedAt, finished_at = plan.FinishedAt });

    /// <summary>What a PC's seat is in this shop that went back.</summary>
    public static GoingBackRole RoleOf(GoingBackPlan? plan, long writer, long branch)
    {
        if (plan is null) return GoingBackRole.None;
        // The main writer is checked first, so it is Main even when its branch is the one that
        // stays.
        if (writer == plan.MainWriter) return GoingBackRole.Main;
        // Every other PC is a Till when in the staying branch and Stopped otherwise.
        return branch == plan.Branch ? GoingBackRole.Till : GoingBackRole.Stopped;
    }

    /// <summary>What this PC's seat is now.</summary>
    public static GoingBackRole RoleHere(DbSession session)
    {
        GoingBackPlan? plan = Read(session);
        if (plan is null) return GoingBackRole.None;
        long? value = WriterBlocks.Writer(session);
        // A PC without a writer has no seat, so it has no role even when a plan exists.
        if (value is null) return GoingBackRole.None;
        long writer = value.Value;
        long branch = session.TableExists("v2_writers")
            ? session.Scalar("SELECT branch_id FROM v2_writers WHERE writer = @writer", new { writer }) as long? ?? 1L
            : 1L;
        return RoleOf(plan, writer, branch);
    }

    /// <summary>Whether this shop has already gone back, as far as this PC knows.</summary>
    public static bool Left(DbSession session) => session.TableExists("v2_sync_state")
        && session.Scalar("SELECT value FROM v2_sync_state WHERE key = @key", new { key = LeftKey }) is string;

    /// <summary>
    /// This PC leaving the cloud: the two-way state, the local sync switch, the pending download and the seat lock
    /// are let go, the branch is set as this PC's home, and the time it left is recorded.
    /// </summary>
    public static void LeaveCloud(AgroDatabase pc, GoingBackPlan plan)
    {
        ArgumentNullException.ThrowIfNull(pc);
        ArgumentNullException.ThrowIfNull(plan);
        pc.WriteUncaptured(session =>
        {
            // Leaving waits until this PC's changes to the cloud are answered, so none are lost
            // when the switch goes off.
            if (!PcSeat.Drained(session))
                throw new InvalidOperationException("This PC still has changes for the cloud; it goes back to Offline once they are answered.");
            TwoWayState.Set(session, "sync.two_way", null);
            TwoWayState.Set(session, "sync.local_enabled", "0");
            TwoWayState.Set(session, "sync.two_way.needs_download", null);
            TwoWayState.Set(session, "pc.seat.locked", null);
            TwoWayState.Set(session, "pc.branch", plan.Branch.ToString(CultureInfo.InvariantCulture));
            // This sets the marker that Left reads afterwards.
            TwoWayState.Set(session, LeftKey, LegacyDates.ToIso(session.Database.Clock.LocalNow));
            // Capture mode is reloaded only after commit, so it sees the settings just written.
            session.AfterCommit(pc.ReloadCaptureMode);
            return true;
        });
        // The home branch is set outside the transaction above, after it has committed.
        Branches.BranchContext.SetHome(pc, plan.Branch);
    }
}
