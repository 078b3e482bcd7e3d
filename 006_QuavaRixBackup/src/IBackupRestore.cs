using QuavaRix.Domain.Access;

namespace QuavaRix.Backup;

/// <summary>Restores the data from a backup.</summary>
public interface IBackupRestore
{
    /// <summary>
    /// Raised after the data is replaced with a backup, so everything reading it
    /// from memory - user accounts, store settings, stock levels, open sessions -
    /// is read again. Without it the screens overwrite the restored data with what
    /// they had before restoring, undoing the restore.
    /// </summary>
    event EventHandler Restored;

    /// <summary>Restores the given backup. Returns the safety backup made just
    /// before (the data it replaced), or null when that failed.</summary>
    string? Restore(string path);

    /// <summary>
    /// Restores on behalf of an administrator. The permission is checked first,
    /// and the safety backup is attributed to them. The other overload is for
    /// callers that have no operator.
    /// </summary>
    string? Restore(UserAccount actor, Permissions permissions, string path);
}
