/*
 * Runs the first-start data migration through a LegacyBridge and turns its result into the
 * start-up's own outcome kinds, error codes and summary lines. IsRequired decides whether a run is
 * needed: with a move target it asks the bridge, otherwise it opens the database file read-only
 * and checks its schema markers. RunAsync runs the bridge on a worker thread with a Reporter that
 * turns each bridge progress report into a step report and remembers the last and the failed step.
 * Map then uses that failed step to build error codes, and Summary compares the before and after
 * figures from the bridge's report.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using QuavaRix.Legacy;
using QuavaRix.Migration.Bridge;
using Microsoft.Data.Sqlite;
using MoveReport = QuavaRix.Migration.Bridge.MoveReport;
using BridgeOutcome = QuavaRix.Migration.Bridge.MigrationOutcome;
using BridgeOutcomeKind = QuavaRix.Migration.Bridge.MigrationOutcomeKind;
using LegacyMigrationProgress = QuavaRix.Migration.Bridge.MigrationProgress;
using LegacyStep = QuavaRix.Migration.Bridge.MigrationStep;

namespace QuavaRix.Desktop.Services;

public sealed class BridgeMigration : IMigrationProgress
{
    private readonly LegacyPaths _paths;
    /// <summary>
    /// Called once per RunAsync, so each run gets a fresh bridge.
    /// </summary>
    private readonly Func<LegacyBridge> _newBridge;
    /// <summary>
    /// Invoked again on each use, so IsRequired and MovesToNewDatabase follow whatever target the
    /// delegate returns at that moment; a null result means adoption in place rather than a move.
    /// </summary>
    private readonly Func<PostgreSqlTarget?> _moveTarget;
    /// <summary>
    /// Schema version expected for the chosen lineage; NeedsAdoption compares the value read by
    /// SchemaInfo.UserVersion against it.
    /// </summary>
    private readonly int _baseline;
    /// <summary>
    /// Key shared by the before and after last-number tables of a move report; Summary adds a
    /// last-invoice line only when the before table holds it.
    /// </summary>
    private const string LastInvoiceKey = "sales.invoice_number (last by id)";

    /// <summary>
    /// Wraps a fixed target in a delegate that always returns it, so a null target keeps this
    /// instance in adoption-in-place mode.
    /// </summary>
    public BridgeMigration(LegacyPaths paths, Func<LegacyBridge> newBridge, LegacyLineage lineage = LegacyLineage.Classic,
        PostgreSqlTarget? moveTarget = null) : this(paths, newBridge, () => moveTarget, lineage)
    {
    }

    public BridgeMigration(LegacyPaths paths, Func<LegacyBridge> newBridge, Func<PostgreSqlTarget?> moveTarget,
        LegacyLineage lineage = LegacyLineage.Classic)
    {
        _paths = paths;
        _newBridge = newBridge;
        _baseline = LegacyLineages.BaselineVersion(lineage);
        _moveTarget = moveTarget;
    }

    public bool IsRequired
    {
        get
        {
            // With a move target the bridge decides; without one, only the local file's schema
            // state counts.
            PostgreSqlTarget? moveTarget = _moveTarget();
            if (moveTarget is not null)
                return LegacyBridge.MoveRequired(_paths, moveTarget);
            return NeedsAdoption(_paths.DatabaseFile, _baseline);
        }
    }

    public bool MovesToNewDatabase => _moveTarget() is not null;

    public BridgeOutcome? LastOutcome { get; private set; }

    public async Task<MigrationOutcome> RunAsync(IProgress<MigrationStepReport>? progress, CancellationToken cancellationToken)
    {
        var reporter = new Reporter(progress);
        BridgeOutcome outcome;
        try
        {
            // The token goes to Task.Run only, so it can stop the bridge before it starts, but Run
            // itself never receives it; a cancellation that surfaces is rethrown to the caller
            // instead of being mapped to an outcome.
            var legacyBridge = await Task.Run(() => _newBridge().Run(reporter), cancellationToken).ConfigureAwait(false);
            outcome = legacyBridge;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (IncompatibleDatabaseException exception)
        {
            // A database written by a newer build gets its own code; if no step had reported a
            // failure yet, M6Extension is named as the failed step.
            AppLog.Error("First-run migration: database from a newer QuavaRix", exception);
            LastOutcome = null;
            return new MigrationOutcome(MigrationOutcomeKind.Failed, Array.Empty<MigrationSummaryLine>(), "MIG-NEWER-DB",
                "Your data was saved by a newer QuavaRix than this one. Nothing has been changed. Install the latest QuavaRix, or call Fenrelia support.",
                reporter.FailedStep ?? MigrationStep.M6Extension);
        }
        catch (Exception exception)
        {
            // Any other exception becomes MIG-UNEXPECTED, pointing at the failed step or else the
            // last step reported; LastOutcome is cleared so an earlier run's result is not left
            // behind.
            AppLog.Error("First-run migration", exception);
            LastOutcome = null;
            return new MigrationOutcome(MigrationOutcomeKind.Failed, Array.Empty<MigrationSummaryLine>(), "MIG-UNEXPECTED",
                "QuavaRix stopped unexpectedly while preparing your data (" + exception.Message + "). Your data has not been changed.",
                reporter.FailedStep ?? reporter.LastStep);
        }

        // LastOutcome holds the raw bridge result, with its backup zip and report paths, only when
        // the bridge returned normally.
        LastOutcome = outcome;
        AppLog.Info($"First-run migration: {outcome.Kind}. {outcome.Message}" +
                    (outcome.BackupZip is null ? string.Empty : " Safety copy: " + outcome.BackupZip) +
                    (outcome.ReportFile is null ? string.Empty : " Report: " + outcome.ReportFile));
        return Map(outcome, reporter.FailedStep);
    }

    /// <summary>
    /// An adoption in place succeeds with no summary; a fresh install and an earlier run become NoLegacy and AlreadyMigrated, the kinds the
    /// start-up goes on to the licence with; only a move into the new database compares totals and becomes NeedsAttention when any line differs.
    /// </summary>
    internal static MigrationOutcome Map(BridgeOutcome outcome, MigrationStep? failedStep)
    {
        switch (outcome.Kind)
        {
            // Must stay above the general Migrated case: a migration without a move report,
            // including one with a null Report, succeeds with no summary lines.
            case BridgeOutcomeKind.Migrated when outcome.Report?.Move is null:
                return new MigrationOutcome(MigrationOutcomeKind.Succeeded, Array.Empty<MigrationSummaryLine>());
            case BridgeOutcomeKind.FreshInstall:
                return new MigrationOutcome(MigrationOutcomeKind.NoLegacy, Array.Empty<MigrationSummaryLine>());
            case BridgeOutcomeKind.AlreadyMigrated:
                return new MigrationOutcome(MigrationOutcomeKind.AlreadyMigrated, Array.Empty<MigrationSummaryLine>());
            // Only moves reach here; for example customers.rows of 120 before and 118 after gives
            // a line with Matches false, which turns the whole outcome into NeedsAttention.
            case BridgeOutcomeKind.Migrated:
                var lines = Summary(outcome.Report);
                return new MigrationOutcome(
                    lines.All(l => l.Matches) ? MigrationOutcomeKind.Succeeded : MigrationOutcomeKind.NeedsAttention,
                    lines, ReportPath: outcome.ReportFile, BackupPath: outcome.BackupZip);
            case BridgeOutcomeKind.Blocked:
                // A block with no failed step reported is put on preflight, giving the code
                // MIG-M1-BLOCKED.
                var blocked = failedStep ?? MigrationStep.M1Preflight;
                return new MigrationOutcome(MigrationOutcomeKind.Blocked, Array.Empty<MigrationSummaryLine>(), "MIG-" + Code(blocked) + "-BLOCKED", outcome.Message, blocked);
            default:
                // Every other kind builds its code from the step: a failure at M3Backup gives
                // MIG-M3-BACKUP, a step without its own word ends in FAILED, and with no failed
                // step the enum's default value is used.
                var step = failedStep.GetValueOrDefault();
                return new MigrationOutcome(MigrationOutcomeKind.Failed, Array.Empty<MigrationSummaryLine>(), "MIG-" + Code(step) + "-" + FailureWord(step),
                    outcome.Message, step, outcome.ReportFile, outcome.BackupZip);
        }
    }

    public static bool NeedsAdoption(string databaseFile) => NeedsAdoption(databaseFile, 23);

    public static bool NeedsAdoption(string databaseFile, int baseline)
    {
        // A missing file means there is nothing to adopt.
        if (!File.Exists(databaseFile))
            return false;
        try
        {
            // Read-only and unpooled, so the check never writes to the file and no pooled
            // connection keeps it open after disposal.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databaseFile,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            // Adoption is needed when the version differs from the baseline or the
            // v2_schema_migrations table is absent; either case returns before the count query.
            if (SchemaInfo.UserVersion(connection) != baseline || !SchemaInfo.TableExists(connection, "v2_schema_migrations"))
                return true;
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM v2_schema_migrations WHERE id = $id";
            // Only the first entry of V2Schema.Migrations is looked for; a count of zero means the
            // table exists but that migration was never recorded.
            command.Parameters.AddWithValue("$id", V2Schema.Migrations[0].Id);
            return (long)command.ExecuteScalar()! == 0;
        }
        catch (SqliteException)
        {
            // A file SQLite cannot open or query is treated as needing adoption rather than
            // throwing.
            return true;
        }
    }

    /// <summary>
    /// Builds one line per listed figure present in the before figures; figures that are missing or
    /// do not parse as invariant-culture numbers are left out rather than shown empty.
    /// </summary>
    internal static IReadOnlyList<MigrationSummaryLine> Summary(MigrationReport report)
    {
        if (report is null)
            return Array.Empty<MigrationSummaryLine>();
        var lines = new List<MigrationSummaryLine>();
        // Both sides go through the same formatter and are compared as text, so values that format
        // alike match; without a move the destination copies the source and always matches, and a
        // figure missing after the move shows a dash and does not match.
        void Count(string key, string label, Func<decimal, string>? format = null)
        {
            // The default formatter casts the decimal to long, so counts are shown as whole
            // numbers.
            format ??= v => Fmt.Count((long)v);
            if (report.FiguresBefore.TryGetValue(key, out var before) &&
                decimal.TryParse(before, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                string source = format(value);
                string destination = source;
                MoveReport move = report.Move;
                if (move != null)
                {
                    destination = move.FiguresAfter.TryGetValue(key, out var after) &&
                                  decimal.TryParse(after, NumberStyles.Number, CultureInfo.InvariantCulture, out var value2)
                        ? format(value2) : "—";
                }
                lines.Add(new MigrationSummaryLine(label, source, destination, destination == source));
            }
        }
        Count("customers.rows", "Customers");
        Count("suppliers.rows", "Suppliers");
        Count("shops.rows", "Shops");
        Count("products.rows", "Products");
        Count("sales.rows", "Sales (invoices)");
        // Money and quantity figures pass their own formatter so they are not cast to long first.
        Count("sales.completed.total", "Total sales", v => Fmt.Money(v));
        Count("customers.balance", "Total customer khata", v => Fmt.Money(v));
        Count("suppliers.balance", "Total supplier payable", v => Fmt.Money(v));
        Count("products.quantity", "Stock quantity (all products)", Fmt.Qty);
        Count("stock.value_at_cost", "Stock value at cost", v => Fmt.Money(v));
        MoveReport move2 = report.Move;
        // The last invoice number is compared as raw strings without parsing; a missing after
        // value shows a dash and marks the line as not matching.
        if (move2 != null && move2.LastNumbersBefore.TryGetValue(LastInvoiceKey, out string? before2) && before2 is not null)
        {
            string after = move2.LastNumbersAfter.GetValueOrDefault(LastInvoiceKey) ?? "—";
            lines.Add(new MigrationSummaryLine("Last invoice number", before2, after, before2 == after));
        }
        return lines;
    }

    /// <summary>
    /// Takes the first two characters of the step name, so M7Verify gives M7 and MVMoveToDatabase
    /// gives MV; every step name needs a two-character prefix for codes to stay distinct.
    /// </summary>
    private static string Code(MigrationStep step) => step.ToString()[..2];

    private static string FailureWord(MigrationStep step) => step switch
    {
        MigrationStep.M2Integrity => "DAMAGED",
        MigrationStep.M3Backup => "BACKUP",
        MigrationStep.M5LegacyUpgrade => "UPGRADE",
        MigrationStep.M6Extension => "ROLLBACK",
        MigrationStep.MVMoveToDatabase => "MOVE",
        MigrationStep.M7Verify => "VERIFY",
        _ => "FAILED",
    };

    /// <summary>
    /// Maps the bridge's steps one for one onto the start-up's steps; any value not listed falls
    /// back to M9Record.
    /// </summary>
    internal static MigrationStep StepOf(LegacyStep step) => step switch
    {
        LegacyStep.M0Detect => MigrationStep.M0Detect,
        LegacyStep.M1Preflight => MigrationStep.M1Preflight,
        LegacyStep.M2Integrity => MigrationStep.M2Integrity,
        LegacyStep.M3Backup => MigrationStep.M3Backup,
        LegacyStep.M4Fingerprint => MigrationStep.M4Fingerprint,
        LegacyStep.M5LegacyUpgrade => MigrationStep.M5LegacyUpgrade,
        LegacyStep.M6Extension => MigrationStep.M6Extension,
        LegacyStep.MVMoveToDatabase => MigrationStep.MVMoveToDatabase,
        LegacyStep.M7Verify => MigrationStep.M7Verify,
        LegacyStep.M8LicenceImport => MigrationStep.M8LicenceImport,
        _ => MigrationStep.M9Record,
    };

    /// <summary>
    /// Handed to the bridge as its progress sink; LastStep is updated on every report and
    /// FailedStep only on a failed state, and RunAsync and Map read both after the run.
    /// </summary>
    private sealed class Reporter : IProgress<LegacyMigrationProgress>
    {
        private readonly IProgress<MigrationStepReport>? _target;
        public Reporter(IProgress<MigrationStepReport>? target) => _target = target;
        public MigrationStep? FailedStep { get; private set; }
        public MigrationStep LastStep { get; private set; }
        public void Report(LegacyMigrationProgress value)
        {
            var step = StepOf(value.Step);
            LastStep = step;
            // Any bridge state other than Running, Skipped or Failed is shown as Done.
            var state = value.State switch
            {
                StepState.Running => MigrationStepState.Running,
                StepState.Skipped => MigrationStepState.Skipped,
                StepState.Failed => MigrationStepState.Failed,
                _ => MigrationStepState.Done,
            };
            if (state == MigrationStepState.Failed)
                FailedStep = step;
            // Reports carrying a Done count are not logged; the other reports each give one log
            // line.
            if (value.Done is null)
                AppLog.Info($"Migration {value.Step} {value.State}{(value.Detail is null ? string.Empty : ": " + value.Detail)}");
            // Detail reaches the display only for skipped steps, steps done before and counted
            // progress with a positive total; skipped wins over the others, and any other detail
            // is dropped.
            string? detail = state switch
            {
                MigrationStepState.Skipped => "Already up to date",
                _ when value.Detail == "done before" => "Done before",
                _ when value.Done is not null && value.Total is not null && value.Total > 0 => value.Detail,
                _ => null,
            };
            // A null progress passed to RunAsync means reports are not passed on.
            _target?.Report(new MigrationStepReport(step, state, detail, value.Done, value.Total));
        }
    }
}
