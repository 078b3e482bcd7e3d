using System.Data.Common;
using System.Globalization;
using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Data.Mirror;
using QuavaRix.Domain.Access;
using QuavaRix.Legacy;
using QuavaRix.Migration.Bridge;
using QuavaRix.Migration.ServerBackup;
using QuavaRix.Sync;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Migration.CloudRestore;

/// <summary>Makes a checked cloud restore point into the thing the shop runs on: the stretches only this PC's own data can fill, set in motion, a
/// new administrator password, and the database swapped into place rather than merged.</summary>
public sealed class CloudRestoreAdopter
{
    /// <summary>The stretches worked out on this PC, carried forward because no cloud row fills them: the counters' own position, what a
    /// device has already got onto a counter, and the re-delivery receipts. Empty, they would all read as zero, and each counter would
    /// start numbering again.</summary>
    public static readonly IReadOnlyList<string> CarriedTables = ["v2_counters", "v2_counter_origin", "v2_counter_commits"];

    private readonly LegacyPaths _paths;
    private readonly IClock _clock;
    private readonly string _appVersion;
    private readonly LegacyLineage _lineage;

    /// <summary>The lineage is the shop's own, read by the caller; it decides what the pre-restore backup is called.</summary>
    public CloudRestoreAdopter(LegacyPaths paths, IClock clock, string appVersion, LegacyLineage lineage)
    {
        _paths = paths;
        _clock = clock;
        _appVersion = appVersion;
        _lineage = lineage;
    }

    /// <summary>Where a restore works, under the shop's own data folder.</summary>
    public string WorkFolder(string restoreId) => Path.Combine(_paths.DataFolder, "cloud-restore", restoreId);

    /// <summary>The file the shop is moved onto before it is set in motion; kept until <see cref="Adopt"/> succeeds, so a failed install can
    /// be tried again from the same prepared copy rather than from the cloud.</summary>
    public string StagedPath(string restoreId) => Path.Combine(WorkFolder(restoreId), "staged.db");

    /// <summary>Moves a checked copy of the shop onto this PC as a database ready to serve: the schema brought up to date and row identities
    /// backfilled, this device's identity written fresh beside the restored sync state, and the stretches from <see cref="CarriedTables"/>
    /// copied in with the restored rows. The shop's row identities and table digests are checked unchanged afterwards.</summary>
    /// <remarks><paramref name="carriedRows"/> is the seam taken by the PostgreSQL shop, whose current database is its own server and has
    /// no file to read; the SQLite shop leaves it out and the carried stretches are read from the current file.</remarks>
    public string Stage(string checkedDownload, RestoreManifest manifest, RestoreCompletion completion, InstallIdentity? install, IReadOnlyDictionary<string, string> sync, string? currentDatabase = null, IReadOnlyList<(string Table, IReadOnlyList<string> Columns, List<object?[]> Rows)>? carriedRows = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(completion);
        var path = StagedPath(completion.RestoreId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The restore id becomes a folder name, so a leftover staged file or journal from an
        // earlier attempt with the same id is cleared first; File.Copy without overwrite would
        // otherwise throw.
        TryDelete(path);
        TryDelete(path + "-journal");
        File.Copy(checkedDownload, path);

        // Row identity ranges are read from the untouched download, before schema upgrade and
        // backfill, so the check after preparing compares against the shop as it came from the
        // cloud.
        var shopRanges = Identities(path);
        // Carried rows given by the caller win over the current file; with neither, nothing is
        // carried and the counters start from an empty stretch.
        var carried = carriedRows ?? (currentDatabase is not null && File.Exists(currentDatabase)
            ? ReadCarried(currentDatabase)
            : new List<(string Table, IReadOnlyList<string> Columns, List<object?[]>)>());

        var db = new AgroDatabase(path, _clock);
        try
        {
            db.Write(s =>
            {
                V2Schema.Apply(s, _appVersion);
                RowIdentity.Backfill(s);
                // The restored device row belongs to another PC; it is replaced wholesale so this
                // PC keeps exactly one device identity, its own when known and a new id otherwise.
                s.Execute("DELETE FROM v2_device");
                s.Execute("INSERT INTO v2_device (install_id, machine_id, created_at, app_version) VALUES (@id, @machine, @created, @version)",
                    new { id = install?.InstallId ?? Ids.New(), machine = install?.MachineId, created = install?.CreatedAt ?? LegacyDates.ToIso(_clock.LocalNow), version = install?.AppVersion ?? _appVersion });
                // The device and tenant sync keys are dropped from what is applied, so the
                // restored sync state cannot overwrite this device's own identity.
                RestoredSync.Apply(s, completion, sync.Where(p => p.Key is not "sync.device_id" and not "sync.tenant_id").ToDictionary(_ => _.Key, _ => _.Value), _clock.Now);
                // The carried stretches are copied in by their own columns. OR IGNORE leaves a row the restore just wrote in place when a
                // carried row collides with it.
                foreach (var (table, columns, rows) in carried)
                {
                    // Table and column names come from the carried read and are quoted, while
                    // values go in as numbered parameters @p0, @p1 and so on, one per column in
                    // the same order as the row array.
                    var insert = $"INSERT OR IGNORE INTO {TableDigest.Quote(table)} ({string.Join(", ", columns.Select(TableDigest.Quote))}) " +
                                 $"VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i.ToString(CultureInfo.InvariantCulture)))})";
                    foreach (var row in rows)
                        s.Execute(insert, columns.Select((_, i) => ("p" + i.ToString(CultureInfo.InvariantCulture), row[i])).ToDictionary(_ => _.Item1, _ => _.Item2));
                }
            });
        }
        finally { db.ReleaseFileHandles(); }

        // Preparing must leave the shop's own data as the manifest checked it: any change to
        // identity ranges or table digests throws the staged copy away and refuses the restore.
        var problems = new List<string>();
        var restoredRanges = Identities(path);
        foreach (var (table, shop) in shopRanges)
            if (!restoredRanges.TryGetValue(table, out var restored) || restored != shop)
                problems.Add($"{table}: its row identities changed while preparing");
        using (var connection = RestoredDatabaseCheck.OpenReadOnly(path))
        {
            var digests = MirrorDigest.Compute(connection);
            foreach (var table in manifest.Tables.Where(t => !digests.TryGetValue(t.Key, out var d) || d.Rows != t.Value.Rows || d.Digest != t.Value.Digest))
                problems.Add(table.Key + ": changed while preparing");
        }
        if (problems.Count > 0)
        {
            TryDelete(path);
            // Only the first three problems are named, to keep the message readable.
            throw new RestoreRefusedException("the restored data changed while it was prepared (" + string.Join("; ", problems.Take(3)) + ")");
        }
        return path;
    }

    /// <summary>Sets the account the shop is used through. The manifest names an administrator whose password is never sent, so one chosen
    /// here is what the person at the shop signs in with after a restore.</summary>
    public string SetAdminPassword(string staged, string password)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("A password is needed.", nameof(password));
        var db = new AgroDatabase(staged, _clock);
        try
        {
            var users = new UserRepository(db);
            // The general admin reset runs first; the password is then set on one account: the
            // admin with id 1 if there is one, otherwise the lowest id among admins, with the role
            // compared case-insensitively.
            users.ResetAdminPassword();
            var admin = db.Read(s => s.QuerySingleOrDefault("SELECT id, username FROM users WHERE LOWER(role) = 'admin' ORDER BY CASE WHEN id = 1 THEN 0 ELSE 1 END, id ASC LIMIT 1"))
                ?? throw new InvalidOperationException("The restored data has no Admin account.");
            // A null third argument is passed to ChangePassword for this reset.
            users.ChangePassword(admin.Long("id"), password, null);
            return admin.TextOrEmpty("username");
        }
        finally { db.ReleaseFileHandles(); }
    }

    /// <summary>Sets the prepared copy in motion in place of the shop's own file: the file that is moving away is copied and zipped into the
    /// shop's ordinary backup folder first, and re-read and checked byte for byte, because this is the one move that cannot be undone.</summary>
    public AdoptionResult Adopt(string staged, AgroDatabase live)
    {
        ArgumentNullException.ThrowIfNull(live);
        var liveFull = Path.GetFullPath(live.Path);
        // The path comparison ignores case and normalises both sides, so a restore is refused for
        // any database other than the shop's configured file.
        if (!string.Equals(liveFull, Path.GetFullPath(_paths.DatabaseFile), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A restore replaces the shop's own database file only.");
        // The replace runs under the live database's exclusive hold, so nothing writes the file
        // while it is overwritten.
        return live.Exclusive(() => Replace(staged, live.Path));
    }

    /// <summary>The replace: safety copies first, then the prepared copy over the shop's file, checked against its own digests. A failed
    /// replace puts this PC's data back from the safety copy and leaves the prepared copy in place for another attempt.</summary>
    private AdoptionResult Replace(string staged, string dbPath)
    {
        string? safetyCopy = null, safetyZip = null, safetyHash = null;
        // With no current file there is nothing to keep, and a failed replace has nothing to put
        // back.
        if (File.Exists(dbPath)) (safetyCopy, safetyZip, safetyHash) = KeepSafetyCopies(dbPath);

        // Digests are taken from the staged file before the copy, so the file in place is judged
        // against what was prepared rather than against itself.
        var shopDigests = AllDigests(staged);
        try
        {
            File.Copy(staged, dbPath, overwrite: true);
            // Journal, WAL and shared-memory files belong to the old database; left beside the new
            // file they could be replayed over it.
            DeleteSidecars(dbPath);
            var problems = DatabaseVerifier.CompareDigests(shopDigests, AllDigests(dbPath));
            if (problems.Count > 0) throw new RestoreRefusedException("the database in place does not match the checked one (" + string.Join("; ", problems.Take(3)) + ")");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Put this PC's own data back the way it was, without modifying the safety copy in order to do it.
            if (safetyCopy is not null)
            {
                File.Copy(safetyCopy, dbPath, overwrite: true);
                DeleteSidecars(dbPath);
                // The rollback is proved by the same hash taken before the replace; if it differs,
                // the message names the safety copy so the data can be found by hand.
                if (Sha256(dbPath) != safetyHash)
                    throw new RestoreRefusedException($"the restore failed and this PC's data could not be put back exactly; it is safe in {safetyCopy} ({ex.Message})");
            }
            throw;
        }
        // The staged copy is removed only after success, so a failed replace can be tried again
        // from it.
        TryDelete(staged);
        return new AdoptionResult(dbPath, safetyCopy, safetyZip, safetyHash);
    }

    /// <summary>A timestamped copy of the shop's file beside its data and a zip of it in the backup folder, each checked against the
    /// file's own hash.</summary>
    private (string Copy, string Zip, string Hash) KeepSafetyCopies(string dbPath)
    {
        var now = _clock.LocalNow;
        var snapshotsFolder = Path.Combine(_paths.DataFolder, "pre-cloud-restore");
        Directory.CreateDirectory(snapshotsFolder);
        var copy = Path.Combine(snapshotsFolder, Path.GetFileNameWithoutExtension(dbPath) + "." + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".db");
        // The hash is taken from the shop's file before copying, and both the copy and the
        // unzipped backup must match it.
        var hash = Sha256(dbPath);
        File.Copy(dbPath, copy, overwrite: true);
        if (Sha256(copy) != hash) throw new BackupVerificationException("the safety copy of this PC's data does not match it");

        Directory.CreateDirectory(_paths.BackupsFolder);
        // The backup name follows the shop's lineage, so a multi-counter shop's safety zip is told
        // apart from a single-counter one.
        var zip = Path.Combine(_paths.BackupsFolder, LegacyBackupFormat.FileName(now, _lineage == LegacyLineage.V2MultiCounter ? "PreCloudRestore_MultiCounter" : "PreCloudRestore"));
        LegacyBackupFormat.CreateZip(copy, zip);
        var scratch = Path.Combine(Path.GetTempPath(), $"quavarix-restore-verify-{Guid.NewGuid():N}.db");
        try
        {
            // The zip counts as good only if extraction reports no problem and the extracted file
            // has the same hash as the original.
            if (LegacyBackupFormat.TryExtractDatabase(zip, scratch) is not null || Sha256(scratch) != hash) throw new BackupVerificationException("the safety zip of this PC's data cannot be read back");
        }
        finally { TryDelete(scratch); }
        return (copy, zip, hash);
    }

    /// <summary>The carried stretches of a file on this PC, every column written explicitly so a shop whose column order differs from an
    /// install's is not misread.</summary>
    public static IReadOnlyList<(string Table, IReadOnlyList<string> Columns, List<object?[]> Rows)> ReadCarried(AgroDatabase db)
    {
        ArgumentNullException.ThrowIfNull(db);
        return db.Read(s =>
        {
            var carried = new List<(string, IReadOnlyList<string>, List<object?[]>)>();
            foreach (var table in CarriedTables.Where(s.TableExists))
            {
                var columns = s.Columns(table).Select(c => c.Name).ToList();
                var rows = new List<object?[]>();
                foreach (var row in s.Query($"SELECT {string.Join(", ", columns.Select(TableDigest.Quote))} FROM {TableDigest.Quote(table)}"))
                    rows.Add(columns.Select(row.Raw).ToArray());
                carried.Add((table, columns, rows));
            }
            return carried;
        });
    }

    /// <summary>Sets the prepared copy in place of the shop's PostgreSQL database rather than copying it over one: the shop is dumped first,
    /// the replacement comes together beside the shop, everything a restore carries moves into it, and only then is it swapped in — so a
    /// restore that fails mid-way leaves the shop its own data rather than a half-built database where it was.</summary>
    public AdoptionResult AdoptIntoPostgres(string staged, AgroDatabase live, PgShopReplacer replacer, PgBackupService safety)
    {
        ArgumentNullException.ThrowIfNull(live);
        ArgumentNullException.ThrowIfNull(replacer);
        ArgumentNullException.ThrowIfNull(safety);
        // The safety dump is taken before any new database is made; if it throws, the shop is
        // untouched.
        var (backupPath, manifest) = safety.Dump(safety.DumpPath(_lineage == LegacyLineage.V2MultiCounter ? "PreCloudRestore_MultiCounter" : "PreCloudRestore"));
        var target = replacer.NewDatabase();
        try
        {
            replacer.MoveSqlite(staged, target, "cloud-restore");
            replacer.Finish(target);
            // The swap is the last step, so any failure before it leaves the shop's own database
            // where it was and only the new target is discarded.
            var displaced = replacer.SwapIn(target, "pre_cloud_restore");
            TryDelete(staged);
            return new AdoptionResult(live.Path, displaced, backupPath, manifest.DumpSha256);
        }
        catch
        {
            replacer.Discard(target);
            throw;
        }
    }

    #region Internals

    private static List<(string Table, IReadOnlyList<string> Columns, List<object?[]> Rows)> ReadCarried(string path)
    {
        var carried = new List<(string, IReadOnlyList<string>, List<object?[]>)>();
        using var connection = RestoredDatabaseCheck.OpenReadOnly(path);
        // Tables missing from an older file are skipped rather than failing, so only the carried
        // tables that exist are copied.
        foreach (var table in CarriedTables.Where(t => SchemaInfo.TableExists(connection, t)))
        {
            using var command = connection.CreateCommand();
            // Columns are taken from the reader, so the carried rows follow this file's own column
            // order and names.
            command.CommandText = "SELECT * FROM " + TableDigest.Quote(table);
            using var reader = command.ExecuteReader();
            var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            var rows = new List<object?[]>();
            while (reader.Read())
                rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
            carried.Add((table, columns, rows));
        }
        return carried;
    }

    private static IReadOnlyDictionary<string, string> Identities(string path)
    {
        using var connection = RestoredDatabaseCheck.OpenReadOnly(path);
        return IdentityRanges.Read(connection).Describe();
    }

    private static IReadOnlyList<TableDigest.Result> AllDigests(string path)
    {
        using var connection = RestoredDatabaseCheck.OpenReadOnly(path);
        return TableDigest.ComputeAll(connection);
    }

    private static string Sha256(string path)
    {
        // Sharing read and write lets the hash be taken while other handles on the file are still
        // open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static void DeleteSidecars(string dbPath)
    {
        foreach (var sidecar in new[] { "-journal", "-wal", "-shm" }) TryDelete(dbPath + sidecar);
    }

    // A missing file is the point of every delete here; a file that cannot be deleted is left where it is.
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    #endregion
}
