/*
 * Holds the status only in a field, so every saved value is lost when the process ends.
 */
namespace QuavaRix.Backup;

/// <summary>For tests and first run.</summary>
public sealed class InMemoryBackupStatusStore(BackupStatus? initial = null) : IBackupStatusStore
{
    private BackupStatus _status = initial ?? BackupStatus.Never;

    public BackupStatus Load() => _status;
    public void Save(BackupStatus status) => _status = status;
}
