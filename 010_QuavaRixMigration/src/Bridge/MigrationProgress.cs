namespace QuavaRix.Migration.Bridge;

/// <summary>
/// One line of the migration's progress view.
///
/// <para>The orchestrator reports through this rather than touching a UI directly, so the same run can be
/// watched by a window, a console, or a test that simply collects the lines.</para>
/// </summary>
public sealed record MigrationProgress(
    MigrationStep Step,
    StepState State,
    string Title,
    string? Detail = null,
    long? Done = null,
    long? Total = null)
{
    /// <summary>The detail line for a step that found it had already been done.</summary>
    public const string DoneBefore = "done before";

    /// <summary>The operator-facing title of a step — what the window's checklist row says.</summary>
    public static string TitleOf(MigrationStep step) => step switch
    {
        MigrationStep.Detect => "Finding your QuavaRix data",
        MigrationStep.Preflight => "Checking this computer",
        MigrationStep.Integrity => "Checking your data is healthy",
        MigrationStep.Backup => "Making a safety backup",
        MigrationStep.Fingerprint => "Recording your totals",
        MigrationStep.LegacyUpgrade => "Bringing older data up to date",
        MigrationStep.Extend => "Preparing the new QuavaRix",
        MigrationStep.MoveToDatabase => "Moving your data to the new database",
        MigrationStep.Verify => "Confirming nothing changed",
        MigrationStep.Licence => "Keeping your licence",
        MigrationStep.Record => "Finishing",
        _ => step.ToString(),
    };
}
