namespace QuavaRix.Data.Replication;

/// <summary>One precisely diagnosed reason a change set could not land.</summary>
public sealed record FeedRefusal(
    string Code,
    string Message,
    string? Table = null,
    string? Ident = null,
    string? Column = null);
