/*
 * Tests the first-start bridge over a 1.x shop file that LegacyShop builds at user_version 20. A
 * normal run must upgrade the file in place to version 23. It must also keep a safety copy still
 * at version 20 with no v2_ tables, leave the financial figures unchanged, and write the migration
 * record and report. A run while the 1.x program is reported running must stop without changing
 * the file. So must a run over a file with overwritten pages. Each of these refusals is proved by
 * comparing SHA-256 hashes of the file taken before and after.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using QuavaRix.Data;
using QuavaRix.Migration.Bridge;
using QuavaRix.Migration.Reconciliation;

namespace QuavaRix.Tests.Migration;

/// <summary>The first start over a 1.x shop: LegacyBridge.Run as BridgeMigration runs it, the file upgraded in place.</summary>
public sealed class LegacyBridgeTests
{
    [Fact]
    public void A_1x_shop_is_upgraded_in_place_with_a_safety_copy_its_figures_kept_and_the_record_written()
    {
        using var shop = new LegacyShop();
        // The figures are taken before the run, so any change the upgrade makes to money totals
        // shows as a difference afterwards.
        var before = FinancialSnapshot.Of(shop.Paths.DatabaseFile);
        var steps = new LegacyShop.Steps();

        var outcome = shop.Bridge().Run(steps);

        Assert.Equal(MigrationOutcomeKind.Migrated, outcome.Kind);
        Assert.StartsWith(shop.Paths.BackupsFolder, outcome.BackupZip);
        Assert.Equal(20, outcome.Report!.SourceUserVersion);
        Assert.True(File.Exists(outcome.ReportFile));
        // The safety copy is the 1.x file as it was: version 20, no V2 tables.
        using (var copy = new SqliteConnection($"Data Source={outcome.BackupCopy};Mode=ReadOnly;Pooling=False"))
        {
            copy.Open();
            Assert.Equal(20, SchemaInfo.UserVersion(copy));
            Assert.DoesNotContain(SchemaInfo.Tables(copy), t => t.StartsWith("v2_", StringComparison.Ordinal));
        }

        Assert.Empty(before.DifferencesFrom(FinancialSnapshot.Of(shop.Paths.DatabaseFile)));
        // 425.5 is the sum of the three 1.x sales' totals, 100 + 250 + 75.5, recorded in the
        // report before the upgrade and parsed with the invariant culture.
        Assert.Equal(425.5m, decimal.Parse(outcome.Report.FiguresBefore["sales.completed.total"], System.Globalization.CultureInfo.InvariantCulture));
        var db = new AgroDatabase(shop.Paths.DatabaseFile, LegacyShop.Clock);
        try
        {
            Assert.Equal(23L, db.Read(s => Convert.ToInt64(s.Scalar("PRAGMA user_version"))));
            Assert.Equal("migrated", db.Read(s => s.Scalar("SELECT outcome FROM v2_migration_log")));
            // LegacyShop dropped supplier_notes from the 1.x file, so finding it here shows the
            // upgrade created it.
            Assert.True(db.Read(s => s.TableExists("supplier_notes")));
        }
        finally
        {
            db.ReleaseFileHandles();
        }

        Assert.Contains(steps.Lines, l => l is { Step: MigrationStep.M5LegacyUpgrade, State: StepState.Done, Detail: "20 → 23" });
        Assert.Equal((MigrationStep.M9Record, StepState.Done), (steps.Lines[^1].Step, steps.Lines[^1].State));
    }

    [Fact]
    public void The_1x_program_still_running_blocks_the_run_and_nothing_is_touched()
    {
        using var shop = new LegacyShop();
        shop.LegacyRunning = true;
        var hash = Sha256(shop.Paths.DatabaseFile);

        var outcome = shop.Bridge().Run(new LegacyShop.Steps());

        Assert.Equal(MigrationOutcomeKind.Blocked, outcome.Kind);
        Assert.False(outcome.CanContinue);
        Assert.Equal(hash, Sha256(shop.Paths.DatabaseFile));
        // The backups folder is never created, so the block came before any safety copy was made.
        Assert.False(Directory.Exists(shop.Paths.BackupsFolder));
    }

    [Fact]
    public void A_damaged_file_is_refused_at_the_integrity_step_and_left_as_it_was()
    {
        using var shop = new LegacyShop();
        using (var file = new FileStream(shop.Paths.DatabaseFile, FileMode.Open, FileAccess.Write))
        {
            // Pages 2 and 3 (the first tables' b-tree roots) overwritten: the header still says SQLite.
            file.Position = 4096;
            file.Write(Enumerable.Repeat((byte)0x5A, 8192).ToArray());
        }

        var hash = Sha256(shop.Paths.DatabaseFile);
        var steps = new LegacyShop.Steps();

        var outcome = shop.Bridge().Run(steps);

        Assert.Equal(MigrationOutcomeKind.Failed, outcome.Kind);
        Assert.Contains(steps.Lines, l => l is { Step: MigrationStep.M2Integrity, State: StepState.Failed });
        // The refused run leaves the file byte for byte as it was before the run.
        Assert.Equal(hash, Sha256(shop.Paths.DatabaseFile));
    }

    /// <summary>
    /// Hashes the whole file, so a write anywhere in it changes the result.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
}
