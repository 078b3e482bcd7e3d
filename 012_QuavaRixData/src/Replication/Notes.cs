namespace QuavaRix.Data.Replication;

/// <summary>What was decided for one ChangeSet: its status, its refusals and issues, and the rows it wants recorded.</summary>
internal sealed class MasterNote
{
    public MasterNote(ChangeSet change)
    {
        Change = change;
        // A note starts accepted; refusals and issues found later may change the status.
        Status = "accepted";
    }

    public ChangeSet Change { get; }

    public string Status { get; set; }

    public List<FeedRefusal> Refusals { get; } = new();

    public List<string> Issues { get; } = new();

    /// <summary>The master sequence recorded for this ChangeSet.</summary>
    public long Seq { get; set; }

    /// <summary>
    /// What to record of a row accepted, keyed by table, id and operation.
    /// </summary>
    public Dictionary<(string Table, string Id, string Op), (object? Row, object? Versions)> Wanted { get; } = new();

    /// <summary>Rows the sender sent again.</summary>
    public List<(string Table, string Id, string Op, string Device, string DeviceId, long? Branch)> Duplicates { get; } = new();

    /// <summary>The feed sequences of refused rows to be answered back down.</summary>
    public HashSet<long> ReceivedRefused { get; } = new();
}

/// <summary>What came of one ChangeSet submitted: accepted (all of it, or part, with the refusals for the rest), or rejected outright.</summary>
public sealed record ApplyResult(
    string Txn,
    long Seq,
    string Status,
    IReadOnlyList<FeedRefusal> Refusals,
    IReadOnlyList<string> Issues,
    bool Replayed)
{
    /// <summary>
    /// A missing origin becomes an empty Txn; replayed says the result came from a set already
    /// applied.
    /// </summary>
    public static ApplyResult From(FeedEntry entry, bool replayed) => new(entry.Origin ?? string.Empty, entry.Seq, entry.Status, entry.Refusals, entry.Issues, replayed);
}
