namespace QuavaRix.Data.Replication;

/// <summary>Used where nothing comes in from outside — the database there is never a branch's copy.</summary>
public sealed class NoMasterRules : IMasterRules
{
    public static readonly NoMasterRules Instance = new();

    /// <summary>
    /// Nothing to recompute, as no merged rows come from a branch here.
    /// </summary>
    public void Recompute(DbSession session, IReadOnlyList<RowChange> merged)
    {
    }
}
