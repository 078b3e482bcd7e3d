using QuavaRix.Migration.Move;

namespace QuavaRix.Migration.Bridge;

public sealed partial class LegacyBridge
{
    /// <summary>
    /// Goes on with a move its marker records as unfinished. A marker at "ready" whose scratch copy
    /// is still there moves that same image (PostgresMove resumes the tables it had not copied);
    /// otherwise the image is built again from the verified safety copy, after whatever a lost
    /// image had half-moved is removed from the new database.
    /// </summary>
    private MigrationOutcome Resume(MoveMarker marker)
    {
        Note(MigrationStep.M0Detect, StepState.Done, "a move that stopped at \"" + marker.Stage + "\" goes on");
        foreach (var step in new[] { MigrationStep.M1Preflight, MigrationStep.M2Integrity, MigrationStep.M3Backup, MigrationStep.M4Fingerprint })
        {
            Note(step, StepState.Done, MigrationProgress.DoneBefore);
        }

        if (marker.Stage == "ready" && File.Exists(marker.Scratch))
        {
            Note(MigrationStep.M5LegacyUpgrade, StepState.Done, MigrationProgress.DoneBefore);
            Note(MigrationStep.M6Extension, StepState.Done, MigrationProgress.DoneBefore);
            return MoveAndFinish(marker);
        }

        if (marker.Stage != "preparing")
        {
            PostgresMove.ResetUnfinished(Target!);
        }

        return PrepareAndMove(marker);
    }
}
