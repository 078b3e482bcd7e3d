namespace QuavaRix.Backup;

/// <summary>
/// Makes, lists and removes the backups kept in the backups folder.
/// </summary>
public interface ILocalBackups
{
    BackupFolders Folders { get; }

    string BackupDirectory();

    /// <summary>Makes a backup; the path of the file, or null when none was made.</summary>
    string? CreateBackup();

    /// <summary>An on-demand backup.</summary>
    string? CreateLocalBackup();

    /// <summary>
    /// The backups currently in the backups folder.
    /// </summary>
    IReadOnlyList<LocalBackup> ListBackups();

    /// <summary>Erases the backup and its description.</summary>
    string? Delete(string path);

    /// <summary>The retention prune after a successful backup: at most
    /// <paramref name="keep"/> kept, oldest removed first.</summary>
    void Prune(int keep = 5);
}
