namespace QuavaRix.Sync;

/// <summary>
/// Something the administrator should know about, with the date it was first seen. Kept in
/// <c>sync.*</c> keys.
/// </summary>
public sealed record SyncProblem(string Code, string Message, DateTimeOffset At, DateTimeOffset? Until = null);
