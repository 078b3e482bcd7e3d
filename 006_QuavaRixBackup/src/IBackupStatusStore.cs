/*
 * Persists a BackupStatus: Save stores one value and Load reads it back.
 */
namespace QuavaRix.Backup;

public interface IBackupStatusStore
{
    BackupStatus Load();
    void Save(BackupStatus status);
}
