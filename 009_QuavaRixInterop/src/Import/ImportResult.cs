namespace QuavaRix.Interop.Import;

/// <summary>What went in, what was already there, and what failed — counted, for the summary box.</summary>
public sealed record ImportResult(int Inserted, int Updated, int Skipped, int Failed, IReadOnlyList<string> Failures)
{
    /// <summary>Every row, whatever became of it.</summary>
    public int Total => Inserted + Updated + Skipped + Failed;

    /// <summary>
    /// Failure is judged by the message list, not by the Failed count, so the two can disagree if
    /// they are filled separately.
    /// </summary>
    public bool HasFailures => Failures.Count > 0;

    /// <summary>
    /// The title follows HasFailures, so it depends on the message list too.
    /// </summary>
    public string Title => HasFailures ? "Imported with problems" : "Imported";
}
