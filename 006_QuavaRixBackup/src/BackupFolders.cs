namespace QuavaRix.Backup;

/// <summary>
/// The folders the backup system writes to, under Documents — a backup that lives in the
/// same folder as the database is against the whole idea of a backup.
/// </summary>
public sealed record BackupFolders(
    string BackupsFolder,
    string ErrorLogFile,
    string TempFolder)
{
    public const string BackupsFolderName = "AgriPOS_Backups";

    /// <summary>
    /// Without a temp folder the system temp path is used; the error log sits directly in
    /// Documents, beside the backups folder rather than inside it.
    /// </summary>
    public static BackupFolders UnderDocuments(string documents, string? tempFolder = null) => new(
        Path.Combine(documents, BackupsFolderName),
        Path.Combine(documents, "agripos_errors.log"),
        tempFolder ?? Path.GetTempPath());

    public string BackupLogFile => Path.Combine(BackupsFolder, "backup_log.txt");
}
