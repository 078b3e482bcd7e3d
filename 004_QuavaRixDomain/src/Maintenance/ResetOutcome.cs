namespace QuavaRix.Domain.Maintenance;

/// <param name="Removed">Rows removed across every table.</param>
/// <param name="BackupPath">The file written before anything was removed.</param>
/// <param name="Tables">What each table held when it was cleared.</param>
/// <param name="Message">The sentence shown about what changed.</param>
public sealed record ResetOutcome(
    ResetScope Scope,
    int Removed,
    string BackupPath,
    IReadOnlyList<ClearedTable> Tables,
    string Message)
{
    /// <summary>
    /// Fixed for every scope, because each reset changes data the running app has already loaded.
    /// </summary>
    public string ReopenNotice => DataResetMessages.CloseAndReopen;
}
