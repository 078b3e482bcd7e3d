using QuavaRix.Core;

namespace QuavaRix.Backup;

/// <summary>
/// The two log files the backup system writes to. Backup failures are written to their
/// own log — never to the sync adapter's "[Sync] Error" log, which would mislabel a
/// backup problem as a sync one.
/// </summary>
public sealed class BackupLogs(BackupFolders folders, IClock clock)
{
    public void Backup(string message) => Append(folders.BackupLogFile, $"[{LegacyDates.ToIso(clock.LocalNow)}] {message}\n");

    public void Error(string error, string? stack = null) =>
        Append(folders.ErrorLogFile, $"[{LegacyDates.ToIso(clock.LocalNow)}] BACKUP: {error}\n{stack}\n\n");

    private static void Append(string file, string text)
    {
        try
        {
            // Creating the folder on every append lets logging work even if the backups folder was
            // deleted while running.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.AppendAllText(file, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A log that cannot be written must never bring the POS down.
        }
    }
}
