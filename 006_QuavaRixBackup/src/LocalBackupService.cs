using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Backup;

/// <summary>Quick local safety copies of the database, kept in <c>Backups\</c>.</summary>
public sealed class LocalBackupService(AgroDatabase database, BackupFolders folders, IClock clock) : ILocalBackups
{
    private readonly AgroDatabase db = database;
    private readonly BackupFolders folders = folders;
    private readonly IClock clock = clock;
    /// <summary>
    /// Both services write through their own BackupLogs over the same folders and clock.
    /// </summary>
    private readonly BackupLogs _logs = new(folders, clock);

    /// <summary>
    /// Tag in the names of pre-v2 safety copies. <see cref="Prune"/> never removes them, because they
    /// are the only recovery point for data written before v2.
    /// </summary>
    public const string PreV2Tag = "PreV2";

    public BackupFolders Folders => folders;
    public OnlineCopyReport? LastCopy { get; private set; }

    public string BackupDirectory()
    {
        Directory.CreateDirectory(folders.BackupsFolder);
        return folders.BackupsFolder;
    }

    /// <summary>
    /// A verified copy of the live file, zipped and named by local time. This is the single
    /// seam the quick backup, the shutdown prompt, the daily scheduler and the final-export safety all
    /// cross, so it carries the zip step: the verified copy is built beside the live file, compressed
    /// into one file in <c>Backups\</c>, and the raw copy is discarded — leaving only one
    /// <c>AgriPOS_*.zip</c> per backup. Null when the copy or the zip fails (logged, never shown raw).
    /// </summary>
    public string? CreateBackup()
    {
        // The raw copy sits beside the live file and shares its name. A crash between the copy and
        // the finally block can leave it behind, and the next backup's copy step uses the same
        // path.
        var copy = db.Path + ".snapshot";
        try
        {
            // A missing live file is not an error, so nothing is logged. The caller gets null, the
            // same result as a failed copy.
            if (!File.Exists(db.Path)) return null;
            // A consistent copy of the db as it stands, made online. Failures throw, so a bad
            // backup is never reported as saved.
            LastCopy = DatabaseSnapshot.CreateCompactCopyOnline(db, copy);
            // The name comes from local time. Two backups in the same time step resolve to the
            // same path, so the later zip meets the earlier file.
            var zip = Path.Combine(BackupDirectory(), LegacyBackupFormat.FileName(clock.LocalNow));
            // The zip is only built from a copy that was created without throwing, so no zip ever
            // wraps a copy that failed part way.
            LegacyBackupFormat.CreateZip(copy, zip);
            return zip;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logs.Error("create failed: " + ex.Message, ex.StackTrace);
            return null;
        }
        finally { TryDelete(copy); }   // the raw copy is temporary; only the zip is kept
    }

    /// <summary>Make a timestamped safety copy of the live database. Null if there is nothing to back up.</summary>
    public string? CreateLocalBackup() => CreateBackup();

    /// <summary>Existing local backups, newest first.</summary>
    public IReadOnlyList<LocalBackup> ListBackups()
    {
        // Listing never creates the folder, so a new install lists nothing instead of failing.
        if (!Directory.Exists(folders.BackupsFolder)) return Array.Empty<LocalBackup>();
        // Ordering is by last write time, not by the time in the name. Copying or touching a zip
        // changes where it falls.
        return new DirectoryInfo(folders.BackupsFolder).EnumerateFiles("*.zip")
            .Where(f => f.Name.EndsWith(".zip", StringComparison.Ordinal))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new LocalBackup(f.FullName, f.Name, f.LastWriteTime, f.Length))
            .ToList();
    }

    /// <summary>Delete one backup file. Returns a user-facing reason on failure, null on success.</summary>
    public string? Delete(string path)
    {
        try
        {
            File.Delete(path);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "Delete failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Keep only the most recent <paramref name="keep"/> backups, oldest removed. Pre-v2 safety copies
    /// (<see cref="PreV2Tag"/>) are the only recovery point for pre-v2 data and never age out.
    /// </summary>
    public void Prune(int keep = 5)
    {
        try
        {
            // Skip runs before the tag filter, so tagged copies still take up places among the
            // newest kept. An older untagged file is not moved up to fill their slot. With keep =
            // 0, every untagged zip is removed.
            var stale = ListBackups().Skip(keep).Where(b => !b.FileName.StartsWith("AgriPOS_PreV2_", StringComparison.Ordinal));
            // The first delete that fails ends the loop. Files after it stay until the next prune.
            foreach (var b in stale) File.Delete(b.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Cleanup must never hide the real result of a backup, so only I/O and access errors are
    /// swallowed here.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
