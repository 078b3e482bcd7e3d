namespace QuavaRix.Data.Server;

/// <summary>The outcome of the (at most one) elevated repair, with the port before and after so
/// the caller can say "the database returns on port 5433" when the probe had to move.</summary>
public sealed record RepairOutcome(ElevatedRunResult Run, ServerHealth Health,
    int? PortBefore, int? PortAfter, SetupStatus? Status)
{
    /// <summary>True when the repair moved the database because its port was taken.</summary>
    public bool PortMoved => PortBefore is { } before && PortAfter is { } after && before != after;
}
