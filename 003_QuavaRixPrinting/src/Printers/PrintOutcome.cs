namespace QuavaRix.Printing.Printers;

/// <summary>
/// What a print did: the route taken, whether it printed, and, when auto-print failed, the
/// reason, which <see cref="Banner"/> turns into the message shown to the user.
/// </summary>
public sealed record PrintOutcome(PrintRoute Route, bool Printed, string? AutoPrintProblem)
{
    /// <summary>
    /// Null when auto-print had no problem, so the banner only appears after a failure.
    /// </summary>
    public string? Banner => AutoPrintProblem is null
        ? null
        : $"Auto-print could not reach the printer. {AutoPrintProblem}";
}
