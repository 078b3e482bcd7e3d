namespace QuavaRix.Licensing;

/// <summary>
/// One stored restore point — metadata only. The server never returns the backup
/// file itself: a restore is performed on the device that wants to be restored,
/// which holds its own copy.
/// </summary>
/// <param name="Id">The key the delete and download endpoints expect.</param>
/// <param name="Filename">The backup's file name, verbatim.</param>
/// <param name="Size">The server's size string, verbatim (e.g. <c>8.20MB</c>).</param>
/// <param name="CreatedAt">When it was taken, exactly as the server wrote it.</param>
/// <param name="ThisDevice">Whether this machine produced the backup — the only one it can restore.</param>
public sealed record BackupEntry(long Id, string Filename, string Size, string CreatedAt, bool ThisDevice)
{
    /// <summary>
    /// <see cref="CreatedAt"/> parsed as an instant, or <see langword="null"/> —
    /// the server's zone word ("WAT") is not portably parseable (T-81), so this
    /// reads it through the app's one tolerant parser instead.
    /// </summary>
    public DateTimeOffset? CreatedAtInstant => LicenceDates.TryParseInstant(CreatedAt);
}
