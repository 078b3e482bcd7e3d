using QuavaRix.Data;
using QuavaRix.Data.Mirror;

namespace QuavaRix.Sync;

/// <summary>
/// The local switch for capturing this device's edits, kept in the sync state.
/// </summary>
public static class SyncSwitch
{
    public const string Key = "sync.local_enabled";

    public static bool IsOn(AgroDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Read(s => SyncState.Get(s, Key) == "1");
    }

    /// <summary>
    /// Turn capture on or off. Always writes the row: turning it off abandons any snapshot that is
    /// queued or half-uploaded.
    /// </summary>
    public static void Set(AgroDatabase db, bool on)
    {
        ArgumentNullException.ThrowIfNull(db);
        db.Write(s => Set(db, s, on));
    }

    private static void Set(AgroDatabase db, DbSession s, bool on)
    {
        // Read before writing so a snapshot is only requested on a real off-to-on change; setting
        // on twice does not queue a second one.
        var wasOn = SyncState.Get(s, Key) == "1";
        // Off is stored as no row, and IsOn treats anything other than "1" as off.
        SyncState.Set(s, Key, on ? "1" : null);

        if (on && !wasOn)
        {
            // A mirror that was refused before is worth trying once more: the cause may be fixed.
            SyncState.Delete(s, SyncState.MirrorRefused);
            MirrorState.RequireSnapshot(s, "switched_on");
        }
        else if (!on)
        {
            MirrorSnapshots.Abandon(s);
        }

        // After commit, so the capture setting only changes once the state change is stored.
        s.AfterCommit(() => db.SetCaptureChanges(on));
    }

    /// <summary>
    /// Turn capture on or off because the administrator said so. Turning it off records that it was
    /// deliberate, so the plan cannot turn it back on: only turning it on here does that.
    /// </summary>
    public static void SetByOwner(AgroDatabase db, bool on)
    {
        ArgumentNullException.ThrowIfNull(db);
        db.Write(s =>
        {
            Set(db, s, on);
            // Written in the same transaction as the switch, so the owner flag and the switch
            // cannot disagree after a failure.
            SyncState.Set(s, OwnerOffKey, on ? null : "1");
        });
    }

    public const string OwnerOffKey = "sync.local_owner_off";

    /// <summary>
    /// May the hub's plan turn capture on? No, when it is already on, when the administrator turned it
    /// off, or when the mirror was refused.
    /// </summary>
    public static bool MayTurnOnForPlan(DbSession s)
    {
        ArgumentNullException.ThrowIfNull(s);
        return SyncState.Get(s, Key) != "1"
            && SyncState.Get(s, OwnerOffKey) != "1"
            && SyncState.Get(s, SyncState.MirrorRefused) is null;
    }

    /// <summary>The plan said this device may keep sync on. This turns capture on, unless that is not allowed.</summary>
    public static bool TurnOnForPlan(AgroDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Write(s =>
        {
            // Checked inside the write so the decision and the change share one transaction.
            if (!MayTurnOnForPlan(s)) return false;
            Set(db, s, true);
            return true;
        });
    }

    /// <summary>
    /// The hub will not carry another snapshot. Stop capturing, abandon the snapshot and record the
    /// problem for the administrator.
    /// </summary>
    internal static void TurnOffRefused(DbSession s, SyncProblem problem)
    {
        // Clears the key directly rather than through Set, so no snapshot is requested and
        // MirrorRefused stays set, which keeps MayTurnOnForPlan false until capture is turned on
        // here again.
        SyncState.Set(s, Key, null);
        MirrorSnapshots.Abandon(s);
        SyncState.SetProblem(s, SyncState.MirrorRefused, problem);
        // Taken before AfterCommit so the callback does not need the session once it has ended.
        var db = s.Database;
        s.AfterCommit(() => db.SetCaptureChanges(false));
    }
}
