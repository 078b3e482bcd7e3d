using System.IO.Compression;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Data.Mirror;
using QuavaRix.Domain.Access;

namespace QuavaRix.Backup;

/// <summary>
/// Replaces the live database with a backup — guarded. The one destructive path in the app, reached
/// behind permission <see cref="AppAction.RestoreBackup"/>.
///
/// Backups are zips holding the database as <c>agripos.db</c>. The extracted file must pass an
/// integrity check; a scratch copy is then brought to the current layout, checked for the core
/// tables and digested before the live file is touched.
/// </summary>
public sealed class RestoreService(
    AgroDatabase database,
    BackupFolders folders,
    IClock clock,
    string appVersion = "2.0.0") : IBackupRestore
{
    private readonly AgroDatabase db = database;
    private readonly BackupFolders folders = folders;
    private readonly IClock clock = clock;
    private readonly string _appVersion = appVersion;
    private readonly BackupLogs _logs = new(folders, clock);

    /// <summary>The closed lineage this edition restores, shipped beside the app.</summary>
    public LegacyLineage? Lineage { get; init; }

    /// <summary>Called with the live path right after the backup has been copied over it.</summary>
    internal Action<string>? AfterReplace { get; set; }

    public const string CompanyPhone = "+92-300-0000000";

    /// <summary>Raised after a successful restore, so record caches can be reloaded from the restored file.</summary>
    public event EventHandler? Restored;

    /// <summary>
    /// Extracts the database in <paramref name="zipPath"/> to <paramref name="destination"/> and checks
    /// that it looks like SQLite. Replaces nothing. Null on success, otherwise a user-facing reason.
    /// The actual swap is <see cref="Restore(UserAccount, Permissions, string)"/>.
    /// </summary>
    public static string? Extract(string zipPath, string destination)
    {
        ZipArchive archive;
        try { archive = ZipFile.OpenRead(zipPath); }
        catch (InvalidDataException ex) { return "The backup file is corrupt — the zip could not be opened.\n" + ex.Message; }

        using (archive)
        {
            // The match is exact and case-sensitive on the root entry. A database nested in a
            // subfolder, or with a different case, is treated as no database at all.
            var entry = archive.Entries.FirstOrDefault(e => e.FullName == "agripos.db" && !e.FullName.EndsWith('/'));
            if (entry is null) return "This does not look like an QuavaRix backup — there is no database inside it.";
            // overwrite is needed when the destination already holds a file. In Restore it is
            // always a fresh per-call folder.
            try { entry.ExtractToFile(destination, overwrite: true); }
            catch (InvalidDataException ex) { return "The backup file is corrupt — the zip could not be opened.\n" + ex.Message; }
        }

        // A header check only; full integrity is checked by the caller. Extract alone never proves
        // a file is usable.
        if (!LegacyBackupFormat.LooksLikeSqlite(destination)) return Damaged;
        return null;
    }

    /// <summary>The required tables a backup must contain to be ours at all.</summary>
    public static readonly IReadOnlyList<string> RequiredTables = ["sales", "sale_items", "products", "customers"];

    /// <summary>
    /// The single answer printed for a backup whose database cannot be read, whether the sqlite
    /// header is wrong or <c>PRAGMA integrity_check</c> disagrees.
    /// </summary>
    public const string Damaged = "The database inside the backup is damaged — it cannot be restored. Try an earlier backup.";

    public string? Restore(UserAccount? actor, Permissions permissions, string zipPath)
    {
        if (!permissions.Can(actor, AppAction.RestoreBackup)) return Permissions.DenialReason(AppAction.RestoreBackup);
        return Restore(zipPath);
    }

    /// <summary>
    /// Returns null on success, otherwise a user-facing reason. Verifies before anything is replaced.
    /// The live file is copied aside first and put back if the swap or the reopen fails.
    /// </summary>
    public string? Restore(string zipPath)
    {
        // A fresh token per call keeps two restores from sharing a work folder. The finally block
        // removes only this one.
        var token = Guid.NewGuid().ToString("N");
        var work = Path.Combine(folders.TempFolder, "quavarix-restore-" + token);

        try
        {
            // This is checked before the work folder exists, so a bad path leaves nothing to clean
            // up.
            if (!File.Exists(zipPath)) return "Backup file not found:\n" + zipPath;

            Directory.CreateDirectory(work);
            var extracted = Path.Combine(work, "agripos.db");
            if (Extract(zipPath, extracted) is { } error) return error;

            // Integrity only; the required tables are checked on the prepared scratch copy below.
            var verification = DatabaseVerifier.Verify(extracted, skipDigestPrefixes: Array.Empty<string>());
            // Only the exact string "ok" passes. Any list of problems, even one line, is treated
            // as damage.
            if (verification.IntegrityResult != "ok") return Damaged;

            // The moment, and the identity, that belong to this machine. Taken before the swap,
            // so neither the restored data nor the clock decide who this is.
            var pinnedClock = new FixedClock(clock.Now);
            // Null on a first-time restore, or when the live file has no v2_device row. Prepare
            // then keeps whatever identity the backup carries, or creates one.
            InstallIdentity? identity = File.Exists(db.Path) ? InstallIdentity.Read(db.Path) : null;
            // Before the swap too: the live file holds this machine's own identity-space marks,
            // which the swap must not replace.
            IReadOnlyDictionary<string, long>? liveMarks = File.Exists(db.Path) ? LiveMarks(db.Path) : null;
            IReadOnlyList<TableDigest.Result>? expected = null;
            var scratch = Path.Combine(work, "scratch.db");
            // File.Copy without overwrite throws if the scratch file already exists. The per-call
            // folder makes that impossible for a first run.
            File.Copy(extracted, scratch);
            try
            {
                // Prepare the scratch copy first. If it cannot be brought to the current layout or
                // lacks the core tables, the live file remains untouched and restore is refused.
                Prepare(scratch, pinnedClock, identity, liveMarks);
                RequireCoreTables(scratch);
                // The digest is taken after Prepare, so it describes the legacy rows as they will
                // look once migrated, not as they sat in the zip.
                expected = LegacyDigests(scratch);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _logs.Error("restore refused: " + ex.Message, ex.StackTrace);
                return File.Exists(db.Path)
                    ? "The backup could not be restored — your earlier data has been put back and the app is as it was.\n" + Describe(ex)
                    : "The backup could not be restored and there was no earlier database. Try another backup.\n" + Describe(ex);
            }

            // Everything below runs with no other write connection open.
            var failure = db.Exclusive(() => Replace(extracted, pinnedClock, identity, liveMarks, expected!));
            // The event fires only on full success. After a rollback the caches still match the
            // old file, so they are not reloaded.
            if (failure is null) Restored?.Invoke(this, EventArgs.Empty);
            return failure;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logs.Error(ex.Message, ex.StackTrace);
            return "Restore ke dauran ghair-mutawaqqa masla hua:\n" + ex.Message;
        }
        finally { TryDeleteFolder(work); }
    }

    private string? Replace(string extracted, FixedClock pinnedClock, InstallIdentity? identity, IReadOnlyDictionary<string, long>? liveMarks, IReadOnlyList<TableDigest.Result> expected)
    {
        var path = db.Path;
        string? safetyCopy = null;
        var rollBackFailed = false;

        try
        {
            if (File.Exists(path))
            {
                safetyCopy = path + ".pre_restore_bak";
                // This is a plain file copy of the live file. It is the only recovery point if the
                // swap fails; the zip made next is best effort.
                File.Copy(path, safetyCopy, overwrite: true);
                // Failing to zip is logged and ignored. The restore goes on with the uncompressed
                // safety copy alone.
                KeepPreRestoreZip(safetyCopy);
            }

            try
            {
                // The unprepared extracted file is copied, not the prepared scratch. The live file
                // is then prepared again in place below.
                File.Copy(extracted, path, overwrite: true);
                // Sidecars are cleared before anything reopens the file. Otherwise SQLite could
                // replay a WAL or journal from the old database into the restored one.
                DeleteSidecars(path);
                // Runs after the raw copy and before Prepare, so it sees the file exactly as it
                // came out of the backup.
                AfterReplace?.Invoke(path);
                Prepare(path, pinnedClock, identity, liveMarks);

                // The restored file must carry exactly the legacy rows of the copy that was verified.
                var postMigration = DatabaseVerifier.CompareDigests(expected, LegacyDigests(path));
                if (postMigration.Count > 0)
                    throw new RestoreRefusedException(
                        "the restored data did not match the checked copy (" + string.Join("; ", postMigration.Take(3)) + ")");
                RequireCoreTables(path);
                return null;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _logs.Error("restore failed: " + ex.Message, ex.StackTrace);

                // Without a safety copy there is nothing to roll back to. The restored file is
                // left in place as it stands.
                if (safetyCopy is null || !File.Exists(safetyCopy))
                    return "The backup could not be restored and there was no earlier database. Try another backup.\n" + Describe(ex);

                try
                {
                    // Handles are released before the copy back, so the file is not held open
                    // while it is overwritten.
                    db.ReleaseFileHandles();
                    File.Copy(safetyCopy, path, overwrite: true);
                    // Sidecars written while the failed restore was open must not be applied to
                    // the restored-back file.
                    DeleteSidecars(path);

                    // Prove the rolled-back file opens before reporting success.
                    using (var probe = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False"))
                    {
                        // Opening and listing tables forces SQLite to read the schema. A file it
                        // cannot read throws here and counts as a failed rollback.
                        probe.Open();
                        SchemaInfo.Tables(probe);
                    }

                    return "The backup could not be restored — your earlier data has been put back and the app is as it was.\n" + Describe(ex);
                }
                catch (Exception rollEx) when (rollEx is not OutOfMemoryException)
                {
                    // The flag keeps the finally block from deleting the only intact copy of the
                    // earlier data.
                    rollBackFailed = true;

                    // The safety copy is our own recovery point, so it is not deleted below.
                    return "The restore failed and the earlier data could not be put back either. Contact Fenrelia support immediately "
                        + $"({CompanyPhone}).\nYour earlier data is safe here: {safetyCopy}\n"
                        + $"Restore: {Describe(ex)}\nRollback: {rollEx.Message}";
                }
            }
        }
        finally
        {
            // Runs on every path, so no handle on the live file outlives this call.
            db.ReleaseFileHandles();
            // On success, and after a good rollback, the uncompressed safety copy is removed. Any
            // PreRestore zip in Backups stays.
            if (!rollBackFailed && safetyCopy is not null) TryDelete(safetyCopy);
        }
    }

    /// <summary>
    /// Brings the file to today's layout and re-establishes this machine's own identity. Also run
    /// on the scratch copy that proves a backup before anything is destroyed, so a backup that cannot
    /// be brought to this edition's layout is rejected up front rather than breaking the app after
    /// the live data has been replaced.
    /// </summary>
    private void Prepare(string path, IClock prepareClock, InstallIdentity? identity, IReadOnlyDictionary<string, long>? liveMarks = null)
    {
        // A separate AgroDatabase bound to the given path and clock. It never reuses the app's own
        // connection.
        var database = new AgroDatabase(path, prepareClock);
        try
        {
            // Never skipped: a file that cannot be brought to the baseline is refused here,
            // before V2Schema.Apply.
            var schema = LegacySchemaService.BringToBaseline(database, Lineage ?? LegacyLineage.SingleCounter);
            if (!schema.IsAtBaseline)
                throw new RestoreRefusedException(schema.Outcome == LegacySchemaOutcome.FutureDatabase
                    ? "this backup was saved by a newer edition of QuavaRix than this one understands"
                    : "not an QuavaRix backup — the file is not an QuavaRix database");

            database.Write(s =>
            {
                V2Schema.Apply(s, _appVersion);

                // Backfill runs before the marks are carried over, so the live marks are applied
                // on top of whatever the backfill produced.
                RowIdentity.Backfill(s);

                // This machine's own identity-space marks are kept; a restore never replaces them.
                RowIdentity.CarryMarksOver(s, liveMarks);

                // The live install's own identity is authoritative; the backup contributes only its data.
                var localMachine = s.Scalar("SELECT install_id FROM v2_device LIMIT 1") as string;
                // When the ids differ, the backup's device row is replaced with this machine's.
                // Its sync.* state is cleared too, since that state belonged to the other install.
                if (identity is not null && localMachine != identity.InstallId)
                {
                    s.Execute("DELETE FROM v2_device");
                    s.Execute(
                        "INSERT INTO v2_device (install_id, machine_id, created_at, app_version) VALUES (@id, @machine, @created, @version)",
                        new { id = identity.InstallId, machine = identity.MachineId, created = identity.CreatedAt, version = identity.AppVersion });
                    s.Execute("DELETE FROM v2_sync_state WHERE key LIKE 'sync.%'");
                }
                else if (localMachine is null)
                {
                    // Used when the live file had no identity to carry over and the backup has
                    // none either. A new id is created so the file always leaves with a device
                    // row.
                    s.Execute(
                        "INSERT INTO v2_device (install_id, machine_id, created_at, app_version) VALUES (@id, NULL, @now, @appVersion)",
                        new { id = Ids.New(), now = LegacyDates.ToIso(prepareClock.LocalNow), appVersion = _appVersion });
                }

                // A restored file may carry a mirror flag enabled against a different folder than
                // this machine's, so its mirror state is cleared and a fresh snapshot is required.
                if (s.Scalar("SELECT value FROM v2_sync_state WHERE key = @key", new { key = "sync.local_enabled" }) as string == "1")
                {
                    s.Execute("DELETE FROM v2_sync_state WHERE key LIKE 'sync.mirror.%'");
                    MirrorState.RequireSnapshot(s, "restored");
                }
            });
        }
        finally
        {
            // Handles are released even when Prepare throws, so the caller can copy over or delete
            // the file afterwards.
            database.ReleaseFileHandles();
        }
    }

    /// <summary>
    /// The identity-space marks of the database being replaced, so the restore can keep them.
    /// Null when the file has no such table or cannot be read.
    /// </summary>
    private static IReadOnlyDictionary<string, long>? LiveMarks(string dbPath)
    {
        try
        {
            using var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + dbPath + ";Mode=ReadOnly;Pooling=False");
            c.Open();
            // An older file without the table yields null. Prepare then has no live marks to keep.
            if (!SchemaInfo.TableExists(c, "v2_identity_space")) return null;
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT entity, max_local_id FROM v2_identity_space";
            using var r = cmd.ExecuteReader();
            // If the table holds duplicate entity rows, the last one read wins.
            var marks = new Dictionary<string, long>(StringComparer.Ordinal);
            while (r.Read()) marks[r.GetString(0)] = r.GetInt64(1);
            return marks;
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { return null; }
    }

    /// <summary>
    /// Verifies a candidate database is one of ours by opening it read-only and listing its tables —
    /// before anything is destroyed. Throws on a file SQLite cannot open or that is not an QuavaRix
    /// backup; the caller turns that into a safe refusal.
    /// </summary>
    public static void RequireCoreTables(string path)
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False");
        connection.Open();
        // The match is ordinal. A table differing only in case counts as missing.
        var names = SchemaInfo.Tables(connection).ToHashSet(StringComparer.Ordinal);
        var missing = RequiredTables.Where(t => !names.Contains(t)).ToList();
        if (missing.Count > 0)
            throw new RestoreRefusedException("not an QuavaRix backup — missing tables: " + string.Join(", ", missing));
    }

    /// <summary>Digest of a backup's legacy rows only — the v2_* bookkeeping is rebuilt, not preserved.</summary>
    private static IReadOnlyList<TableDigest.Result> LegacyDigests(string path)
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False");
        connection.Open();
        // v2_ tables are left out because Prepare rebuilds them. Including them would make every
        // restore look like a mismatch.
        return TableDigest.ComputeAll(connection, excludePrefixes: ["v2_"]);
    }

    /// <summary>
    /// Keeps the pre-restore copy of the live file as a zip in <c>Backups\</c>, so it remains a real
    /// recovery point like every other backup.
    /// </summary>
    private void KeepPreRestoreZip(string safetyCopy)
    {
        try
        {
            Directory.CreateDirectory(folders.BackupsFolder);
            // Tagged "PreRestore" rather than PreV2, so these zips do age out under Prune.
            LegacyBackupFormat.CreateZip(safetyCopy, Path.Combine(folders.BackupsFolder, LegacyBackupFormat.FileName(clock.LocalNow, "PreRestore")));
        }
        catch (IOException ex)
        {
            _logs.Error("pre-restore zip failed: " + ex.Message, ex.StackTrace);
        }
    }

    /// <summary>
    /// Refusals carry a prefix to set them apart from raw exceptions in the text shown to the user.
    /// </summary>
    private static string Describe(Exception ex) => ex is RestoreRefusedException ? "Exception: " + ex.Message : ex.Message;

    private static void DeleteSidecars(string dbPath)
    {
        // An imported db must never inherit sidecars belonging to the file it replaced.
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" }) TryDelete(dbPath + suffix);
    }

    /// <summary>Best effort cleanup of a temp file — never allowed to turn into a second error.</summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Best effort removal of a per-request temp folder.</summary>
    private static void TryDeleteFolder(string path)
    {
        // A folder that is still locked is left behind rather than failing a restore that has
        // already finished.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Prepares a copy of a backup in place, repairing it toward the current edition — the same
    /// preparation a restore performs. <paramref name="identity"/> is what the install already is;
    /// null keeps whatever the file says, creating an identity only if it is missing one.
    /// </summary>
    public static void PrepareCopy(string path, IClock clock, LegacyLineage? lineage, string appVersion, RestoreIdentity? identity)
        => new RestoreService(new AgroDatabase(path, clock), new BackupFolders(string.Empty, string.Empty, string.Empty), clock, appVersion) { Lineage = lineage }
            .Prepare(path, clock, identity is null ? null : new InstallIdentity(identity.InstallId, identity.MachineId, identity.CreatedAt, identity.AppVersion));

    /// <summary>This install's own identity as recorded in a database file, read before a restore replaces it.</summary>
    private sealed record InstallIdentity(string InstallId, string? MachineId, string CreatedAt, string? AppVersion)
    {
        /// <summary>Null when the file has no <c>v2_device</c> table or no row in it.</summary>
        public static InstallIdentity? Read(string dbPath)
        {
            // Only SQLite errors mean "no identity". Any other error reaches the caller.
            try
            {
                using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + dbPath + ";Mode=ReadOnly;Pooling=False");
                connection.Open();
                if (!SchemaInfo.TableExists(connection, "v2_device")) return null;

                using var command = connection.CreateCommand();
                command.CommandText = "SELECT install_id, machine_id, created_at, app_version FROM v2_device LIMIT 1";
                using var reader = command.ExecuteReader();
                // Columns 0 and 2 are read without null checks, so a NULL install_id or created_at
                // throws instead of returning null.
                return reader.Read()
                    ? new InstallIdentity(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3))
                    : null;
            }
            catch (Microsoft.Data.Sqlite.SqliteException) { return null; }
        }
    }
}

/// <summary>This install's own identity — the part of a restore that is not the backup's.</summary>
public sealed record RestoreIdentity(string InstallId, string? MachineId, string CreatedAt, string AppVersion);

/// <summary>A backup that is not ours or cannot be used.</summary>
public sealed class RestoreRefusedException(string message) : Exception(message);
