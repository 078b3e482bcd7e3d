namespace QuavaRix.Migration.Bridge;

/// <summary>
/// The steps of a migration, in the order they run and are listed. The first two characters of a
/// name are the step's code in error codes (M0 … M9, MV for the move into the new database), so
/// the desktop's migration screen lists and names these same steps.
/// </summary>
public enum MigrationStep
{
    M0Detect,
    M1Preflight,
    M2Integrity,
    M3Backup,
    M4Fingerprint,
    M5LegacyUpgrade,
    M6Extension,
    MVMoveToDatabase,
    M7Verify,
    M8LicenceImport,
    M9Record,
}

/// <summary>How a step stands in a progress report.</summary>
public enum StepState
{
    Running,
    Done,
    Skipped,
    Failed,
}
