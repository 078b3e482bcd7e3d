using QuavaRix.Legacy;

namespace QuavaRix.Migration.Bridge;

/// <summary>How a migration ended. Only the first three outcomes let the app open.</summary>
public enum MigrationOutcomeKind
{
    /// <summary>There was old data, and it is now in the new database.</summary>
    Migrated,

    /// <summary>There was nothing old: this is a first install.</summary>
    FreshInstall,

    /// <summary>The old data had already been moved by an earlier run.</summary>
    AlreadyMigrated,

    /// <summary>Nothing moved — the database was left exactly as found.</summary>
    Blocked,

    /// <summary>The migration stopped part-way; the backup is the way back.</summary>
    Failed,
}

/// <summary>
/// The result of one <see cref="MigrationOrchestrator.RunAsync"/> call.
/// </summary>
public sealed record MigrationOutcome(
    MigrationOutcomeKind Kind,
    string Message,
    string? BackupZip = null,
    string? BackupCopy = null,
    string? ReportFile = null,
    LegacyLicenceImport? Licence = null,
    MigrationReport? Report = null)
{
    /// <summary>True when the app may go ahead and open.</summary>
    public bool CanContinue => Kind is MigrationOutcomeKind.Migrated
        or MigrationOutcomeKind.FreshInstall
        or MigrationOutcomeKind.AlreadyMigrated;
}

/// <summary>
/// What the app can carry across from the licence that shipped with the old one.
///
/// <para>The token is packaged here for inspection and the report; <see cref="ToString"/> never
/// prints it.</para>
/// </summary>
public sealed record LegacyLicenceImport(
    LegacyLicenceFacts Facts,
    string? Token,
    string? ComputedMachineId,
    bool MachineIdMatches,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Only whether a token exists is printed, so logging this record or dropping it into a report
    /// never exposes the token itself; Facts and the computed machine id are left out as well.
    /// </summary>
    public override string ToString() =>
        $"LegacyLicenceImport {{ HasToken = {Token is not null}, MachineIdMatches = {MachineIdMatches}, Warnings = {Warnings.Count} }}";
}
