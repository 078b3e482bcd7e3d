namespace QuavaRix.Data.Replication;

/// <summary>
/// The move's write-freeze, on the MAIN database — so no spoke ever writes while the
/// move runs. Stores its marker in <c>v2_sync_state</c>.
/// </summary>
public static class MoveFreeze
{
    /// <summary>The freeze marker — present means writes are off.</summary>
    public const string Key = "move.frozen";

    /// <summary>Why the partner says no.</summary>
    public const string Code = "shop.moving";

    /// <summary>What the register says.</summary>
    public const string Reason =
        "This shop is moving to QuavaRix Cloud. Nothing can be saved until the move finishes (it shows on the Move to QuavaRix Cloud screen).";

    /// <summary>The reason the freeze was set, or null when it is not frozen.</summary>
    public static string? Read(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // With no state table there can be no marker, so the shop reads as not frozen.
        return session.TableExists("v2_sync_state")
            ? session.Scalar("SELECT value FROM v2_sync_state WHERE key = @key", new { key = Key }) as string
            : null;
    }

    /// <summary>Freeze — and reload the cached reads, or the freeze sits behind them.</summary>
    public static void Set(AgroDatabase database, string? reason = null)
    {
        ArgumentNullException.ThrowIfNull(database);
        // The marker itself is written through the frozen-write path, since a freeze may already
        // be on.
        database.WriteWhileFrozen(s =>
        {
            MoveRecord.Put(s, Key, reason ?? Reason);
            // The reload runs inside the write, so the cached freeze state changes together with
            // the marker.
            database.ReloadFreeze();
            return true;
        });
    }

    /// <summary>Lift the freeze — and reload the cached reads.</summary>
    public static void Lift(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        database.WriteWhileFrozen(s =>
        {
            // A missing table means there is no marker to delete, but the cached state is still
            // reloaded.
            if (s.TableExists("v2_sync_state"))
            {
                s.Execute("DELETE FROM v2_sync_state WHERE key = @key", new { key = Key });
            }

            database.ReloadFreeze();
            return true;
        });
    }
}
