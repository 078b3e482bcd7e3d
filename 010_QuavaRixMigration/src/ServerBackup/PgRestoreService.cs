using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Domain.Access;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Migration.ServerBackup;

/// <summary>
/// Makes a .quavarix, or the zip of a SQLite shop, the shop's data again.  The backup is restored into a new
/// database beside the shop and proved there first; only then is it swapped in.  The shop as it stood is
/// dumped before the swap, and the replaced database is kept under its own name.
/// </summary>
public sealed class PgRestoreService : IBackupRestore
{
    private readonly AgroDatabase _database;
    private readonly BackupFolders _folders;
    private readonly IClock _clock;
    private readonly PgTools _tools;
    private readonly string _appVersion;
    private readonly LegacyLineage _lineage;
    private readonly BackupLogs _logs;

    public PgRestoreService(AgroDatabase database, BackupFolders folders, IClock clock, PgTools tools, string appVersion,
        LegacyLineage lineage = default)
    {
        _database = database;
        _folders = folders;
        _clock = clock;
        _tools = tools;
        _appVersion = appVersion;
        _lineage = lineage;
        _logs = new BackupLogs(_folders, _clock);
        SafetyDump = true;
    }

    /// <summary>Raised when the shop's data on the server has been replaced.</summary>
    public event EventHandler? Restored;

    /// <summary>Passed on to <see cref="PgShopReplacer.NameFor"/>.</summary>
    public Func<string, string>? NameFor { init; get; }

    /// <summary>Whether the shop is dumped before a restore replaces it; on by default.</summary>
    public bool SafetyDump { get; init; }

    /// <summary>The dump taken before the last restore (<c>null</c> when none was taken) and the name the replaced database is kept under.</summary>
    public (string? Dump, string Database) LastSafetyCopies { get; private set; }

    /// <summary><see cref="IBackupRestore.Restore(UserAccount, Permissions, string)"/> — with the restore check itself.</summary>
    public string? Restore(UserAccount? actor, Permissions permissions, string path)
    {
        // The permission is checked before any file is looked at.
        if (!permissions.Can(actor, AppAction.RestoreBackup)) return Permissions.DenialReason(AppAction.RestoreBackup);
        return Restore(path);
    }

    public string? Restore(string path)
    {
        if (!File.Exists(path)) return "Backup file not found:\n" + path;
        if (_tools is null && path.EndsWith(".quavarix", StringComparison.OrdinalIgnoreCase))
        {
            return "The QuavaRix database programs are missing on this PC, so this backup cannot be restored. Run the QuavaRix setup again, or call Fenrelia support.";
        }

        var work = new PgShopReplacer(_database, _clock, _appVersion) { NameFor = NameFor };
        string master = Path.Combine(_folders.TempFolder, $"quavarix-restore-{Guid.NewGuid():N}");
        PostgreSqlTarget? scratch = null;
        try
        {
            // Read from the live shop before anything changes, so the restored data can be given
            // this shop's identity and marks.
            RestoreIdentity identity = work.LiveIdentity();
            IReadOnlyDictionary<string, long> marks = work.LiveMarks();

            if (path.EndsWith(".quavarix", StringComparison.OrdinalIgnoreCase))
            {
                var manifest = PgBackupManifest.Read(path) ?? throw new RestoreRefusedException(
                    "this backup has no manifest beside it (" + Path.GetFileName(PgBackupManifest.FileOf(path)) + ")");

                // The hash is checked before Compat, so a damaged file is reported as damaged even
                // if its manifest is unreadable in other ways.
                if (PgBackupService.Sha256(path) != manifest.DumpSha256)
                    return "The backup is damaged: it is not the file QuavaRix wrote. Try an earlier backup.";
                // Compat above 4 is refused before a scratch database is made.
                if (manifest.Compat > 4)
                    throw new RestoreRefusedException("this backup was saved by a newer edition of QuavaRix than this one understands");

                // Restored into a new database beside the shop and proved there first.
                scratch = work.NewDatabase();
                work.RestoreDump(_tools, path, manifest, scratch);
            }
            else
            {
                // The zip of a SQLite shop's backup: extracted and checked before anything is moved.
                Directory.CreateDirectory(master);
                string snapshot = Path.Combine(master, "agripos.db");
                if (RestoreService.Extract(path, snapshot) is { } protest) return protest;
                // Anything but the exact result "ok" is refused.
                if (DatabaseVerifier.Verify(snapshot).IntegrityResult != "ok")
                    return "The database inside the backup is damaged — it cannot be restored. Try an earlier backup.";

                // A copy of the backup's file, so the backup itself is never changed: the copy is given this
                // shop's lineage and identity.
                string snapshotCopy = Path.Combine(master, "scratch.db");
                // File.Copy does not overwrite; master is new for each restore, so scratch.db does
                // not exist yet.
                File.Copy(snapshot, snapshotCopy);
                RestoreService.PrepareCopy(snapshotCopy, new FixedClock(_clock.Now), _lineage, _appVersion, identity);
                RestoreService.RequireCoreTables(snapshotCopy);

                // A pooled connection can still hold the file; it is released before the copy is moved.
                SqliteConnection.ClearAllPools();

                scratch = work.NewDatabase();
                work.MoveSqlite(snapshotCopy, scratch, "restore");
            }

            // Finish and KeepIdentity act on the scratch database only; the live shop is untouched
            // until SwapIn.
            work.Finish(scratch);
            work.KeepIdentity(scratch, identity, marks);

            string? safety = null;
            if (SafetyDump)
            {
                // The shop is dumped as it stands before it is changed: if this turns out to be the wrong
                // restore, the name on screen is what takes the bad step back.
                var pre = new PgBackupService(_database, _folders, _clock, _tools, _appVersion);
                (safety, _) = pre.Dump(pre.DumpPath("PreRestore"));
            }

            // The replaced shop is kept under its own name, which the log names.
            string keptCopy = work.SwapIn(scratch, "pre_restore");
            // Cleared once swapped in, so finally does not discard the database that is now live.
            scratch = null;

            LastSafetyCopies = (safety, keptCopy);
            _logs.Backup($"Restored {Path.GetFileName(path)}; the replaced data is kept as {(safety is null ? string.Empty : Path.GetFileName(safety) + " and ")}the database {keptCopy}.");
            Restored?.Invoke(this, EventArgs.Empty);
            return null;
        }
        catch (Exception ex) when (ex is RestoreRefusedException or NpgsqlException or IOException or InvalidOperationException or SqliteException or TimeoutException or UnauthorizedAccessException)
        {
            _logs.Error("restore refused: " + ex.Message, ex.StackTrace);
            return "The backup could not be restored — your data has not been changed and the app is as it was.\n" +
                   (ex is RestoreRefusedException ? "Exception: " : string.Empty) + ex.Message;
        }
        finally
        {
            // A scratch database left here never became the live shop, so dropping it loses
            // nothing.
            if (scratch is not null) work.Discard(scratch);
            SqliteConnection.ClearAllPools();
            try { if (Directory.Exists(master)) Directory.Delete(master, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
