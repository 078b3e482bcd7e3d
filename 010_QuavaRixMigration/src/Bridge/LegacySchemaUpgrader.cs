using QuavaRix.Data;
using QuavaRix.Data.Legacy;

namespace QuavaRix.Migration.Bridge;

/// <summary>
/// The real <see cref="ILegacySchemaUpgrader"/>. A thin adapter over the inert
/// <see cref="LegacySchemaService"/> in the read-only data layer.
///
/// <para>The lineage is handed in by the caller. Left at the default it runs the Classic v1
/// upgrade; set to <see cref="LegacyLineage.MultiCounter"/> it runs the MultiCounter chain.</para>
/// </summary>
public sealed class LegacySchemaUpgrader(LegacyLineage lineage = LegacyLineage.Classic) : ILegacySchemaUpgrader
{
    /// <summary>The lineage this upgrader runs — the orchestrator reads it to compare releases.</summary>
    public LegacyLineage Lineage { get; } = lineage;

    /// <summary>
    /// Succeeds only at baseline; a future or unrecognised file throws, so the caller never
    /// proceeds on a half-understood database.
    /// </summary>
    public LegacyUpgradeOutcome BringToBaseline(AgroDatabase database)
    {
        var result = LegacySchemaService.BringToBaseline(database, Lineage);
        if (!result.IsAtBaseline)
        {
            // Any non-baseline outcome other than FutureDatabase is reported as not being an
            // QuavaRix database.
            var reason = result.Outcome == LegacySchemaOutcome.FutureDatabase
                ? $"The database was written by a newer QuavaRix (version {result.FromVersion})."
                : "The file is not an QuavaRix database.";
            throw new InvalidOperationException(reason);
        }
        // Steps and warnings are passed through as the service returned them, for the report and
        // the operator.
        return new LegacyUpgradeOutcome(result.FromVersion, result.ToVersion, result.StepsRun, result.Warnings);
    }

    public void CreateFresh(AgroDatabase database)
    {
        // Uses the same lineage as the upgrade, so a fresh file and an upgraded one reach the same
        // baseline.
        database.Write(s => { LegacyBaseline.Create(s, Lineage); });
    }
}

/// <summary>The read-only data layer brings an old database to baseline — and nothing else.</summary>
public interface ILegacySchemaUpgrader
{
    /// <summary>The family this tree is upgrading to baseline; Classic by default.</summary>
    LegacyLineage Lineage => LegacyLineage.Classic;

    /// <summary>The upgrade report: versions and steps for the run, warnings for the operator.</summary>
    LegacyUpgradeOutcome BringToBaseline(AgroDatabase database);   // throws on a damaged/future file

    /// <summary>A first run with nothing to migrate: lay down a current, singly-stamped schema.</summary>
    void CreateFresh(AgroDatabase database);
}

/// <summary>
/// FromVersion equal to ToVersion with no steps means the file was already at baseline.
/// </summary>
public sealed record LegacyUpgradeOutcome(
    long FromVersion,
    long ToVersion,
    IReadOnlyList<string> Steps,
    IReadOnlyList<string> Warnings);
