using System.Diagnostics;
using System.Security.Cryptography;
using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Migration.Move;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Migration.ServerBackup;

/// <summary>
/// Backs up the shop that lives in the server's PostgreSQL database.  The PC only connects to that database,
/// so a copy of the PC's database file would be a backup of nothing; this service goes to the server instead.
/// It writes a .quavarix — pg_dump's custom format of the shop's schema, read from one frozen instant — with a
/// manifest beside it, and it can also export the shop into the legacy zip format.
/// </summary>
public sealed class PgBackupService : ILocalBackups
{
    /// <summary>Dumps kept by <see cref="Prune"/>, safety copies not counted.</summary>
    public const int KeepDumps = 10;

    private readonly AgroDatabase _database;
    private readonly BackupFolders _folders;
    private readonly IClock _clock;
    private readonly PgTools _tools;
    private readonly string _appVersion;

    public PgBackupService(AgroDatabase database, BackupFolders folders, IClock clock, PgTools tools, string appVersion)
    {
        _database = database;
        _folders = folders;
        _clock = clock;
        _tools = tools;
        _appVersion = appVersion;
        _logs = new BackupLogs(_folders, _clock);
    }

    /// <summary>The backup log, kept in the backup folders.</summary>
    private readonly BackupLogs _logs;

    /// <summary>
    /// Who writes a dump, or <c>null</c> for the role the shop connects with.  A dump written as this role
    /// that fails is tried once more as the shop's own role.
    /// </summary>
    public (string Role, string Password)? DumpRole { init; get; }

    public BackupFolders Folders => _folders;

    private PostgreSqlTarget Target => _database.Target as PostgreSqlTarget
        ?? throw new InvalidOperationException("The PostgreSQL backup needs a database on PostgreSQL.");

    /// <summary>Creates the backup folder on demand.</summary>
    public string BackupDirectory()
    {
        Directory.CreateDirectory(_folders.BackupsFolder);
        return _folders.BackupsFolder;
    }

    /// <summary>The recommended file name — date and time, so neither list sorting nor Explorer needs any help.</summary>
    public string DumpPath(string? tag = null)
    {
        string stamp = tag is null
            ? $"QuavaRix_{_clock.LocalNow:yyyyMMdd_HHmm}"
            : $"QuavaRix_{tag}_{_clock.LocalNow:yyyyMMdd_HHmmss}";
        return Free(Path.Combine(BackupDirectory(), stamp + ".quavarix"));
    }

    /// <summary>
    /// Dumps the shop into the Backups folder; the file, or <c>null</c> when the backup failed (the failure is logged).
    /// </summary>
    public string? CreateLocalBackup()
    {
        try
        {
            (string file, _) = Dump(DumpPath());
            return file;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logs.Error("create failed: " + ex.Message, ex.StackTrace);
            return null;
        }
    }

    /// <summary>
    /// Dumps the shop's schema to one file.  The dump is written to a <c>.part</c> file first; only when it has
    /// been read back is the manifest written beside it and the file given its name, so a backup that stops half
    /// way leaves nothing behind that looks finished.
    ///
    /// Everything is read inside one <c>REPEATABLE READ READ ONLY</c> transaction: the table digests are computed
    /// in it, and pg_dump reads from the snapshot exported from it, so the digests and the dump describe the same
    /// instant.
    /// </summary>
    /// <returns>The file and its manifest.</returns>
    public (string File, PgBackupManifest Manifest) Dump(string file)
    {
        if (_tools is null) throw new InvalidOperationException("The PostgreSQL backup programs (pg_dump, pg_restore) are not on this PC.");
        if (File.Exists(file)) throw new IOException(file + " exists: a backup never overwrites a file.");

        var stopwatch = Stopwatch.StartNew();
        var target = Target;
        string part = file + ".part";
        // A .part left by an earlier attempt that stopped is removed, so pg_dump starts on an
        // empty file.
        TryDelete(part);

        (string writerRole, string writerPassword) = DumpRole
            ?? Credentials(target);
        // Pooling is off so this connection really closes when disposed, and is not handed back
        // holding the transaction's snapshot.
        string connection = new NpgsqlConnectionStringBuilder(target.ConnectionString) { Pooling = false }.ToString();

        using NpgsqlConnection pg = new(connection);
        pg.Open();
        using NpgsqlTransaction tx = pg.BeginTransaction(System.Data.IsolationLevel.RepeatableRead);
        // Read only and repeatable read together are what pg_export_snapshot needs to hand a
        // stable view to another session; the digests below see the same rows pg_dump will.
        Exec(pg, tx, "SET TRANSACTION READ ONLY");

        // pg_dump reads from this snapshot; it stays valid while the transaction is open.
        string snapshotId = (string)new NpgsqlCommand("SELECT pg_export_snapshot()", pg, tx).ExecuteScalar()!;

        // Computed before pg_dump runs but inside the same transaction, so the table count here is
        // the count CheckReadable expects in the dump.
        var tables = PgSnapshotDigest.ComputeAll(pg, tx, target.Schema);

        var manifest = new PgBackupManifest
        {
            AppVersion = _appVersion,
            CreatedAt = LegacyDates.ToIso(_clock.LocalNow),
            Source = target.ToString(),
            Schema = target.Schema,
            ServerVersion = pg.PostgreSqlVersion.ToString(),
            UserVersion = TableIn(pg, tx, target.Schema, "sqlite_header")
                ? Scalar<long?>(pg, tx, $"SELECT value::bigint FROM {Q(target.Schema)}.sqlite_header WHERE field = 'user_version'")
                : null,
            Compat = TableIn(pg, tx, target.Schema, "v2_schema_migrations")
                ? (int)Scalar<long?>(pg, tx, $"SELECT COALESCE(MAX(compat), 0) FROM {Q(target.Schema)}.v2_schema_migrations").GetValueOrDefault()
                : 0,
            Tables = tables,
        };

        (int exit, string output) = PgTools.Run(_tools.PgDump,
            DumpArguments(connection, snapshotId, target, part, writerRole), writerPassword,
            TimeSpan.FromMinutes(30));

        // The retry reuses the same snapshot id, which stays valid because the transaction is
        // still open here; committing first would end it.
        if (exit != 0 && DumpRole is not null)
        {
            // A dump as DumpRole that failed is tried once more as the role the shop connects with; both
            // outputs go into the error if that fails too.
            TryDelete(part);
            (string shopRole, string shopPassword) = Credentials(target);
            (exit, string shopOutput) = PgTools.Run(_tools.PgDump,
                DumpArguments(connection, snapshotId, target, part, shopRole), shopPassword,
                TimeSpan.FromMinutes(30));
            // The first attempt's output is kept in front of the second, so a failure shows why
            // both roles failed.
            output = $"{output.Trim()}\n(as {shopRole}) {shopOutput}";
        }

        // Ends the snapshot only after every pg_dump attempt has finished reading from it.
        tx.Commit();

        if (exit != 0)
        {
            TryDelete(part);
            throw new IOException($"pg_dump stopped ({exit}): {output.Trim()}");
        }

        // The table count comes from the digests, so a dump missing a table's data is refused
        // before it is named.
        CheckReadable(part, tables.Count);

        // The hash and size are of the .part file, which is the same bytes the move below gives
        // the final name.
        manifest = manifest with { DumpSha256 = Sha256(part), DumpBytes = new FileInfo(part).Length, Seconds = Math.Round(stopwatch.Elapsed.TotalSeconds, 2) };
        // The manifest is written before the move, so a file with the final name always has a
        // manifest beside it; a failure between the two leaves a manifest and a .part, never a
        // named dump without one.
        manifest.Write(PgBackupManifest.FileOf(file));
        File.Move(part, file);

        return (file, manifest);
    }

    /// <summary>
    /// Proves the finished file can be read back — the whole table of contents is read through pg_restore,
    /// which parses every item — and that it holds every table's data.
    /// </summary>
    public void CheckReadable(string dump, int tables)
    {
        (int exit, string output) = PgTools.Run(_tools.PgRestore, ["--list", dump], null, TimeSpan.FromMinutes(5));
        if (exit != 0) throw new IOException($"The backup cannot be read back ({exit}): {output.Trim()}");
        // Each table's data shows as one TABLE DATA line in pg_restore's list; with 12 digested
        // tables, 11 such lines fail the check.
        int data = output.Split('\n').Count(l => l.Contains(" TABLE DATA ", StringComparison.Ordinal));
        if (data < tables) throw new IOException($"The backup holds the data of {data} tables, not {tables}.");
    }

    /// <summary>
    /// Exports the shop into a SQLite database and zips it in the legacy backup format into the Backups folder;
    /// the zip, or <c>null</c> when the export failed (the failure is logged).
    /// </summary>
    public string? CreateBackup()
    {
        string master = Path.Combine(_folders.TempFolder, $"quavarix-export-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(master);
            string snapshot = Path.Combine(master, "agripos.db");
            ExportBack.Write(Target, snapshot);

            // Releases the SQLite file the export wrote, so it can be zipped and the folder
            // deleted.
            SqliteConnection.ClearAllPools();
            string zip = Path.Combine(BackupDirectory(), LegacyBackupFormat.FileName(_clock.LocalNow, null));
            LegacyBackupFormat.CreateZip(snapshot, zip);
            return zip;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logs.Error("create failed: " + ex.Message, ex.StackTrace);
            return null;
        }
        finally
        {
            // Run again in finally so a failed export still lets the temporary folder go.
            SqliteConnection.ClearAllPools();
            try { Directory.Delete(master, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    public IReadOnlyList<LocalBackup> ListBackups()
    {
        if (!Directory.Exists(_folders.BackupsFolder)) return [];
        return new DirectoryInfo(_folders.BackupsFolder).EnumerateFiles()
            .Where(f => f.Name.EndsWith(".zip", StringComparison.Ordinal)
                || f.Name.EndsWith(".quavarix", StringComparison.Ordinal))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new LocalBackup(f.FullName, f.Name, f.LastWriteTime, f.Length))
            .ToList();
    }

    public string? Delete(string path)
    {
        try
        {
            File.Delete(path);
            // A zip has no manifest; deleting a file that does not exist does not throw, so this
            // is harmless for zips.
            File.Delete(PgBackupManifest.FileOf(path));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "Delete failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Keeps backups from filling the disk.  Of the zips the newest <paramref name="keep"/> are kept, of the
    /// dumps the newest <see cref="KeepDumps"/>; the two are counted separately.  Safety copies taken before a
    /// restore are never deleted.
    /// </summary>
    public void Prune(int keep = 5)
    {
        try
        {
            var all = ListBackups();
            // Skip comes before the safety filter, so safety copies among the newest still take up
            // places of the keep count; with keep 5 and two safety copies among the newest five,
            // only three ordinary zips survive.
            foreach (var old in all.Where(b => !b.IsDump).Skip(keep)
                .Where(b => !IsSafetyCopy(b.FileName)))
            {
                // Zips are deleted with File.Delete directly because they have no manifest to
                // remove.
                File.Delete(old.Path);
            }
            // Here the safety filter comes first, so KeepDumps counts only ordinary dumps.
            foreach (var old in all.Where(b => b.IsDump && !IsSafetyCopy(b.FileName)).Skip(KeepDumps))
            {
                // Delete also removes the manifest; its error message is ignored, so pruning goes
                // on past a file it cannot delete.
                Delete(old.Path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A copy taken before a restore: its tag starts with <c>Pre</c>, as in <c>DumpPath("PreRestore")</c>.</summary>
    private static bool IsSafetyCopy(string name) => name.Contains("_Pre", StringComparison.Ordinal);

    /// <summary>The role and password the shop connects as, read back out of its connection string.</summary>
    internal static (string Role, string Password) Credentials(PostgreSqlTarget target)
    {
        var builder = new NpgsqlConnectionStringBuilder(target.ConnectionString);
        // An empty role or password stands for one the connection string does not give.
        return (builder.Username ?? string.Empty, builder.Password ?? string.Empty);
    }

    internal static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static string Q(string name) => TableDigest.Quote(name);

    private static void Exec(NpgsqlConnection pg, NpgsqlTransaction tx, string sql)
    {
        using var command = new NpgsqlCommand(sql, pg, tx);
        command.ExecuteNonQuery();
    }

    private static bool TableIn(NpgsqlConnection pg, NpgsqlTransaction tx, string schema, string table)
        => Scalar<bool>(pg, tx, "SELECT to_regclass(@t) IS NOT NULL", ("t", Q(schema) + "." + Q(table)));

    private static T Scalar<T>(NpgsqlConnection pg, NpgsqlTransaction tx, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = new NpgsqlCommand(sql, pg, tx);
        foreach ((string name, object value) in parameters) command.Parameters.AddWithValue(name, value);
        object? result = command.ExecuteScalar();
        // Null and DBNull both give default, so a long? query with no rows reads as null and a
        // bool as false.
        return result is null or DBNull ? default! : (T)Convert.ChangeType(result, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The path itself when it is free, otherwise <c>name-2</c>, <c>name-3</c>… — so a second backup in the
    /// same minute adds a file instead of overwriting the first.
    /// </summary>
    private static string Free(string path)
    {
        string candidate = path;
        // Counting starts at 2, so the first clash gives name-2.
        for (int n = 2; File.Exists(candidate); n++)
        {
            candidate = Path.Combine(Path.GetDirectoryName(path)!,
                $"{Path.GetFileNameWithoutExtension(path)}-{n}{Path.GetExtension(path)}");
        }
        return candidate;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The arguments of one dump attempt as <paramref name="role"/>: custom format, read from the exported
    /// snapshot, the shop's schema only, written to <paramref name="part"/>.
    /// </summary>
    private static IEnumerable<string> DumpArguments(string connection, string snapshotId, PostgreSqlTarget target, string part, string role)
        => PgTools.ConnectionArguments(connection).Where(a => !a.StartsWith("--username=", StringComparison.Ordinal))
            .Concat([
                "--username=" + role,
                "--dbname=" + PgDatabases.NameOf(target),
                "--format=custom",
                "--compress=6", // a gzip level: pg_dump 15 (Debian's) knows no zstd
                "--snapshot=" + snapshotId,
                "--schema=" + target.Schema,
                "--no-owner",
                "--no-privileges",
                "--file=" + part,
            ]);
}
