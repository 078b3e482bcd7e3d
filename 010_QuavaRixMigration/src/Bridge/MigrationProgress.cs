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
        MigrationStep.M0Detect => "Finding your QuavaRix data",
        MigrationStep.M1Preflight => "Checking this computer",
        MigrationStep.M2Integrity => "Checking your data is healthy",
        MigrationStep.M3Backup => "Making a safety backup",
        MigrationStep.M4Fingerprint => "Recording your totals",
        MigrationStep.M5LegacyUpgrade => "Bringing older data up to date",
        MigrationStep.M6Extension => "Preparing the new QuavaRix",
        MigrationStep.MVMoveToDatabase => "Moving your data to the new database",
        MigrationStep.M7Verify => "Confirming nothing changed",
        MigrationStep.M8LicenceImport => "Keeping your licence",
        MigrationStep.M9Record => "Finishing",
        _ => step.ToString(),
    };
}
