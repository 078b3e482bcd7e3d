/*
 * Wraps another ILocalBackups and passes every call straight through, except that CreateBackup and
 * CreateLocalBackup route their result through Copied. When the inner backups folder is detected
 * as cloud-synced, Copied copies the new backup and any .json description beside it into a folder
 * on this PC. It then logs the copy and trims that folder to the newest KeepCopies backups.
 * Failures there are only logged, so the returned path is always the inner result. Copies lists
 * the kept copies, newest first.
 */
using QuavaRix.Core;

namespace QuavaRix.Backup;

/// <summary>
/// Keeps a copy of each backup on this PC as well when the backups folder is a
/// cloud-syncing one.
/// </summary>
public sealed class LocalCopyBackups : ILocalBackups
{
    public const int KeepCopies = 5;

    private readonly ILocalBackups _inner;
    private readonly string _copiesFolder;
    private readonly Func<string, SyncedFolder?> _detect;

    public LocalCopyBackups(ILocalBackups inner, string copiesFolder, Func<string, SyncedFolder?>? detect = null)
    {
        _inner = inner;
        _copiesFolder = copiesFolder;
        // Without an injected detector, SyncedFolders.Detect checks the real environment variables
        // and folder attributes.
        _detect = detect ?? (path => SyncedFolders.Detect(path));
    }

    /// <summary>The folder on this PC the copies are kept in.</summary>
    public string CopiesFolder => _copiesFolder;

    /// <summary>The provider the backups folder syncs to, or null.</summary>
    public SyncedFolder? Synced => _detect(_inner.Folders.BackupsFolder);

    public BackupFolders Folders => _inner.Folders;
    public string BackupDirectory() => _inner.BackupDirectory();

    public string? CreateBackup() => Copied(_inner.CreateBackup());
    public string? CreateLocalBackup() => Copied(_inner.CreateLocalBackup());

    public IReadOnlyList<LocalBackup> ListBackups() => _inner.ListBackups();

    public string? Delete(string path) => _inner.Delete(path);

    /// <summary>
    /// This prunes only the inner backups folder; the copies on this PC are trimmed separately in
    /// Copied.
    /// </summary>
    public void Prune(int keep = 5) => _inner.Prune(keep);

    /// <summary>The copies kept on this PC, newest first.</summary>
    public IReadOnlyList<string> Copies()
    {
        try
        {
            return Directory.Exists(_copiesFolder)
                ? new DirectoryInfo(_copiesFolder)
                    .EnumerateFiles()
                    .Where(IsBackup)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Select(f => f.FullName)
                    .ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable copies folder gives an empty list instead of an exception.
            return [];
        }
    }

    private string? Copied(string? backup)
    {
        // No backup was made, so there is nothing to copy and null passes through.
        if (backup is null) return backup;
        var synced = Synced;
        // Synced runs detection again for each backup, so moving the backups folder into or out of
        // a synced location takes effect at the next backup.
        if (synced is null) return backup;

        try
        {
            Directory.CreateDirectory(_copiesFolder);

            var copy = Path.Combine(_copiesFolder, Path.GetFileName(backup));
            File.Copy(backup, copy, overwrite: true);

            var meta = backup + ".json";
            if (File.Exists(meta)) File.Copy(meta, copy + ".json", overwrite: true);

            new BackupLogs(_inner.Folders, SystemClock.Instance)
                .Backup($"The backups folder is in {synced.Provider}: a copy was kept on this PC: {copy}");

            // This keeps the newest KeepCopies files by last write time. For example, with 7
            // backups the 2 oldest are deleted, along with their .json files.
            foreach (var old in new DirectoryInfo(_copiesFolder)
                     .EnumerateFiles()
                     .Where(IsBackup)
                     .OrderByDescending(f => f.LastWriteTimeUtc)
                     .Skip(KeepCopies))
            {
                old.Delete();
                if (File.Exists(old.FullName + ".json")) File.Delete(old.FullName + ".json");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only the copy failed: the backup itself exists, so its path is still returned.
            new BackupLogs(_inner.Folders, SystemClock.Instance)
                .Error($"Keeping a copy of the backup on this PC failed: {ex.Message}", null);
        }

        return backup;
    }

    private static bool IsBackup(FileInfo file) =>
        file.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
        || file.Extension.Equals(".quavarix", StringComparison.OrdinalIgnoreCase);
}
