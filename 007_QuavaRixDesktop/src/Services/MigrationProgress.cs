using MigrationStep = QuavaRix.Migration.Bridge.MigrationStep;

namespace QuavaRix.Desktop.Services;

/// <summary>One progress line from an in-flight migration. Done / Total drive the bar; both null for
/// the indeterminate lines.</summary>
public sealed record MigrationStepReport(
    MigrationStep Step,
    MigrationStepState State,
    string? Detail = null,
    long? Done = null,
    long? Total = null);

/// <summary>One line of the after-summary: a figure before and after the migration and whether they
/// match.</summary>
public sealed record MigrationSummaryLine(string Label, string Before, string After, bool Matches);

/// <summary>What a migration ended with: its kind, the summary lines, and on failure the error code,
/// message and step.</summary>
public sealed record MigrationOutcome(
    MigrationOutcomeKind Kind,
    IReadOnlyList<MigrationSummaryLine> Summary,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    MigrationStep? FailedStep = null,
    string? ReportPath = null,
    string? BackupPath = null);

/// <summary>The contract the migration window binds to.</summary>
public interface IMigrationProgress
{
    /// <summary>Whether the window is needed at all.</summary>
    bool IsRequired { get; }

    /// <summary>Runs the steps in order, reporting each one, and returns how the run ended.</summary>
    Task<MigrationOutcome> RunAsync(IProgress<MigrationStepReport> progress, CancellationToken cancellationToken);

    /// <summary>True while this run is the one that moves the old data into a new database rather than
    /// upgrading it in place — its last step (MV) is the roll into the new database.</summary>
    public bool MovesToNewDatabase => false;
}

/// <summary>Nothing to do: the run succeeds at once with an empty summary.</summary>
public sealed class NoMigration : IMigrationProgress
{
    public bool IsRequired => false;

    /// <summary>
    /// Declaring this property here means a NoMigration seen only through IMigrationProgress
    /// reports the init value rather than the interface's default of false.
    /// </summary>
    public bool MovesToNewDatabase { get; init; }

    public Task<MigrationOutcome> RunAsync(IProgress<MigrationStepReport> progress, CancellationToken cancellationToken)
        => Task.FromResult(new MigrationOutcome(MigrationOutcomeKind.Succeeded, Array.Empty<MigrationSummaryLine>()));
}

/// <summary>Replays canned step timings for screenshots and testing. The ending chooses the branch:
/// success, a mismatching summary, a failure at a chosen step, or blocked at M0 with the
/// "old QuavaRix is still open" message.</summary>
public sealed class DemoMigration(MigrationOutcomeKind ending, MigrationStep failAt = MigrationStep.M6Extension) : IMigrationProgress
{
    public const string BlockedMessage =
        "The old QuavaRix is still open. Close it (check the taskbar), then press Retry. Nothing has been changed.";

    /// <summary>Per-step pause; 0 for immediate replay.</summary>
    public TimeSpan StepDelay { get; init; } = TimeSpan.FromMilliseconds(450);

    public bool MovesToNewDatabase { get; init; }

    public bool IsRequired => true;

    /// <summary>Sample summary in declaration order: every line matches unless <paramref name="allMatch"/>
    /// is false, which makes the customer total differ.</summary>
    public static IReadOnlyList<MigrationSummaryLine> SampleSummary(bool allMatch) =>
    [
        new("Customers", "1,240", "1,240", true),
        new("Suppliers", "86", "86", true),
        new("Products", "512", "512", true),
        new("Sales (invoices)", "18,431", "18,431", true),
        new("Total customer khata", "Rs. 4,812,350.00", allMatch ? "Rs. 4,812,350.00" : "Rs. 4,811,950.00", allMatch),
        new("Total supplier payable", "Rs. 2,140,900.50", "Rs. 2,140,900.50", true),
        new("Stock quantity (all products)", "9,812.5", "9,812.5", true),
        new("Last invoice number", "INV-018431", "INV-018431", true)
    ];

    public async Task<MigrationOutcome> RunAsync(IProgress<MigrationStepReport> progress, CancellationToken cancellationToken)
    {
        // A blocked run reports only M0 as failed and returns before any other step is reported,
        // which matches the message that nothing has been changed.
        if (ending == MigrationOutcomeKind.Blocked)
        {
            progress.Report(new MigrationStepReport(MigrationStep.M0Detect, MigrationStepState.Failed,
                "The old QuavaRix is still open."));
            return new MigrationOutcome(MigrationOutcomeKind.Blocked, Array.Empty<MigrationSummaryLine>(),
                "MIG-M0-BLOCKED", BlockedMessage, MigrationStep.M0Detect, null, null);
        }

        // Steps are replayed in the enum's declaration order, so reordering MigrationStep reorders
        // the demo.
        foreach (var step in Enum.GetValues<MigrationStep>())
        {
            // An in-place upgrade has no MV step.
            if (!MovesToNewDatabase && step == MigrationStep.MVMoveToDatabase) continue;

            // This check comes before the M5 skip, so choosing M5 as failAt ends in failure
            // instead of a skip. If failAt is MV and this run does not move to a new database, the
            // step is skipped and the run never fails.
            if (ending == MigrationOutcomeKind.Failed && step == failAt)
            {
                progress.Report(new MigrationStepReport(step, MigrationStepState.Failed, "Stopped: nothing was changed."));
                return new MigrationOutcome(MigrationOutcomeKind.Failed, Array.Empty<MigrationSummaryLine>(),
                    "MIG-M6-ROLLBACK", "The new tables could not be added (database is locked). The change was rolled back.",
                    step, null, null);
            }

            // M5 is always shown as skipped, so the demo also covers the skipped state.
            if (step == MigrationStep.M5LegacyUpgrade)
            {
                progress.Report(new MigrationStepReport(step, MigrationStepState.Skipped, "Already up to date"));
                continue;
            }

            if (step == MigrationStep.M6Extension)
            {
                // Each pass shows the count half done. For example, 1240 / 2 gives "Customers 620
                // / 1,240" with Done 620 and Total 1240.
                foreach (var (label, total) in new[] { ("Customers", 1240L), ("Products", 512L), ("Sales", 18431L) })
                {
                    progress.Report(new MigrationStepReport(step, MigrationStepState.Running, $"{label} {total / 2:N0} / {total:N0}", total / 2, total));
                    await Wait(cancellationToken);
                }
            }
            else if (step == MigrationStep.MVMoveToDatabase)
            {
                const long total = 1_458_134;
                // These are about 0, a quarter, a half, three quarters and all of the total, so
                // the bar moves in even jumps and ends full.
                foreach (var done in new long[] { 0, 364_533, 729_067, 1_093_600, 1_458_134 })
                {
                    progress.Report(new MigrationStepReport(step, MigrationStepState.Running, $"Records {done:N0} of {total:N0}", done, total));
                    await Wait(cancellationToken);
                }
            }
            else
            {
                progress.Report(new MigrationStepReport(step, MigrationStepState.Running));
                await Wait(cancellationToken);
            }
            // Every step that runs to the end is marked Done, after its Running lines.
            progress.Report(new MigrationStepReport(step, MigrationStepState.Done));
        }

        // Only a Succeeded ending gets the all-matching summary. Any other ending that reaches
        // this point returns its own kind, with the customer khata line differing.
        return new MigrationOutcome(ending, SampleSummary(ending == MigrationOutcomeKind.Succeeded),
            ReportPath: null, BackupPath: @"Documents\AgriPOS_Backups\AgriPOS_PreV2_20261014_0915.zip");
    }

    /// <summary>
    /// Passing the token means cancelling while waiting throws from Task.Delay and ends the run.
    /// With a zero delay nothing waits, so cancelling has no effect.
    /// </summary>
    private Task Wait(CancellationToken cancellationToken)
        => StepDelay > TimeSpan.Zero ? Task.Delay(StepDelay, cancellationToken) : Task.CompletedTask;
}
