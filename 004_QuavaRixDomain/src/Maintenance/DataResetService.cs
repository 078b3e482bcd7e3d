using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Stock;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Domain.Maintenance;

/// <summary>
/// Clears the shop and puts it back to a usable state.
/// 
/// <para>
/// <b>Everything is verified before anything is removed.</b> The account must
/// hold <see cref="AppAction.ManageSettings"/>, the day's permission code must
/// match, the typed shop name must match, and a safety backup must have been
/// written. Only then is the chosen <see cref="ResetScope"/> cleared and its
/// defaults restored, in one write.
/// </para>
/// 
/// <para>
/// <c>VACUUM</c> afterwards is best-effort: when it cannot run, the space is
/// simply not reclaimed.
/// </para>
/// </summary>
public sealed class DataResetService
{
    private readonly AgroDatabase database;
    private readonly IWipeCodeAuthority codes;
    private readonly IResetSafetyBackup backup;
    private readonly IMachineIdentityReset machine;

    public DataResetService(AgroDatabase database, IWipeCodeAuthority codes, IResetSafetyBackup backup, IMachineIdentityReset machine)
    {
        this.database = database;
        this.codes = codes;
        this.backup = backup;
        this.machine = machine;
    }

    /// <summary>What this shop would lose — shown before the flow asks anything.</summary>
    public ResetPreview Preview() => database.Read<ResetPreview>(DataReset.Preview);

    public string ShopName() => database.Read<string>(DataReset.ShopName);

    public string RequestCode() => codes.RequestCode();

    public bool VerifyCode(string? entered) => codes.Verify(entered);

    /// <summary>
    /// Clears the shop. Throws a <see cref="DomainException"/> naming exactly
    /// what is wrong — wrong code, wrong shop name, a failed backup, no
    /// permission — and removes nothing when it does.
    /// </summary>
    public ResetOutcome Run(UserAccount actor, Permissions permissions, ResetScope scope, string? authorisationCode, string? typedShopName)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(permissions);

        if (!permissions.Can(actor, AppAction.ManageSettings))
        {
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.ManageSettings));
        }

        if (!codes.Verify(authorisationCode))
        {
            throw new DomainException("wipe_code_invalid", DataResetMessages.CodeNotRight, "code");
        }

        string shopName = ShopName();
        if (!DataReset.ShopNameMatches(typedShopName, shopName))
        {
            throw new DomainException("confirmation_mismatch", DataResetMessages.TypeShopName(shopName), "shop_name");
        }

        string backupPath;
        try
        {
            // A null path counts as a failed backup; the DomainException built here is rethrown
            // unchanged by the first catch rather than rewrapped.
            backupPath = backup.CreateBackup() ?? throw new DomainException("backup_failed", DataResetMessages.BackupFailed("No backup file was written. The details are in agripos_errors.log."));
        }
        catch (DomainException)
        {
            // Passes backup failures already phrased for the user straight through, so their
            // message is not nested inside another "could not save" sentence.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            throw new DomainException("backup_failed", DataResetMessages.BackupFailed(ex.Message));
        }

        IReadOnlyList<ClearedTable> cleared;
        try
        {
            // Clearing, reseeding and the audit and outbox rows share one write, so the v2 record
            // describes exactly what this write removed and restored.
            cleared = database.Write(s =>
            {
                // Defaults are restored after clearing so the reseeded rows are not counted or
                // removed as cleared rows.
                IReadOnlyList<ClearedTable> c = DataReset.Clear(s, scope);
                DataReset.Reseeded reseeded = DataReset.RestoreDefaults(s, scope);
                RecordV2(s, actor, scope, c, reseeded, backupPath);
                return c;
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The message carries the backup path, because the failure can come after the backup
            // file exists.
            throw new DataResetFailedException(DataResetMessages.ResetDidNotFinish(backupPath, ex.Message), ex);
        }

        // Runs outside the write: VACUUM needs its own connection, and by now the reset has
        // committed.
        Vacuum();

        // Identity is cleared only after the data is committed, so a failure here still reports
        // the backup path and leaves the data reset in place.
        if (scope == ResetScope.FactoryReset)
        {
            try { machine.ClearMachineIdentity(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                throw new DataResetFailedException(DataResetMessages.ResetDidNotFinish(backupPath, ex.Message), ex);
            }
        }

        // Counts are the rows each table held when cleared, so reseeded defaults are not
        // subtracted.
        int removed = cleared.Sum(t => t.Rows);
        return new ResetOutcome(scope, removed, backupPath, cleared, DataResetMessages.Cleared(scope, removed));
    }

    /// <summary>
    /// Reclaims the freed space through a separate connection opened under
    /// <c>Exclusive</c>. SQLite-only and best-effort: a refusal is ignored.
    /// </summary>
    private void Vacuum()
    {
        // VACUUM is SQLite syntax; other engines are skipped and no space is reclaimed.
        if (database.Engine != DbEngineKind.Sqlite)
        {
            return;
        }

        try
        {
            database.Exclusive(() =>
            {
                using SqliteConnection connection = database.Open();
                using SqliteCommand command = connection.CreateCommand();
                command.CommandText = "VACUUM";
                command.ExecuteNonQuery();
                return true;
            });
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or IOException)
        {
            // Not reclaiming the space is harmless next to everything above.
        }
    }

    /// <summary>
    /// Keeps the v2 store in step with the reset: drops the identity sequences
    /// of every cleared table, forgets stored credentials on a factory reset,
    /// and writes an audit row and an outbox event describing what was cleared
    /// and what was reseeded.
    /// </summary>
    private static void RecordV2(
        DbSession s,
        UserAccount actor,
        ResetScope scope,
        IReadOnlyList<ClearedTable> cleared,
        DataReset.Reseeded reseeded,
        string backupPath)
    {
        // Without the v2 identity table no audit row or outbox event is written at all.
        if (!DataReset.TableExists(s, "v2_identity_space"))
        {
            return;
        }

        bool hasRanges = DataReset.TableExists(s, "v2_identity_range");

        foreach (ClearedTable table in cleared)
        {
            // Dropping the identity entries of each cleared table lets new rows get fresh
            // identities instead of carrying on from the old data.
            s.Execute("DELETE FROM v2_identity_space WHERE entity = @entity", new { entity = table.Table });
            if (hasRanges)
            {
                s.Execute("DELETE FROM v2_identity_range WHERE entity = @entity", new { entity = table.Table });
            }
        }

        // Credentials are removed only on a factory reset, since the other scopes keep the users.
        if (scope == ResetScope.FactoryReset && DataReset.TableExists(s, "v2_user_credentials"))
        {
            s.Execute("DELETE FROM v2_user_credentials");
        }

        string now = LegacyDates.ToIso(s.Database.Clock.LocalNow);

        Dictionary<string, object?>? admin = null;
        if (reseeded.AdminRestored)
        {
            // Reads user id 1 back after reseeding so the event carries the restored admin as
            // stored, including its uuid.
            DbRow? row = s.QuerySingleOrDefault(
                "SELECT id, name, username, role, is_active, created_at FROM users WHERE id = 1");

            if (row is not null)
            {
                admin = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["id"] = row.Long("id"),
                    ["name"] = row.Text("name"),
                    ["username"] = row.Text("username"),
                    ["role"] = row.Text("role"),
                    ["is_active"] = row.Long("is_active"),
                    ["created_at"] = row.Text("created_at"),
                    ["uuid"] = RowIdentity.For(s, "users", 1),
                };
            }
        }

        var categories = reseeded.CategoriesRestored
            .Select(id => RowPayload.Snapshot(s, "categories", id))
            .ToList();

        // Settings are listed only on a factory reset; the other scopes send an empty list.
        var settings = scope == ResetScope.FactoryReset && DataReset.TableExists(s, "settings")
            ? s.Query("SELECT key, value FROM settings ORDER BY key")
                .Select(r => new { key = r.Text("key"), value = r.Text("value") })
                .Cast<object?>()
                .ToList()
            : new List<object?>();

        // The outbox gets the full payload with only the backup file name, while the audit row
        // keeps the full backup path and a shorter summary.
        var payload = new
        {
            scope = MaintenanceEvents.ScopeName(scope),
            removed = cleared.Sum(t => t.Rows),
            tables = cleared.Select(t => new { t.Table, t.Rows }).ToList(),
            keepsCategories = scope == ResetScope.TransactionsOnly,
            keepsSettings = scope == ResetScope.TransactionsOnly,
            keepsStockOpening = scope != ResetScope.FactoryReset,
            reseeded = new { admin, categories, settings },
            backup = Path.GetFileName(backupPath),
            by = new { actor.Id, actor.Username },
            at = now,
        };

        s.Execute(
            """
            INSERT INTO v2_audit (at, user_id, action, subject, data)
                 VALUES (@now, @userId, @action, @subject, @data)
            """,
            new
            {
                now,
                userId = actor.Id,
                action = MaintenanceEvents.DataResetEvent,
                subject = MaintenanceEvents.ScopeName(scope),
                data = System.Text.Json.JsonSerializer.Serialize(new { payload.removed, payload.tables, backup = backupPath }, Outbox.Json),
            });

        // The event id comes from the clock's Now, while the timestamps use LocalNow.
        Outbox.Append(s, MaintenanceEvents.DataResetEvent, MaintenanceEvents.Aggregate, Ids.New(s.Database.Clock.Now), payload);
    }
}

/// <summary>
/// Carries the underlying exception as Cause, kept apart from the user-facing message.
/// </summary>
public sealed class DataResetFailedException(string message, Exception cause) : DomainException("reset_failed", message)
{
    public Exception Cause { get; } = cause;
}

public static class MaintenanceEvents
{
    public const string DataResetEvent = "data.reset";
    public const string Aggregate = "data_reset";

    /// <summary>
    /// Any scope other than the two named ones maps to factory_reset, so a new enum value would be
    /// recorded as a factory reset.
    /// </summary>
    public static string ScopeName(ResetScope scope) => scope switch
    {
        ResetScope.TransactionsOnly => "transactions_only",
        ResetScope.Everything => "everything",
        _ => "factory_reset",
    };
}
