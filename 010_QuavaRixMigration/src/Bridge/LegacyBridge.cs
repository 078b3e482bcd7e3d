/*
 * Brings an older SQLite data file into the V2 layout and returns a MigrationOutcome saying what
 * happened. Run blocks while the old build is open. Without MoveTarget it takes the in-place path
 * (FreshInstall, RegularOpen, Adopt), which backs up the file, rehearses the upgrade on a
 * temporary copy and puts the safety copy back on a difference or failure. With MoveTarget it
 * takes RunToPostgres, which writes a MoveMarker before building anything, then builds and extends
 * a scratch copy from the verified safety copy, moves it with PostgresMove, checks it with
 * MoveVerifier and records a finished key in PostgreSQL, advancing the marker's stage from
 * preparing to ready to recorded. Later runs read the marker and that key to resume, tidy up or
 * simply open. Log lines, warnings, layouts, archive details and timings gather in instance fields
 * and end up in the JSON report.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using QuavaRix.Backup;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Legacy;
using QuavaRix.Data.Postgres;
using QuavaRix.Data.Replication;
using QuavaRix.Legacy;
using QuavaRix.Migration.Move;
using QuavaRix.Migration.Reconciliation;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Migration.Bridge;

/// <summary>
/// Brings an older SQLite database into QuavaRix V2. Without a PostgreSQL target the legacy file is
/// upgraded in place. With a target it prepares and verifies a SQLite scratch copy and then moves that
/// prepared image into PostgreSQL. The marker record makes the move resumable, and a finished move is
/// only tidied up at the next start, never redone.
/// </summary>
public sealed partial class LegacyBridge
{
    /// <summary>The boot message when the PostgreSQL server is not reachable.</summary>
    private const string DatabaseUnreachable = "The new QuavaRix database did not answer, so QuavaRix changed nothing. Restart the PC and open QuavaRix again; if this stays, call Fenrelia support.";

    // The migration id that marks a database as already adopted by V2.
    private const string FoundationMigration = "2026_10_14_000001_v2_foundation";

    /// <summary>
    /// Collaborators fixed at construction: the path set that locates the legacy file, data folder,
    /// Documents, backups and preferences; the upgrader whose Lineage decides Baseline and the
    /// Multi-Counter checks; the probe for a running old build; and the clock whose LocalNow stamps
    /// log lines, backup names and reports.
    /// </summary>
    private readonly LegacyPaths _paths;
    private readonly ILegacySchemaUpgrader _upgrader;
    private readonly ILegacyProcessProbe _probe;
    private readonly IClock _clock;
    private readonly string _appVersion;
    /// <summary>
    /// Evaluated each time it is needed: in Extend when the first device row is inserted, and in
    /// ReadLicence when comparing with the licence's recorded machine. The constructor defaults it
    /// to LegacyMachineId.ForThisPc.
    /// </summary>
    private readonly Func<string> _machineId;
    /// <summary>
    /// Timestamped step lines and free-text notes. BuildReport copies the whole list into every
    /// report, so a failure report also shows the entries from the earlier steps of the run.
    /// </summary>
    private readonly List<string> _log = [];
    /// <summary>
    /// User-facing warnings gathered along the way: foreign-key counts, licence problems, and
    /// rename or record failures. They never stop a run, and BuildReport copies them into each
    /// report.
    /// </summary>
    private readonly List<string> _warnings = [];
    /// <summary>
    /// The Multi-Counter layout read before any change, either from the source file or from the
    /// marker. While it is null, BuildReport writes no MultiCounterReport, and
    /// CheckMultiCounterKept must not be called because it dereferences it.
    /// </summary>
    private MultiCounterLayout? _layoutBefore;
    /// <summary>
    /// Set by CheckMultiCounterKept, or read from the scratch copy in MoveAndFinish when still
    /// null, and reported next to the layout before.
    /// </summary>
    private MultiCounterLayout? _layoutAfter;
    /// <summary>
    /// Filled by ArchiveCounterOrders with one entry per table written, and cleared again if
    /// archiving fails part way. _archiveFile and _archiveSha are set only after the JSON file is
    /// complete.
    /// </summary>
    private readonly List<ArchivedTable> _archived = [];
    private string? _archiveFile;
    private string? _archiveSha;
    /// <summary>
    /// Kept from Run so that Note, which the PostgreSQL path uses instead of Run's local Report,
    /// reaches the same progress sink. It stays null when Run got no progress.
    /// </summary>
    private IProgress<MigrationProgress>? _progress;
    /// <summary>
    /// Seconds per stage, rounded to two decimals. Keys are the names passed to Lap ("M1" to "M7",
    /// "M9" and "move"), "move " plus each PostgresMove phase name, and "verify". A copy goes into
    /// each MoveReport.
    /// </summary>
    private readonly Dictionary<string, double> _seconds = new(StringComparer.Ordinal);

    public LegacyBridge(LegacyPaths paths, ILegacySchemaUpgrader upgrader, ILegacyProcessProbe probe,
        IClock clock, string appVersion, Func<string>? machineId = null)
    {
        _paths = paths;
        _upgrader = upgrader;
        _probe = probe;
        _clock = clock;
        _appVersion = appVersion;
        _machineId = machineId ?? LegacyMachineId.ForThisPc;
        // The default probe resolves the path to its full form, takes its root (the drive) and
        // returns that drive's available bytes. It is set in the constructor, so an init
        // assignment of FreeSpace in an object initializer replaces it afterwards.
        FreeSpace = path => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
    }

    /// <summary>Below this size the database gets PRAGMA integrity_check as well as quick_check.</summary>
    public long FullIntegrityLimitBytes { get; init; } = 200L << 20;

    private LegacyLineage Lineage => _upgrader.Lineage;

    /// <summary>
    /// The user_version the upgrader's lineage brings a file to. A file that carries the foundation
    /// migration at exactly this version needs only a regular open; a lower one is adopted; a
    /// higher one is refused as written by a newer edition.
    /// </summary>
    private int Baseline => LegacyLineages.BaselineVersion(Lineage);

    /// <summary>
    /// The Multi-Counter lineage switches on the stale-till check, the layout capture before and
    /// after, and the archive of counter orders.
    /// </summary>
    private bool IsMultiCounter => Lineage == LegacyLineage.MultiCounter;

    /// <summary>Free-space probe; injectable so disk-full is testable.</summary>
    public Func<string, long> FreeSpace { get; init; }

    /// <summary>The PostgreSQL database the data moves into; without one the legacy file is upgraded in place.</summary>
    public PostgreSqlTarget? MoveTarget { get; init; }

    /// <summary>
    /// When true, a legacy file still holding its recorded sha256 after a verified move is renamed
    /// aside by RenameLegacy. A file whose bytes changed is left where it is, with a warning.
    /// </summary>
    public bool RenameLegacyFileAfterMove { get; init; } = true;

    /// <summary>
    /// Receives a fixed label (bridge:marker, bridge:chain, bridge:ready, bridge:verified,
    /// bridge:licence, bridge:recorded, bridge:renamed) at set points of the move, and is also
    /// handed on to PostgresMove.
    /// </summary>
    public Action<string>? Checkpoint { get; init; }

    /// <summary>
    /// Half the logical processors, kept between 1 and 4. For example, 12 processors give 6 and
    /// then 4, 3 give 1, and a single processor gives 0 and then 1. Both PostgresMove and
    /// MoveVerifier use this value.
    /// </summary>
    public int MoveParallelism { get; init; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    /// <summary>
    /// Dereferenced with ! only on the PostgreSQL path, which Run enters only when MoveTarget is
    /// set.
    /// </summary>
    private PostgreSqlTarget? Target => MoveTarget;

    /// <summary>Returns Blocked while the old build is still running.</summary>
    public MigrationOutcome Run(IProgress<MigrationProgress>? progress = null)
    {
        _progress = progress;
        // The in-place path's reporter. Every call, Running included, is logged with a local
        // timestamp and passed on without counts; the PostgreSQL path uses Note instead, which can
        // carry counts.
        void Report(MigrationStep step, StepState state, string? detail = null)
        {
            _log.Add($"{LegacyDates.ToIso(_clock.LocalNow)} {step} {state}{(detail is null ? string.Empty : ": " + detail)}");
            progress?.Report(new MigrationProgress(step, state, MigrationProgress.TitleOf(step), detail, null, null));
        }

        Report(MigrationStep.M0Detect, StepState.Running);
        // Checked before any branch, so while the old build runs no path reads preferences,
        // creates folders or opens either database.
        if (_probe.IsLegacyRunning())
        {
            Report(MigrationStep.M0Detect, StepState.Failed, "The old QuavaRix is still open.");
            return new MigrationOutcome(MigrationOutcomeKind.Blocked,
                "The old QuavaRix is still open. Close it (check the taskbar), then press Retry. Nothing has been changed.",
                null, null, null, null, null);
        }

        // With a target configured, the PostgreSQL path takes over completely, and the in-place
        // checks below are never reached, even when the legacy file is absent.
        if (MoveTarget is not null)
        {
            return RunToPostgres();
        }

        // No legacy file means a new installation on SQLite: the folder and schema are created
        // from nothing.
        if (!File.Exists(_paths.DatabaseFile))
        {
            return FreshInstall(Report);
        }

        if (IsMultiCounter)
        {
            // A PC whose preferences mark it as a secondary counter holds a stale copy, so the run
            // is blocked before that file is opened.
            var blockedNotice = StaleTillCopy();
            if (blockedNotice is not null)
            {
                Report(MigrationStep.M0Detect, StepState.Failed, blockedNotice);
                return new MigrationOutcome(MigrationOutcomeKind.Blocked,
                    "This PC was a till (another counter) of QuavaRix Multi-Counter. " +
                    "Its old copy of the data is out of date, so QuavaRix does not use it. Choose \"Set up this PC\" in the Start menu and make it a till, or call Fenrelia support to make it the main counter. " +
                    "Nothing has been changed.",
                    null, null, null, null, null);
            }
        }

        // Only a file that both carries the foundation migration and sits at exactly Baseline goes
        // to the regular open. A file adopted earlier at a lower version, an unadopted file, or
        // one that cannot be read (userVersion stays -1) all go through Adopt, whose own checks
        // then decide.
        if (IsAlreadyAdopted(out var userVersion) && userVersion == Baseline)
        {
            return RegularOpen(Report);
        }

        Report(MigrationStep.M0Detect, StepState.Done, $"user_version {userVersion}");
        return Adopt(Report);
    }

    private MigrationOutcome FreshInstall(Action<MigrationStep, StepState, string?> report)
    {
        report(MigrationStep.M0Detect, StepState.Done, "no existing data: new database");
        // The data folder must exist before the database file is opened in it. CreateFresh builds
        // the legacy side, and Extend adds the V2 layer on top.
        Directory.CreateDirectory(_paths.DataFolder);
        var database = new AgroDatabase(_paths.DatabaseFile, _clock);
        _upgrader.CreateFresh(database);
        Extend(database, report);
        database.ReleaseFileHandles();
        return new MigrationOutcome(MigrationOutcomeKind.FreshInstall, "A new QuavaRix database was created.", null, null, null, null, null);
    }

    private MigrationOutcome RegularOpen(Action<MigrationStep, StepState, string?> report)
    {
        report(MigrationStep.M0Detect, StepState.Done, "already adopted by QuavaRix V2");
        var database = new AgroDatabase(_paths.DatabaseFile, _clock);
        // A non-null freeze value means a move is in progress, as the log line says. Neither the
        // upgrade nor Extend runs then; only the log line records why.
        if (database.Read<string>(MoveFreeze.Read) is null)
        {
            // Runs on the live file without backups. This path is reached only when the file
            // already sits at Baseline with the foundation migration, and Extend then runs the
            // schema step, backfill and device check again.
            _upgrader.BringToBaseline(database);
            Extend(database, report);
        }
        else
        {
            _log.Add("moving to QuavaRix Cloud: the upgrade and pending migrations wait for the move to end");
        }

        database.ReleaseFileHandles();
        return new MigrationOutcome(MigrationOutcomeKind.AlreadyMigrated, "Your data is ready.", null, null, null, null, null);
    }

    /// <summary>
    /// The in-place adopt: backups, a rehearsal of the upgrade on a copy, the upgrade of the real file,
    /// and a comparison of the two; any difference puts the safety copy back.
    /// </summary>
    private MigrationOutcome Adopt(Action<MigrationStep, StepState, string?> report)
    {
        var startedAt = LegacyDates.ToIso(_clock.LocalNow);
        var dbPath = _paths.DatabaseFile;
        report(MigrationStep.M1Preflight, StepState.Running, null);

        var size = new FileInfo(dbPath).Length;
        // The file size sets the space needed: three times it in the data folder and twice it in
        // Documents. For a 100 MB file that is 300 MB and 200 MB, and either shortfall blocks the
        // run before anything is written.
        if (FreeSpace(_paths.DataFolder) < size * 3 || FreeSpace(_paths.Documents) < size * 2)
        {
            report(MigrationStep.M1Preflight, StepState.Failed, "not enough free disk space");
            return new MigrationOutcome(MigrationOutcomeKind.Blocked,
                "This computer is almost out of disk space. Free some space, then press Retry. Nothing has been changed.",
                null, null, null, null, null);
        }

        // A probe file is written and removed in the data folder, so a folder the user cannot
        // write to blocks the run before any copy is made.
        if (!CanWrite(_paths.DataFolder, out var writeReason))
        {
            report(MigrationStep.M1Preflight, StepState.Failed, writeReason);
            return new MigrationOutcome(MigrationOutcomeKind.Blocked,
                "QuavaRix cannot write to its data folder. Sign in to Windows as the usual shop user, then try again. Nothing has been changed.",
                null, null, null, null, null);
        }

        // Any unfinished save is rolled back on the live file before the integrity check, so the
        // check, the backups and the fingerprint all see the rolled-back state. The original file
        // and journal are kept under pre-v2 first.
        RecoverHotJournal(dbPath);
        report(MigrationStep.M1Preflight, StepState.Done, null);

        report(MigrationStep.M2Integrity, StepState.Running, null);
        // Files under FullIntegrityLimitBytes (200 << 20 = 209,715,200 bytes by default) also get
        // the full integrity check: a 150 MB file gets both checks, a 300 MB file only the quick
        // one. The digests taken here are what both backups must match.
        var integrity = DatabaseVerifier.Verify(dbPath, fullIntegrityCheck: size < FullIntegrityLimitBytes);
        if (!integrity.IsHealthy)
        {
            report(MigrationStep.M2Integrity, StepState.Failed, integrity.IntegrityResult);
            return new MigrationOutcome(MigrationOutcomeKind.Failed,
                "Your data file looks damaged, so QuavaRix did not touch it. Please contact Fenrelia support — your data has not been changed.",
                null, null, null, null, null);
        }

        // Foreign-key violations are only counted into a warning; they never fail the adopt.
        if (integrity.ForeignKeyViolations > 0)
        {
            _warnings.Add($"{integrity.ForeignKeyViolations} foreign-key violation(s) found (legacy tolerates them; reported only).");
        }

        report(MigrationStep.M2Integrity, StepState.Done, integrity.IntegrityResult);
        if (IsMultiCounter)
        {
            // The layout is read before the backups or the upgrade, so CheckMultiCounterKept
            // compares against the untouched file.
            _layoutBefore = MultiCounterLayout.Read(dbPath);
            _log.Add("Multi-Counter layout: " + Describe(_layoutBefore));
        }

        report(MigrationStep.M3Backup, StepState.Running, null);
        // All three are assigned together inside the try. On an IO, access or verification failure
        // the run returns Failed before the live file has been touched, so no restore is needed.
        string copyPath;
        string zipPath;
        string copySha;
        try
        {
            (copyPath, zipPath, copySha) = MakeVerifiedBackups(dbPath, integrity.Digests);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BackupVerificationException)
        {
            report(MigrationStep.M3Backup, StepState.Failed, ex.Message);
            return new MigrationOutcome(MigrationOutcomeKind.Failed,
                "QuavaRix could not make a safe backup of your data, so it changed nothing. Free some disk space or contact support.",
                null, null, null, null, null);
        }

        report(MigrationStep.M3Backup, StepState.Done, zipPath);
        report(MigrationStep.M4Fingerprint, StepState.Running, null);
        // The fingerprint of the live file before the upgrade. Fail hands it to RestoreIfChanged,
        // which compares the file against it to decide whether a restore is needed.
        var before = Reconciler.Capture(dbPath);
        report(MigrationStep.M4Fingerprint, StepState.Done, $"{before.Digests.Count} tables");

        // A file newer than this build understands is refused with restore: false, because nothing
        // has been written to it at this point.
        if (before.UserVersion > Baseline)
        {
            report(MigrationStep.M5LegacyUpgrade, StepState.Failed, $"user_version {before.UserVersion}");
            return Fail("This data was saved by a newer edition of QuavaRix than this one understands. Nothing has been changed; please contact support.",
                before, null, copyPath, zipPath, copySha, startedAt, restore: false);
        }

        report(MigrationStep.M5LegacyUpgrade, StepState.Running, null);
        // The rehearsal and the real upgrade both see the same frozen time, so anything the
        // upgrade stamps from the clock comes out equal in both and the comparison at verify does
        // not flag it.
        var clock = new FixedClock(_clock.Now);
        // A unique temp name for each attempt; the finally below deletes it whether the upgrade
        // succeeds or throws.
        var rehearsal = Path.Combine(Path.GetTempPath(), $"quavarix-bridge-{Guid.NewGuid():N}.db");
        LegacyUpgradeOutcome upgrade;
        DatabaseState expected;
        try
        {
            // The upgrade is rehearsed on a copy first; the real file must come out the same.
            DatabaseSnapshot.CopyFile(copyPath, rehearsal);
            // The rehearsal starts from the verified safety copy rather than the live file, and
            // its handles are released before Capture reads it.
            var rehearsalDatabase = new AgroDatabase(rehearsal, clock);
            _upgrader.BringToBaseline(rehearsalDatabase);
            rehearsalDatabase.ReleaseFileHandles();
            expected = Reconciler.Capture(rehearsal);
            // The real file is upgraded only after the rehearsal has succeeded. If the rehearsal
            // throws, the live file is unchanged and RestoreIfChanged finds nothing to put back.
            upgrade = _upgrader.BringToBaseline(new AgroDatabase(dbPath, clock));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            report(MigrationStep.M5LegacyUpgrade, StepState.Failed, ex.Message);
            return Fail("QuavaRix could not bring your older data up to date. Your data has been put back exactly as it was.",
                before, null, copyPath, zipPath, copySha, startedAt, restore: true);
        }
        finally
        {
            TryDelete(rehearsal);
        }

        // The step is Skipped when the from and to versions are equal and Done otherwise; the
        // detail shows both versions, for example 7 → 9.
        report(MigrationStep.M5LegacyUpgrade, upgrade.FromVersion == upgrade.ToVersion ? StepState.Skipped : StepState.Done,
            $"{upgrade.FromVersion} → {upgrade.ToVersion}");

        var v2 = new AgroDatabase(dbPath, _clock);
        try
        {
            // Extend adds the V2 tables, row identities and device row to the real file. A failure
            // here puts the safety copy back, because the upgrade has already changed the file.
            Extend(v2, report);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            report(MigrationStep.M6Extension, StepState.Failed, ex.Message);
            v2.ReleaseFileHandles();
            return Fail("QuavaRix could not prepare your data. It has been put back exactly as it was.",
                before, upgrade, copyPath, zipPath, copySha, startedAt, restore: true);
        }

        v2.ReleaseFileHandles();

        report(MigrationStep.M7Verify, StepState.Running, null);
        var after = Reconciler.Capture(dbPath);
        // The real file is compared with the rehearsal, not with before, so the intended changes
        // of the upgrade count as expected rather than as differences. By now the real file has
        // also been through Extend; the rehearsal has not.
        var comparison = Reconciler.Compare(expected, after);
        if (!comparison.Preserved)
        {
            report(MigrationStep.M7Verify, StepState.Failed,
                string.Join("; ", comparison.DigestDifferences.Concat(comparison.FinancialDifferences).Take(5)));
            return Fail("QuavaRix found a difference after preparing your data, so it has put everything back exactly as it was. Please contact support.",
                before, upgrade, copyPath, zipPath, copySha, startedAt, restore: true,
                [.. comparison.DigestDifferences, .. comparison.FinancialDifferences]);
        }

        if (IsMultiCounter)
        {
            // Checked only after the general comparison has passed. A non-null message names the
            // first counter rule that broke.
            var kept = CheckMultiCounterKept(dbPath);
            if (kept is not null)
            {
                report(MigrationStep.M7Verify, StepState.Failed, kept);
                return Fail("QuavaRix found a difference in the counters' settings after preparing your data, so it has put everything back exactly as it was. Please contact support.",
                    before, upgrade, copyPath, zipPath, copySha, startedAt, restore: true, [kept]);
            }
        }

        report(MigrationStep.M7Verify, StepState.Done, "legacy tables and totals unchanged");
        if (IsMultiCounter)
        {
            // Counter orders are archived only once the data is verified, read from the upgraded
            // live file and written next to the zip.
            ArchiveCounterOrders(dbPath, zipPath);
        }

        report(MigrationStep.M8LicenceImport, StepState.Running, null);
        var licence = ReadLicence();
        // Licence problems mark the step Failed and become warnings, but the outcome is still
        // Migrated.
        report(MigrationStep.M8LicenceImport, licence.Warnings.Count == 0 ? StepState.Done : StepState.Failed,
            licence.Warnings.FirstOrDefault());
        _warnings.AddRange(licence.Warnings);

        report(MigrationStep.M9Record, StepState.Running, null);
        var migrationReport = BuildReport("migrated", startedAt, before, upgrade, copyPath, zipPath, copySha, []);
        // The report is written beside the zip, and the log row below serializes the same report
        // object with the same options, so the file and the row's report_json match.
        var reportFile = WriteReport(zipPath, migrationReport);
        new AgroDatabase(dbPath, _clock).Write(session => session.Execute(
            "INSERT INTO v2_migration_log (started_at, finished_at, source_user_version, outcome, report_json) VALUES (@startedAt, @finishedAt, @version, 'migrated', @json)",
            new
            {
                startedAt,
                finishedAt = migrationReport.FinishedAt,
                version = before.UserVersion,
                json = JsonSerializer.Serialize(migrationReport, ReportJson),
            }));
        report(MigrationStep.M9Record, StepState.Done, reportFile);
        return new MigrationOutcome(MigrationOutcomeKind.Migrated,
            "Your data has moved to the new QuavaRix. Everything was checked and nothing changed.",
            zipPath, copyPath, reportFile, licence, migrationReport);
    }

    /// <summary>Applies the V2 schema, seeds row identities and registers this device.</summary>
    private void Extend(AgroDatabase database, Action<MigrationStep, StepState, string?> report)
    {
        // The whole V2 step runs inside one session: schema, then the row-identity backfill, then
        // the device row. The device row is inserted only when v2_device is empty and the count
        // comes back as a long, so repeated runs add no second row.
        bool Work(DbSession session)
        {
            var applied = V2Schema.Apply(session, _appVersion);
            var seeded = RowIdentity.Backfill(session);
            if (session.Scalar("SELECT COUNT(*) FROM v2_device") is long devices && devices == 0)
            {
                session.Execute(
                    "INSERT INTO v2_device (install_id, machine_id, created_at, app_version) VALUES (@id, @machine, @now, @appVersion)",
                    new { id = Ids.New(), machine = _machineId(), now = LegacyDates.ToIso(_clock.LocalNow), appVersion = _appVersion });
            }

            _log.Add($"V2 migrations applied: {applied.Count}; identity spaces seeded or re-seeded: {seeded}");
            return true;
        }

        report(MigrationStep.M6Extension, StepState.Running, null);
        // TwoWay databases go through WriteSchemaMigration and others through plain Write; both
        // run the same Work.
        if (database.TwoWay)
        {
            database.WriteSchemaMigration<bool>(Work);
        }
        else
        {
            database.Write<bool>(Work);
        }

        report(MigrationStep.M6Extension, StepState.Done, null);
    }

    /// <summary>True while the move still needs to write to PostgreSQL: there is a marker mid-move, the
    /// legacy file has not been tidied away yet, or the new database is not reachable right now.
    /// A tidied move and a fresh install without a legacy file both return false.</summary>
    public static bool MoveRequired(LegacyPaths paths, PostgreSqlTarget target)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(target);
        // A marker on disk means a move is between stages, so the move is required whatever
        // PostgreSQL holds.
        if (MoveMarker.Read(paths) is not null)
        {
            return true;
        }

        try
        {
            // With no marker, a finished key in the move state gives false even when the legacy
            // file is still present.
            if (MoveStore.ReadState(target).ContainsKey("finished"))
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is NpgsqlException or PostgresDatabaseException)
        {
            // A PostgreSQL that cannot be reached, or that fails, counts as required instead of
            // throwing.
            return true;
        }

        // Otherwise the legacy file decides: present means a move has yet to start, absent means
        // there is nothing to move.
        return File.Exists(paths.DatabaseFile);
    }

    /// <summary>True when the move ran to its end.</summary>
    public static bool MoveFinished(PostgreSqlTarget target) => MoveStore.ReadState(target).ContainsKey("finished");

    /// <summary>
    /// Counted Running updates, such as "Records 1,000 of 5,000" with done 1000 and total 5000, go
    /// only to progress; every other call is also logged with a timestamp.
    /// </summary>
    private void Note(MigrationStep step, StepState state, string? detail = null, long? done = null, long? total = null)
    {
        // Running updates that carry a count only move the progress bar; they are not logged.
        if (state != StepState.Running || !done.HasValue)
        {
            _log.Add($"{LegacyDates.ToIso(_clock.LocalNow)} {step} {state}{(detail is null ? string.Empty : ": " + detail)}");
        }

        _progress?.Report(new MigrationProgress(step, state, MigrationProgress.TitleOf(step), detail, done, total));
    }

    private MigrationOutcome RunToPostgres()
    {
        Dictionary<string, string> target;
        try
        {
            // The move state is read first. If PostgreSQL cannot be reached, the run fails with
            // the fixed message before any file is touched.
            target = MoveStore.ReadState(Target!);
        }
        catch (Exception ex) when (ex is NpgsqlException or PostgresDatabaseException)
        {
            Note(MigrationStep.M0Detect, StepState.Failed, ex.Message);
            return new MigrationOutcome(MigrationOutcomeKind.Failed, DatabaseUnreachable, null, null, null, null, null);
        }

        var marker = MoveMarker.Read(_paths);
        if (target.ContainsKey("finished"))
        {
            // A finished move with a marker left over is tidied first. The recorded outcome is
            // returned only when the regular open also allows continuing; otherwise, or when no
            // readable report exists, the regular open's outcome is returned.
            MigrationOutcome? tidied = marker is null ? null : FinishTail(marker);
            var opened = RegularOpenOnPostgres(target);
            return tidied is not null && opened.CanContinue ? tidied : opened;
        }

        if (marker is not null)
        {
            // A marker without a finished key means an interrupted move, which is handed to Resume
            // with the marker as read.
            return Resume(marker);
        }

        if (target.Count > 0)
        {
            // The new database holds state but no marker exists: an earlier run whose own record was
            // lost. Its state goes, and this run starts again.
            _log.Add("an unfinished move without a marker was removed from the new database");
            PostgresMove.ResetUnfinished(Target!);
        }

        if (!File.Exists(_paths.DatabaseFile))
        {
            // Without a legacy file, a fresh database is built on a scratch SQLite file and moved
            // over.
            return FreshInstallOnPostgres();
        }

        if (IsMultiCounter)
        {
            var blockedNotice = StaleTillCopy();
            if (blockedNotice is not null)
            {
                Note(MigrationStep.M0Detect, StepState.Failed, blockedNotice);
                return new MigrationOutcome(MigrationOutcomeKind.Blocked,
                    "This PC was a till (another counter) of QuavaRix Multi-Counter. " +
                    "Its old copy of the data is out of date, so QuavaRix does not use it. Choose \"Set up this PC\" in the Start menu and make it a till, or call Fenrelia support to make it the main counter. " +
                    "Nothing has been changed.",
                    null, null, null, null, null);
            }
        }

        var isV2 = IsAlreadyAdopted(out var userVersion) && userVersion == Baseline;
        Note(MigrationStep.M0Detect, StepState.Done, isV2 ? "QuavaRix V2 data on SQLite" : $"user_version {userVersion}");
        // Kind v2-sqlite marks a file already running V2 on SQLite, and adopt marks anything else.
        // The kind travels in the marker and later decides whether the licence is imported.
        return AdoptToPostgres(isV2 ? "v2-sqlite" : "adopt");
    }

    /// <summary>
    /// The preparation of a move into PostgreSQL: preflight, integrity, verified backups and the
    /// fingerprint of the source, recorded in a marker before anything is built; the old file stays
    /// where it is until the move has been verified and recorded.
    /// </summary>
    private MigrationOutcome AdoptToPostgres(string kind)
    {
        var startedAt = LegacyDates.ToIso(_clock.LocalNow);
        var dbPath = _paths.DatabaseFile;
        // One stopwatch for the whole preparation; Lap stores each stage's time and restarts it.
        var timing = Stopwatch.StartNew();
        Note(MigrationStep.M1Preflight, StepState.Running);

        var size = new FileInfo(dbPath).Length;
        // This path asks for five times the file size in the data folder, against three for the
        // in-place adopt, and twice it in Documents: a 100 MB file needs 500 MB and 200 MB.
        if (FreeSpace(_paths.DataFolder) < size * 5 || FreeSpace(_paths.Documents) < size * 2)
        {
            Note(MigrationStep.M1Preflight, StepState.Failed, "not enough free disk space");
            return new MigrationOutcome(MigrationOutcomeKind.Blocked,
                "This computer is almost out of disk space. Free some space, then press Retry. Nothing has been changed.",
                null, null, null, null, null);
        }

        if (!CanWrite(_paths.DataFolder, out var writeReason))
        {
            Note(MigrationStep.M1Preflight, StepState.Failed, writeReason);
            return new MigrationOutcome(MigrationOutcomeKind.Blocked,
                "QuavaRix cannot write to its data folder. Sign in to Windows as the usual shop user, then try again. Nothing has been changed.",
                null, null, null, null, null);
        }

        // The hash is of the legacy file exactly as found, before any journal handling.
        // MoveAndFinish compares against it to detect a change during the move, and the tidy steps
        // rename the file only while it still matches.
        var sourceSha = Sha256(dbPath);
        // With a hot journal, the unfinished save is rolled back on a copy and every later read
        // uses that copy; the legacy file and its journal are left as they are here.
        var sourceFile = HotJournalRolledBackCopy(dbPath) ?? dbPath;
        Note(MigrationStep.M1Preflight, StepState.Done);
        Lap("M1", timing);

        Note(MigrationStep.M2Integrity, StepState.Running);
        var integrity = DatabaseVerifier.Verify(sourceFile, fullIntegrityCheck: size < FullIntegrityLimitBytes);
        if (!integrity.IsHealthy)
        {
            Note(MigrationStep.M2Integrity, StepState.Failed, integrity.IntegrityResult);
            return new MigrationOutcome(MigrationOutcomeKind.Failed,
                "Your data file looks damaged, so QuavaRix did not touch it. Please contact Fenrelia support — your data has not been changed.",
                null, null, null, null, null);
        }

        if (integrity.ForeignKeyViolations > 0)
        {
            _warnings.Add($"{integrity.ForeignKeyViolations} foreign-key violation(s) found (legacy tolerates them; reported only).");
        }

        Note(MigrationStep.M2Integrity, StepState.Done, integrity.IntegrityResult);
        if (IsMultiCounter)
        {
            // Read from the same source the backups use, then stored in the marker, so later
            // stages and later runs compare against it.
            _layoutBefore = MultiCounterLayout.Read(sourceFile);
            _log.Add("Multi-Counter layout: " + Describe(_layoutBefore));
        }

        Lap("M2", timing);

        Note(MigrationStep.M3Backup, StepState.Running);
        string copyPath;
        string zipPath;
        string copySha;
        try
        {
            (copyPath, zipPath, copySha) = MakeVerifiedBackups(sourceFile, integrity.Digests);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BackupVerificationException)
        {
            Note(MigrationStep.M3Backup, StepState.Failed, ex.Message);
            return new MigrationOutcome(MigrationOutcomeKind.Failed,
                "QuavaRix could not make a safe backup of your data, so it changed nothing. Free some disk space or contact support.",
                null, null, null, null, null);
        }

        Note(MigrationStep.M3Backup, StepState.Done, zipPath);
        Lap("M3", timing);
        Note(MigrationStep.M4Fingerprint, StepState.Running);
        var before = Reconciler.Capture(sourceFile);
        // The fingerprint and last numbers of the source are taken before the marker exists and
        // are stored in it. LastNumbersOf returns an empty map when MoveSource refuses the file.
        var lastNumbersBefore = LastNumbersOf(sourceFile);
        Note(MigrationStep.M4Fingerprint, StepState.Done, $"{before.Digests.Count} tables");
        Lap("M4", timing);

        // A newer file is refused before any marker is written, so nothing needs undoing; a report
        // is still written beside the zip.
        if (before.UserVersion > Baseline)
        {
            Note(MigrationStep.M5LegacyUpgrade, StepState.Failed, $"user_version {before.UserVersion}");
            var newer = BuildReport("failed", startedAt, before, null, copyPath, zipPath, copySha, []);
            return new MigrationOutcome(MigrationOutcomeKind.Failed,
                "This data was saved by a newer edition of QuavaRix than this one understands. Nothing has been changed; please contact support.",
                zipPath, copyPath, WriteReport(zipPath, newer), null, newer);
        }

        // The marker starts in stage preparing and records the source hash and size, the target,
        // the backups and the before-fingerprint, with figures as invariant strings. The scratch
        // path sits in the marker folder as the source's stem plus .moving.db, so data.db gives
        // data.moving.db.
        var marker = new MoveMarker(1, kind, dbPath, sourceSha, size,
            Target!.ToString(), Path.Combine(MoveMarker.Folder(_paths), Path.GetFileNameWithoutExtension(dbPath) + ".moving.db"),
            "preparing", null, startedAt, zipPath, copyPath, copySha, before.UserVersion, before.Integrity,
            before.Snapshot.Figures.ToDictionary(f => f.Key, f => Dec.ToInvariant(f.Value), StringComparer.Ordinal),
            before.Digests, before.Findings,
            null, null, null, _layoutBefore, null)
        { LastNumbersBefore = lastNumbersBefore };
        // Written before the scratch copy exists. From here a failure either abandons the move
        // through AbandonMove or leaves the marker for the next start.
        marker.Write(_paths);
        Checkpoint?.Invoke("bridge:marker");
        return PrepareAndMove(marker);
    }

    /// <summary>Builds the scratch copy from the verified safety copy and moves it.</summary>
    private MigrationOutcome PrepareAndMove(MoveMarker marker)
    {
        var timing = Stopwatch.StartNew();
        Note(MigrationStep.M5LegacyUpgrade, StepState.Running);
        // Any scratch file and companions from an earlier attempt are deleted first, so the copy
        // below starts clean.
        DeleteScratch(marker.Scratch);

        // The safety copy must exist and still hash to the sha256 recorded when it was made;
        // otherwise the move is abandoned rather than built from changed bytes.
        if (marker.BackupCopy is null || !File.Exists(marker.BackupCopy) || Sha256(marker.BackupCopy) != marker.BackupSha256)
        {
            Note(MigrationStep.M5LegacyUpgrade, StepState.Failed, "the safety copy is missing or changed");
            return AbandonMove(marker, "QuavaRix could not find its safety copy of your data, so it changed nothing. Press Retry to start again.",
                ["the safety copy is missing or changed"]);
        }

        LegacyUpgradeOutcome upgrade;
        DatabaseState after;
        try
        {
            Directory.CreateDirectory(MoveMarker.Folder(_paths));
            // The scratch copy is built from the verified safety copy, not from the legacy file,
            // which stays as it is throughout.
            DatabaseSnapshot.CopyFile(marker.BackupCopy, marker.Scratch);
            var scratch = new AgroDatabase(marker.Scratch, new FixedClock(_clock.Now));
            upgrade = _upgrader.BringToBaseline(scratch);
            scratch.ReleaseFileHandles();
            // Captured after the upgrade and before Extend. These digests and figures become the
            // expected values that MoveVerifier later checks the moved data against.
            after = Reconciler.Capture(marker.Scratch);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Note(MigrationStep.M5LegacyUpgrade, StepState.Failed, ex.Message);
            return AbandonMove(marker, "QuavaRix could not bring your older data up to date. Your data has not been changed.", [ex.Message]);
        }

        Note(MigrationStep.M5LegacyUpgrade, upgrade.FromVersion == upgrade.ToVersion ? StepState.Skipped : StepState.Done,
            $"{upgrade.FromVersion} → {upgrade.ToVersion}");
        Lap("M5", timing);
        Checkpoint?.Invoke("bridge:chain");

        var v2 = new AgroDatabase(marker.Scratch, _clock);
        try
        {
            // Extend reports through Note here; the adapter drops the count arguments.
            Extend(v2, (step, state, detail) => Note(step, state, detail));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Note(MigrationStep.M6Extension, StepState.Failed, ex.Message);
            v2.ReleaseFileHandles();
            return AbandonMove(marker, "QuavaRix could not prepare your data. Your data has not been changed.", [ex.Message]);
        }

        // The connection pool is cleared so no file lock survives into the move.
        v2.ReleaseFileHandles();
        SqliteConnection.ClearAllPools();

        // The layout comes from the marker rather than from this run's reads, so the check
        // compares against what was recorded before the marker was first written.
        if (IsMultiCounter && marker.LayoutBefore is { } layoutBefore)
        {
            _layoutBefore = layoutBefore;
            var kept = CheckMultiCounterKept(marker.Scratch);
            if (kept is not null)
            {
                Note(MigrationStep.M6Extension, StepState.Failed, kept);
                return AbandonMove(marker,
                    "QuavaRix found a difference in the counters' settings while preparing your data, so it changed nothing. Please contact support.",
                    [kept]);
            }
        }

        Lap("M6", timing);

        // Stage ready records the scratch fingerprint at the upgraded version, plus the expected
        // digests and figures. MoveAndFinish compares the move's fingerprint key with ScratchKey
        // and verifies against the expected values.
        marker = marker with
        {
            Stage = "ready",
            ScratchKey = SourceFingerprint.Of(marker.Scratch, upgrade.ToVersion).Key,
            Upgrade = upgrade,
            ExpectedDigests = after.Digests,
            ExpectedFigures = after.Snapshot.Figures.ToDictionary(f => f.Key, f => Dec.ToInvariant(f.Value), StringComparer.Ordinal),
        };
        marker.Write(_paths);
        Checkpoint?.Invoke("bridge:ready");
        return MoveAndFinish(marker);
    }

    /// <summary>Moves the prepared image into PostgreSQL, verifies it and tidies up.</summary>
    private MigrationOutcome MoveAndFinish(MoveMarker marker)
    {
        var timing = Stopwatch.StartNew();
        Note(MigrationStep.MVMoveToDatabase, StepState.Running);

        MoveResult move;
        MoveVerifier.Verdict verdict;
        List<string> differences;
        LegacyLicenceImport? licence;
        string? renamed;
        try
        {
            // PostgresMove copies the scratch copy into the target with the configured
            // parallelism. Its progress is forwarded through Relay as counted Running notes, and
            // Origin records where the data came from.
            move = new PostgresMove(marker.Scratch, Target!)
            {
                Parallelism = MoveParallelism,
                Checkpoint = Checkpoint,
                Progress = new Relay(p => Note(MigrationStep.MVMoveToDatabase, StepState.Running, $"Records {p.RowsDone:N0} of {p.RowsTotal:N0}", p.RowsDone, p.RowsTotal)),
                Origin = new Dictionary<string, string>
                {
                    ["legacy_path"] = marker.LegacyPath,
                    ["legacy_sha256"] = marker.LegacySha256,
                    ["kind"] = marker.Kind,
                    ["started_at"] = marker.StartedAt,
                    ["app_version"] = _appVersion,
                },
            }.Run();
        }
        catch (MoveRefusedException ex)
        {
            Note(MigrationStep.MVMoveToDatabase, StepState.Failed, ex.Message);
            // A refused move abandons the attempt: the PostgreSQL move state is reset and the
            // marker is removed.
            return AbandonMove(marker, "QuavaRix cannot move this data to the new database without changing it, so it changed nothing. Please contact Fenrelia support.", [ex.Message]);
        }
        catch (Exception ex) when (ex is NpgsqlException or PostgresDatabaseException or IOException or SqliteException)
        {
            // The source is not consumed in this run, so the next run repeats from the same sources.
            Note(MigrationStep.MVMoveToDatabase, StepState.Failed, ex.Message);
            // Transient failures leave the marker at stage ready and the PostgreSQL state as it
            // is; only a message and the backup paths are returned.
            return new MigrationOutcome(MigrationOutcomeKind.Failed,
                "Moving your data to the new database stopped before it finished. Your old data is untouched. " +
                "Press Retry: QuavaRix goes on where it stopped.",
                marker.BackupZip, marker.BackupCopy, null, null, null);
        }

        // The fingerprint the move read must equal the key stored at stage ready; any change to
        // the scratch copy in between abandons the move.
        if (move.Fingerprint.Key != marker.ScratchKey)
        {
            Note(MigrationStep.MVMoveToDatabase, StepState.Failed, "the scratch copy changed");
            return AbandonMove(marker, "QuavaRix found its working copy changed while moving your data, so it changed nothing. Press Retry to start again.", ["the scratch copy changed"]);
        }

        // Each move phase's time is stored under "move " plus the phase name.
        foreach (var (phase, elapsed) in move.Phases)
        {
            _seconds["move " + phase] = Math.Round(elapsed.TotalSeconds, 2);
        }

        Note(MigrationStep.MVMoveToDatabase, StepState.Done, $"{move.Source.Rows:N0} records");
        Lap("move", timing);

        // Re-read both sides from committed state and compare everything.
        Note(MigrationStep.M7Verify, StepState.Running);
        try
        {
            // Verification re-reads the scratch copy and the target and checks them against the
            // expected digests and figures from the marker. The figures were stored with
            // Dec.ToInvariant and are parsed back with the invariant culture, so a value such as
            // 1234.50 reads the same under any locale.
            verdict = MoveVerifier.Verify(marker.Scratch, Target!, move.Fingerprint,
                new MoveVerifier.Known(
                    marker.ExpectedDigests?.ToDictionary(d => d.Table, StringComparer.Ordinal),
                    marker.ExpectedFigures is null ? null
                        : new FinancialSnapshot(marker.ExpectedFigures.ToDictionary(f => f.Key, f => decimal.Parse(f.Value, CultureInfo.InvariantCulture), StringComparer.Ordinal))),
                true,
                MoveParallelism,
                new Relay(p => Note(MigrationStep.M7Verify, StepState.Running,
                    $"Checking {p.TablesDone} of {p.TablesTotal} tables", p.TablesDone, p.TablesTotal)));
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException or IOException or SqliteException)
        {
            Note(MigrationStep.M7Verify, StepState.Failed, ex.Message);
            return new MigrationOutcome(MigrationOutcomeKind.Failed,
                "QuavaRix could not finish checking the new database. Your old data is untouched. Press Retry.",
                marker.BackupZip, marker.BackupCopy, null, null, null);
        }

        differences = verdict.Differences.ToList();
        // The legacy file is hashed again. A changed file, or one no longer there (the hash is
        // then null), adds a difference and the move is abandoned.
        if (Sha256OrNull(marker.LegacyPath) != marker.LegacySha256)
        {
            differences.Add("the old data file changed while QuavaRix was moving it");
        }
        _seconds["verify"] = Math.Round(verdict.Elapsed.TotalSeconds, 2);

        // Any difference abandons the move: the target's move state is reset and the legacy file
        // stays the data in use.
        if (differences.Count > 0)
        {
            Note(MigrationStep.M7Verify, StepState.Failed, string.Join("; ", differences.Take(5)));
            return AbandonMove(marker, "QuavaRix found a difference between your data and the new database, so it does not use the new database. Your old data is untouched and stays in use. Please contact Fenrelia support.",
                differences, verdict, move);
        }

        Note(MigrationStep.M7Verify, StepState.Done, "every record, total and number matches");
        Lap("M7", timing);
        Checkpoint?.Invoke("bridge:verified");

        Note(MigrationStep.M8LicenceImport, StepState.Running);
        licence = null;
        // Only an adopt imports the legacy licence; a v2-sqlite move keeps the licence state the
        // V2 data already holds.
        if (marker.Kind == "adopt")
        {
            licence = ReadLicence();
            _warnings.AddRange(licence.Warnings);
            Note(MigrationStep.M8LicenceImport, licence.Warnings.Count == 0 ? StepState.Done : StepState.Failed,
                licence.Warnings.FirstOrDefault());
        }
        else
        {
            // V2 already holds its licence state; nothing is re-imported.
            Note(MigrationStep.M8LicenceImport, StepState.Skipped, "kept from QuavaRix V2");
        }

        Checkpoint?.Invoke("bridge:licence");
        Note(MigrationStep.M9Record, StepState.Running);
        // The layout before comes from the marker, and the layout after from the scratch copy
        // unless CheckMultiCounterKept has already read it. Counter orders are archived from the
        // legacy file itself, and only when a zip exists to sit beside.
        if (IsMultiCounter && marker.LayoutBefore is { } recordedLayout)
        {
            _layoutBefore = recordedLayout;
            _layoutAfter ??= MultiCounterLayout.Read(marker.Scratch);
            if (marker.BackupZip is not null)
            {
                ArchiveCounterOrders(marker.LegacyPath, marker.BackupZip);
            }
        }

        // Only the would-be name is computed here, for the report. FinishTail moves the file later
        // and computes its own name at that moment.
        renamed = RenameLegacyFileAfterMove && File.Exists(marker.LegacyPath)
            ? ExportBack.Free(RenamedPath(marker.LegacyPath))
            : null;

        var report = BuildReport("migrated", marker.StartedAt, marker.Before(), marker.Upgrade,
            marker.BackupCopy!, marker.BackupZip!, marker.BackupSha256!, []) with
        {
            Move = BuildMoveReport(marker, verdict, renamed),
        };
        var reportFile = WriteReport(marker.BackupZip, report);
        // The migration log row and the finished key are written in one Write with change capture
        // off. The upsert lets the finished key be written again without a conflict; RunToPostgres
        // and MoveRequired read that key as the end of the move.
        var write = new AgroDatabase(Target!, _clock);
        write.SetCaptureChanges(false);
        write.Write(session =>
        {
            session.Execute(
                "INSERT INTO v2_migration_log (started_at, finished_at, source_user_version, outcome, report_json) VALUES (@startedAt, @finishedAt, @version, 'migrated', @json)",
                new
                {
                    startedAt = marker.StartedAt,
                    finishedAt = report.FinishedAt,
                    version = (long)marker.SourceUserVersion,
                    json = JsonSerializer.Serialize(report, ReportJson),
                });
            session.Execute(
                "INSERT INTO sqlite_move_state (key, value) VALUES ('finished', @at) ON CONFLICT (key) DO UPDATE SET value = excluded.value",
                new { at = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) });
        });
        write.ReleaseFileHandles();
        // The record file is written after PostgreSQL holds the finished key. A failure here is
        // only a warning, and RegularOpenOnPostgres writes the record at a later start.
        WriteRecord(marker.Kind, marker.LegacyPath);

        // Stage recorded plus the report path means that if the tidy step below is interrupted,
        // the next start sees finished, calls FinishTail with this marker and returns the recorded
        // report.
        marker = marker with { Stage = "recorded", ReportFile = reportFile };
        marker.Write(_paths);
        Checkpoint?.Invoke("bridge:recorded");

        // Its returned outcome is not used here; this run returns the report built above.
        FinishTail(marker);
        Note(MigrationStep.M9Record, StepState.Done, reportFile);
        Lap("M9", timing);
        return new MigrationOutcome(MigrationOutcomeKind.Migrated,
            "Your data has moved to the new QuavaRix database. Everything was checked and nothing changed.",
            marker.BackupZip, marker.BackupCopy, reportFile, licence, report);
    }

    private MigrationOutcome FreshInstallOnPostgres()
    {
        Note(MigrationStep.M0Detect, StepState.Done, "no existing data: new database");
        Directory.CreateDirectory(MoveMarker.Folder(_paths));
        // A fixed scratch name, cleared first, so a leftover from an interrupted fresh install is
        // not reused.
        var scratch = Path.Combine(MoveMarker.Folder(_paths), "fresh.moving.db");
        DeleteScratch(scratch);
        var database = new AgroDatabase(scratch, _clock);
        _upgrader.CreateFresh(database);
        Extend(database, (step, state, detail) => Note(step, state, detail));
        database.ReleaseFileHandles();
        SqliteConnection.ClearAllPools();
        // The fresh database is moved and verified like an adopted one, but with no expected
        // values and no progress relay. Exceptions from either call are not caught here.
        var move = new PostgresMove(scratch, Target!)
        {
            Parallelism = MoveParallelism,
            Checkpoint = Checkpoint,
            Origin = new Dictionary<string, string> { ["kind"] = "fresh" },
        }.Run();
        var verdict = MoveVerifier.Verify(scratch, Target!, move.Fingerprint, null, true, MoveParallelism, null);
        if (!verdict.Ok)
        {
            // The attempt is rolled back so no half-built state remains.
            _log.Add("the new database did not verify: " + string.Join("; ", verdict.Differences.Take(5)));
            PostgresMove.ResetUnfinished(Target!);
            DeleteScratch(scratch);
            return new MigrationOutcome(MigrationOutcomeKind.Failed,
                "QuavaRix could not set up its new database (a check failed). Nothing was saved yet. Please contact Fenrelia support.",
                null, null, null, null, null);
        }

        // Only the finished key is written; no migration log row is inserted for a fresh install.
        var done = new AgroDatabase(Target!, _clock);
        done.SetCaptureChanges(false);
        done.Write(session => session.Execute(
            "INSERT INTO sqlite_move_state (key, value) VALUES ('finished', @at) ON CONFLICT (key) DO UPDATE SET value = excluded.value",
            new { at = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture) }));
        done.ReleaseFileHandles();
        WriteRecord("fresh", null);
        DeleteScratch(scratch);
        return new MigrationOutcome(MigrationOutcomeKind.FreshInstall, "A new QuavaRix database was created.", null, null, null, null, null);
    }

    /// <summary>The every-open path once the data lives in PostgreSQL.</summary>
    private MigrationOutcome RegularOpenOnPostgres(IReadOnlyDictionary<string, string> state)
    {
        Note(MigrationStep.M0Detect, StepState.Done, "already moved to the new database");
        // A lost record file is rewritten from the move state, and a state without a kind is
        // recorded as adopt.
        if (DatabaseRecord.Read(_paths) is null)
        {
            WriteRecord(state.GetValueOrDefault("kind") ?? "adopt", state.GetValueOrDefault("legacy_path"));
        }

        var database = new AgroDatabase(Target!, _clock);
        // While a move freeze is set, neither the open repairs nor Extend run.
        if (database.Read<string>(MoveFreeze.Read) is not null)
        {
            _log.Add("moving to QuavaRix Cloud: the every-open repair and pending migrations wait for the move to end");
        }
        else
        {
            // The repair runs inside a write and returns messages, which become warnings.
            var repairs = database.Write<IReadOnlyList<string>>(LegacyOpenRepairs.RepairNonCashExpenses);
            _warnings.AddRange(repairs);
            Extend(database, (step, s, detail) => Note(step, s, detail));
        }

        database.ReleaseFileHandles();
        if (RenameLegacyFileAfterMove)
        {
            var legacy = state.GetValueOrDefault("legacy_path");
            if (!string.IsNullOrEmpty(legacy) && File.Exists(legacy))
            {
                // A legacy file is renamed only when its bytes equal the recorded hash. A state
                // without legacy_sha256 yields null, which matches no hash, so such a file only
                // draws a warning.
                if (Sha256(legacy) == state.GetValueOrDefault("legacy_sha256"))
                {
                    RenameLegacy(legacy);
                }
                else
                {
                    _warnings.Add("A legacy data file is at " + legacy + " again; QuavaRix uses the new database and leaves that file alone.");
                }
            }
        }

        return new MigrationOutcome(MigrationOutcomeKind.AlreadyMigrated, "Your data is ready.", null, null, null, null, null);
    }

    /// <summary>
    /// Tidies up a recorded move: renames the unchanged legacy file, removes the scratch copy and the
    /// marker, and returns the recorded outcome when its report can still be read.
    /// </summary>
    private MigrationOutcome? FinishTail(MoveMarker marker)
    {
        if (RenameLegacyFileAfterMove && File.Exists(marker.LegacyPath))
        {
            // A legacy file that changed after the move is left in place with a warning instead of
            // being renamed.
            if (Sha256(marker.LegacyPath) == marker.LegacySha256)
            {
                RenameLegacy(marker.LegacyPath);
            }
            else
            {
                _warnings.Add("The old data file changed after the move ended, so QuavaRix left it where it is.");
            }
        }

        Checkpoint?.Invoke("bridge:renamed");
        // The scratch copy and the marker are removed whether or not the rename succeeded; a file
        // left in place is checked again by RegularOpenOnPostgres on later starts.
        DeleteScratch(marker.Scratch);
        MoveMarker.Delete(_paths);

        var reportFile = marker.ReportFile;
        // Without a readable report, null lets the caller fall back to the regular open's outcome.
        if (reportFile is null || !File.Exists(reportFile))
        {
            return null;
        }

        try
        {
            // A report that fails to parse also gives null instead of an exception.
            var report = JsonSerializer.Deserialize<MigrationReport>(File.ReadAllText(reportFile), ReportJson);
            return report is null ? null : new MigrationOutcome(MigrationOutcomeKind.Migrated,
                "Your data has moved to the new QuavaRix database. Everything was checked and nothing changed.",
                marker.BackupZip, marker.BackupCopy, reportFile, null, report);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private MigrationOutcome AbandonMove(MoveMarker marker, string message, IReadOnlyList<string> differences,
        MoveVerifier.Verdict? verdict = null, MoveResult? move = null)
    {
        try
        {
            // The target's unfinished move state is reset first. If PostgreSQL refuses, only a
            // warning is kept, because RunToPostgres resets leftover state that has no marker at
            // the next start.
            PostgresMove.ResetUnfinished(Target!);
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException)
        {
            _warnings.Add("The unfinished move could not be removed from the new database (" + ex.Message + "); the next run removes it.");
        }

        // The scratch copy and the marker are removed, so the next run starts a new preparation
        // from the legacy file.
        DeleteScratch(marker.Scratch);
        MoveMarker.Delete(_paths);
        // Absent backup fields become empty strings in the report, and the move part is added only
        // when a verdict exists.
        var report = BuildReport("failed", marker.StartedAt, marker.Before(), marker.Upgrade,
            marker.BackupCopy ?? string.Empty, marker.BackupZip ?? string.Empty, marker.BackupSha256 ?? string.Empty, differences) with
            { Move = verdict is null ? null : BuildMoveReport(marker, verdict, null) };
        // Without a zip path, no report file is written and the outcome carries the report only in
        // memory.
        var reportFile = marker.BackupZip is null ? null : WriteReport(marker.BackupZip, report);
        return new MigrationOutcome(MigrationOutcomeKind.Failed, message, marker.BackupZip, marker.BackupCopy, reportFile, null, report);
    }

    private MoveReport BuildMoveReport(MoveMarker marker, MoveVerifier.Verdict verdict, string? renamedTo)
    {
        // Row counts before come from the marker's digests, keyed by table name; a table the
        // verdict lists but the marker lacks shows null instead of a count.
        var before = marker.DigestsBefore.ToDictionary(d => d.Table, d => d.Rows, StringComparer.Ordinal);
        return new MoveReport(Target!.ToString(), verdict.Ok,
            verdict.Tables.Select(t => new MoveTableLine(t.Table,
                before.TryGetValue(t.Table, out var rows) ? rows : (long?)null, t.SqliteRows, t.PgRows, t.Ok)).ToList(),
            verdict.FiguresPostgres.ToDictionary(f => f.Key, f => Dec.ToInvariant(f.Value), StringComparer.Ordinal),
            marker.LastNumbersBefore ?? new Dictionary<string, string>(),
            verdict.LastNumbersPostgres,
            verdict.FiguresPostgres.Count,
            verdict.LastNumbersPostgres.Count,
            verdict.Differences,
            [],
            renamedTo,
            new Dictionary<string, double>(_seconds, StringComparer.Ordinal));
    }

    private void WriteRecord(string kind, string? legacyPath)
    {
        try
        {
            // The record holds the target, the kind and the legacy path; IO or access failures
            // become a warning.
            DatabaseRecord.For(Target!.ToString(), kind, legacyPath, _appVersion).Write(_paths);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _warnings.Add("The record that the data moved could not be written yet (" + ex.Message + "); QuavaRix writes it at the next start.");
        }
    }

    /// <summary>
    /// The new name comes from LegacyFileAfterMove.RenamedName with the current local time and
    /// stays in the legacy file's folder.
    /// </summary>
    private static string RenamedPath(string legacy) =>
        Path.Combine(Path.GetDirectoryName(legacy)!, LegacyFileAfterMove.RenamedName(legacy, DateTime.Now));

    /// <summary>Renames the legacy file (and its journal) out of the way; the bytes stay unchanged.</summary>
    private string? RenameLegacy(string legacy)
    {
        var renamed = ExportBack.Free(RenamedPath(legacy));
        try
        {
            // Pooled SQLite connections are closed first, so none of them holds the file while it
            // moves.
            SqliteConnection.ClearAllPools();
            File.Move(legacy, renamed);
            if (File.Exists(legacy + "-journal"))
            {
                // A journal beside the file is moved under the matching name, so the pair stays
                // together.
                File.Move(legacy + "-journal", renamed + "-journal");
            }

            _log.Add("the legacy file was renamed to " + Path.GetFileName(renamed) + " (bytes unchanged)");
            return renamed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed rename returns null with a warning, and callers go on without it.
            _warnings.Add("The old data file could not be renamed yet (" + ex.Message + "); QuavaRix tries again at the next start.");
            return null;
        }
    }

    /// <summary>Both verified copies: a SQLite file and a zip that reads back byte-for-byte.</summary>
    private (string CopyPath, string ZipPath, string CopySha) MakeVerifiedBackups(string dbPath, IReadOnlyList<TableDigest.Result> sourceDigests)
    {
        var now = _clock.LocalNow;
        var backupFolder = Path.Combine(_paths.DataFolder, "pre-v2");
        Directory.CreateDirectory(backupFolder);
        // The safety copy goes into pre-v2 under the source stem plus a yyyyMMdd_HHmmss stamp and
        // .db. Because of overwrite: false below, File.Copy throws IOException if the name is
        // taken, and the callers treat that as a backup failure.
        var copyPath = ExportBack.Free(Path.Combine(backupFolder,
            Path.GetFileNameWithoutExtension(dbPath) + "." + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".db"));
        new AgroDatabase(dbPath, null).ReleaseFileHandles();
        File.Copy(dbPath, copyPath, overwrite: false);
        // The copy must give the same table digests as the integrity check of the source; any
        // difference throws BackupVerificationException.
        Require(DatabaseVerifier.CompareDigests(sourceDigests, DatabaseVerifier.Verify(copyPath).Digests), "the safety copy");

        Directory.CreateDirectory(_paths.BackupsFolder);
        var zipPath = ExportBack.Free(Path.Combine(_paths.BackupsFolder,
            LegacyBackupFormat.FileName(now, IsMultiCounter ? "PreV2_MultiCounter" : "PreV2")));
        LegacyBackupFormat.CreateZip(copyPath, zipPath);
        var extracted = Path.Combine(Path.GetTempPath(), $"quavarix-verify-{Guid.NewGuid():N}.db");
        try
        {
            // The zip is proven by extracting it to a temp file and comparing digests again; an
            // unreadable zip throws before the comparison.
            var problem = LegacyBackupFormat.TryExtractDatabase(zipPath, extracted);
            if (problem is not null)
            {
                throw new BackupVerificationException("The backup zip cannot be read back: " + problem);
            }

            Require(DatabaseVerifier.CompareDigests(sourceDigests, DatabaseVerifier.Verify(extracted).Digests), "the backup zip");
        }
        finally
        {
            TryDelete(extracted);
        }

        // PrepareAndMove later checks this returned hash of the copy before building the scratch
        // copy.
        return (copyPath, zipPath, Sha256(copyPath));
    }

    private static void Require(IReadOnlyList<string> differences, string what)
    {
        // Up to three differences go into the exception message.
        if (differences.Count > 0)
        {
            throw new BackupVerificationException(what + " does not match your data: " + string.Join("; ", differences.Take(3)));
        }
    }

    private MigrationOutcome Fail(string message, DatabaseState before, LegacyUpgradeOutcome? upgrade,
        string? copyPath, string? zipPath, string? copySha, string startedAt, bool restore,
        IReadOnlyList<string>? differences = null)
    {
        // The restore runs before the report is built, so its log lines and any mismatch warning
        // are included.
        if (restore)
        {
            RestoreIfChanged(before, copyPath, copySha);
        }

        var report = BuildReport("failed", startedAt, before, upgrade, copyPath!, zipPath!, copySha!, differences ?? []);
        var reportPath = WriteReport(zipPath, report);
        return new MigrationOutcome(MigrationOutcomeKind.Failed, message, zipPath, copyPath, reportPath, null, report);
    }

    /// <summary>
    /// Puts the byte-for-byte safety copy back only when this attempt changed the database. The
    /// sha256 is checked after copying, not assumed.
    /// </summary>
    private void RestoreIfChanged(DatabaseState before, string? copyPath, string? copySha)
    {
        var file = _paths.DatabaseFile;
        new AgroDatabase(file, null).ReleaseFileHandles();
        // The file counts as unchanged only when its fingerprint matches before and it has no v2_
        // table. Both must hold, so a file that kept its legacy data but gained v2_ tables is
        // still restored.
        var unchanged = Reconciler.Compare(before, Reconciler.Capture(file)).Preserved &&
                        !HasV2Tables(file);
        if (unchanged)
        {
            _log.Add("restore not needed: database unchanged");
            return;
        }

        File.Copy(copyPath!, file, overwrite: true);
        // The journal, WAL and shared-memory companions are removed, so SQLite cannot apply
        // leftover changes to the restored file when it next opens it.
        foreach (var suffix in new[] { "-journal", "-wal", "-shm" })
        {
            TryDelete(file + suffix);
        }

        // The restored bytes are hashed and compared with the copy's recorded hash. A mismatch is
        // logged in capitals and added as a warning, not thrown.
        var restored = Sha256(file);
        _log.Add(restored == copySha ? "restored byte-for-byte from the safety copy" : "RESTORE MISMATCH: sha256 differs from the safety copy");
        if (restored != copySha)
        {
            _warnings.Add("The restored file does not match the safety copy byte-for-byte. Keep the pre-v2 copy and contact support.");
        }
    }

    private LegacyLicenceImport ReadLicence()
    {
        var warnings = new List<string>();
        var preferences = LegacyPreferences.Load(_paths.PreferencesFile);
        // Unreadable preferences add a warning, and the facts are still used as loaded.
        if (preferences.FailureReason is { } problem)
        {
            warnings.Add("Licence settings could not be read: " + problem);
        }

        var facts = preferences.LicenceFacts;
        string? token = null;
        string? tokenProblem = null;
        // The token is read only when a licence key is present, and a failed read becomes a
        // warning.
        if (facts.HasLicenseKey && !LegacySecureStorage.At(_paths).TryReadToken(out token, out tokenProblem))
        {
            warnings.Add("The licence token could not be read (" + tokenProblem + "). QuavaRix will re-activate with the saved key when online.");
        }

        var machine = _machineId();
        // A licence with no recorded machine id counts as a match; otherwise the two ids must be
        // equal under ordinal comparison.
        var matches = facts.MachineId is null || string.Equals(facts.MachineId, machine, StringComparison.Ordinal);
        if (!matches)
        {
            warnings.Add("This computer's ID differs from the one the licence was activated on. Support may need to move the licence.");
        }

        return new LegacyLicenceImport(facts, token, machine, matches, warnings);
    }

    /// <summary>
    /// The report snapshots the warnings and the log as they stand at the call, the before-state's
    /// figures as invariant strings, and a Multi-Counter part only when a layout before was read.
    /// Move is left null for callers to fill.
    /// </summary>
    private MigrationReport BuildReport(string outcome, string startedAt, DatabaseState before, LegacyUpgradeOutcome? upgrade,
        string copyPath, string zipPath, string sha, IReadOnlyList<string> differences) =>
        new(_appVersion, startedAt, LegacyDates.ToIso(_clock.LocalNow), outcome, before.UserVersion, before.Integrity, zipPath, copyPath, sha,
            upgrade, differences, before.Findings,
            before.Snapshot.Figures.ToDictionary(f => f.Key, f => Dec.ToInvariant(f.Value)), before.Digests,
            _warnings.ToArray(), _log.ToArray(),
            _layoutBefore is null ? null : new MultiCounterReport(_layoutBefore, _layoutAfter, _archived.ToArray(), _archiveFile, _archiveSha),
            Move: null);

    private static string WriteReport(string? zipPath, MigrationReport report)
    {
        // The report sits beside the zip with its extension replaced: a zip named backup.zip gives
        // backup.report.json.
        var path = Path.ChangeExtension(zipPath, ".report.json")!;
        File.WriteAllText(path, JsonSerializer.Serialize(report, ReportJson));
        return path;
    }

    /// <summary>
    /// A database V2 has already built on is recognised by the V2 foundation migration's presence.
    /// </summary>
    private bool IsAlreadyAdopted(out long userVersion)
    {
        // Stays -1 when the file cannot be opened.
        userVersion = -1;
        try
        {
            // Opened read-only without pooling, so the check writes nothing and keeps no
            // connection once disposed.
            using var connection = new SqliteConnection("Data Source=" + _paths.DatabaseFile + ";Mode=ReadOnly;Pooling=False");
            connection.Open();
            // The version is read before the table check, so callers get it even for a file that
            // is not yet adopted.
            userVersion = SchemaInfo.UserVersion(connection);
            if (!SchemaInfo.TableExists(connection, "v2_schema_migrations"))
            {
                return false;
            }

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM v2_schema_migrations WHERE id = $id";
            command.Parameters.AddWithValue("$id", FoundationMigration);
            // A file counts as adopted when the foundation migration id is present in
            // v2_schema_migrations.
            return (long)command.ExecuteScalar()! > 0;
        }
        catch (SqliteException)
        {
            // Any SQLite error counts as not adopted.
            return false;
        }
    }

    private static bool HasV2Tables(string dbPath)
    {
        using var connection = new SqliteConnection("Data Source=" + dbPath + ";Mode=ReadOnly;Pooling=False");
        connection.Open();
        // Any table whose name starts with v2_ counts, compared ordinally.
        return SchemaInfo.Tables(connection).Any(t => t.StartsWith("v2_", StringComparison.Ordinal));
    }

    /// <summary>Keeps the file and its hot journal aside, then lets SQLite roll the unfinished save back in place.</summary>
    private void RecoverHotJournal(string dbPath)
    {
        var journal = dbPath + "-journal";
        // An absent or empty journal needs no recovery.
        if (!File.Exists(journal) || new FileInfo(journal).Length == 0)
        {
            return;
        }

        // Copies of the file and its journal go into a pre-v2 folder named hot-journal plus a
        // timestamp before the live file is opened and rolled back.
        var folder = Path.Combine(_paths.DataFolder, "pre-v2", "hot-journal-" + _clock.LocalNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        File.Copy(dbPath, Path.Combine(folder, Path.GetFileName(dbPath)), overwrite: true);
        File.Copy(journal, Path.Combine(folder, Path.GetFileName(journal)), overwrite: true);
        var opened = new AgroDatabase(dbPath, _clock);
        opened.Read(s => s.Scalar("SELECT COUNT(*) FROM sqlite_master")); // rolls the journal back
        opened.ReleaseFileHandles();
        _warnings.Add("The old QuavaRix had stopped in the middle of saving; that unfinished change was rolled back, as the old app would have done.");
    }

    /// <summary>Rolls an unfinished save back on a copy, keeping the original file and its journal aside.</summary>
    private string? HotJournalRolledBackCopy(string dbPath)
    {
        var journal = dbPath + "-journal";
        if (!File.Exists(journal) || new FileInfo(journal).Length == 0)
        {
            return null;
        }

        var folder = Path.Combine(_paths.DataFolder, "pre-v2", "hot-journal-" + _clock.LocalNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture));
        // The file and journal are copied twice: once aside as the kept originals, and once as a
        // pair under rolled-back. Only that pair is opened, so SQLite rolls back the copy while
        // the original and its journal stay as they were.
        var copy = Path.Combine(folder, "rolled-back", Path.GetFileName(dbPath));
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.Copy(dbPath, Path.Combine(folder, Path.GetFileName(dbPath)), overwrite: true);
        File.Copy(journal, Path.Combine(folder, Path.GetFileName(journal)), overwrite: true);
        File.Copy(dbPath, copy, overwrite: true);
        File.Copy(journal, copy + "-journal", overwrite: true);
        var opened = new AgroDatabase(copy, _clock);
        opened.Read(s => s.Scalar("SELECT COUNT(*) FROM sqlite_master")); // rolls the journal back
        opened.ReleaseFileHandles();
        // Pools are cleared so the rolled-back copy is not held open when the backups copy it.
        SqliteConnection.ClearAllPools();
        _warnings.Add("The old QuavaRix had stopped in the middle of saving; that unfinished change was rolled back on a copy, as the old app would have done.");
        return copy;
    }

    /// <summary>
    /// Only a counter_role preference equal to secondary blocks the run; any other value, or none,
    /// returns null.
    /// </summary>
    private string? StaleTillCopy() =>
        LegacyPreferences.Load(_paths.PreferencesFile).GetString("counter_role") == "secondary"
            ? "the legacy prefs say this PC is a secondary counter: its agripos_multi.db is a stale copy"
            : null;

    /// <summary>
    /// Every counter's order rows must still be there afterwards, and no till's invoice series may
    /// have changed.
    /// </summary>
    private string? CheckMultiCounterKept(string dbPath)
    {
        var before = _layoutBefore!;
        var after = MultiCounterLayout.Read(dbPath);
        _layoutAfter = after;
        _log.Add("Multi-Counter layout after: " + Describe(after));
        // Invoice series and counter-order rows are compared as key-sorted sequences, so order
        // does not matter but every key and value must match. The checks run in a fixed order, and
        // the message of the first failure is returned.
        if (!before.InvoiceSeries.OrderBy(p => p.Key, StringComparer.Ordinal).SequenceEqual(
            after.InvoiceSeries.OrderBy(p => p.Key, StringComparer.Ordinal)))
        {
            return "a till's invoice series (invoice_next_seq_*) changed";
        }

        if (before.SeparateDrawers != after.SeparateDrawers)
        {
            return "the separate_drawers setting changed";
        }

        if (!before.CounterOrderRows.OrderBy(p => p.Key, StringComparer.Ordinal).SequenceEqual(
            after.CounterOrderRows.OrderBy(p => p.Key, StringComparer.Ordinal)))
        {
            return "the counter-order tables changed";
        }

        // The day book must have a counter name column afterwards; this check reads only the
        // layout after.
        if (!after.DayBookHasCounterName)
        {
            return "the day book is not filed per counter";
        }

        return null;
    }

    /// <summary>
    /// Copies the old build's counter-order rows out into a JSON file beside the safety backup.
    /// </summary>
    private void ArchiveCounterOrders(string dbPath, string zipPath)
    {
        var tables = _layoutBefore!.CounterOrderTables;
        // Without counter-order tables, nothing is written and no archive is reported.
        if (tables.Count == 0)
        {
            return;
        }

        // The archive sits beside the zip: backup.zip gives backup.counter-orders.json.
        // FileMode.CreateNew throws if that file already exists, and the catch below handles it.
        var file = Path.ChangeExtension(zipPath, ".counter-orders.json");
        try
        {
            using var connection = new SqliteConnection("Data Source=" + dbPath + ";Mode=ReadOnly;Pooling=False");
            connection.Open();
            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }))
            {
                writer.WriteStartObject();
                writer.WriteString("about", "Counter orders from an older QuavaRix Multi-Counter. They are still in the shop's database, unchanged; QuavaRix V2 does not use them.");
                writer.WriteString("database", Path.GetFileName(dbPath));
                writer.WriteString("archived_at", LegacyDates.ToIso(_clock.LocalNow));
                writer.WriteStartObject("tables");
                foreach (var table in tables)
                {
                    using var command = connection.CreateCommand();
                    // Table names go through TableDigest.Quote, and rows are read in rowid order.
                    command.CommandText = "SELECT * FROM " + TableDigest.Quote(table) + " ORDER BY rowid";
                    using var reader = command.ExecuteReader();
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    long rows = 0;
                    writer.WriteStartObject(table);
                    writer.WriteStartArray("columns");
                    columns.ForEach(writer.WriteStringValue);
                    writer.WriteEndArray();
                    writer.WriteStartArray("rows");
                    while (reader.Read())
                    {
                        writer.WriteStartArray();
                        for (var field = 0; field < reader.FieldCount; field++)
                        {
                            var value = reader.IsDBNull(field) ? null : reader.GetValue(field);
                            // SQLite values map to JSON by type: integers and reals become
                            // numbers, blobs become base64, NULL becomes null, and anything else
                            // becomes an invariant-culture string.
                            switch (value)
                            {
                                case null: writer.WriteNullValue(); break;
                                case long l: writer.WriteNumberValue(l); break;
                                case double d: writer.WriteNumberValue(d); break;
                                case byte[] blob: writer.WriteBase64StringValue(blob); break;
                                default: writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
                            }
                        }
                        writer.WriteEndArray();
                        rows++;
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                    // Each table is recorded with its row count and column names once its rows are
                    // written.
                    _archived.Add(new ArchivedTable(table, rows, columns));
                }

                writer.WriteEndObject();
                writer.WriteEndObject();
            }

            _archiveFile = file;
            // The file name and hash are kept only after the writer is disposed, so the hash
            // covers the finished file.
            _archiveSha = Sha256(file);
            _log.Add("counter orders archived: " + string.Join(", ", _archived.Select(a => $"{a.Table} ({a.Rows})")) + " -> " + file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            // On failure the list is emptied and a warning is added; the data stays in the
            // database and in the backup.
            _archived.Clear();
            _warnings.Add("The old counter orders could not be copied out (" + ex.Message + "). They are still in your data, unchanged, and in the safety backup.");
        }
    }

    /// <summary>
    /// One log line per layout: the day-book column flag, counter tables with row counts, invoice
    /// series, separate_drawers (or "(absent)") and day-book rows per counter.
    /// </summary>
    private static string Describe(MultiCounterLayout layout) =>
        $"day_book.counter_name={layout.DayBookHasCounterName}; counter tables=[{string.Join(", ", layout.CounterOrderRows.Select(p => $"{p.Key} ({p.Value})"))}]; " +
        $"series=[{string.Join(", ", layout.InvoiceSeries.Select(p => p.Key + "=" + p.Value))}]; separate_drawers={layout.SeparateDrawers ?? "(absent)"}; " +
        $"day book by counter=[{string.Join(", ", layout.DayBookCounters.Select(p => $"{p.Key} ({p.Value})"))}]";

    private static bool CanWrite(string folder, out string? reason)
    {
        try
        {
            // A uniquely named file is written and deleted; an IO or access error returns its
            // message as the reason.
            var probe = Path.Combine(folder, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            reason = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            reason = ex.Message;
            return false;
        }
    }

    private static string Sha256(string path)
    {
        // FileShare.ReadWrite lets the file be hashed while another handle has it open for
        // writing. The result is 64 lowercase hex characters.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static void TryDelete(string path)
    {
        try
        {
            // IO and access errors on delete are ignored, and File.Delete does not throw for a
            // file that is not there.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Last numbers per table, kept as a cross-check for the PostgreSQL move.
    /// </summary>
    private static Dictionary<string, string> LastNumbersOf(string file)
    {
        try
        {
            using var connection = MoveSource.OpenReadOnly(file);
            // The verifier's own last-number query runs against the read-only source, so these
            // values line up with what MoveVerifier later reads from PostgreSQL.
            return MoveVerifier.LastNumbers(MoveSource.Read(connection), sql =>
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                return command.ExecuteScalar();
            });
        }
        catch (MoveRefusedException)
        {
            return new Dictionary<string, string>();
        }
    }

    private void Lap(string name, Stopwatch watch)
    {
        // A stage that took 3.14159 seconds is stored as 3.14, then the watch restarts for the
        // next stage.
        _seconds[name] = Math.Round(watch.Elapsed.TotalSeconds, 2);
        watch.Restart();
    }

    /// <summary>
    /// Null for a file that is not there, which never equals a recorded hash.
    /// </summary>
    private static string? Sha256OrNull(string path) => File.Exists(path) ? Sha256(path) : null;

    /// <summary>Main file plus WAL/journal companions.</summary>
    private static void DeleteScratch(string scratch)
    {
        // Pools are cleared first so no pooled connection keeps the scratch file open. The main
        // file, -journal, -wal and -shm are each deleted separately, and failures are ignored.
        SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { string.Empty, "-journal", "-wal", "-shm" })
        {
            TryDelete(scratch + suffix);
        }
    }

    /// <summary>
    /// Indented, with relaxed escaping, so non-ASCII text such as the arrow in the upgrade detail
    /// is kept as written in the report files and the log row.
    /// </summary>
    private static readonly JsonSerializerOptions ReportJson = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Forwards move progress to a delegate.</summary>
    private sealed class Relay(Action<MoveProgress> report) : IProgress<MoveProgress>
    {
        /// <summary>
        /// Each progress value is passed straight to the wrapped delegate.
        /// </summary>
        public void Report(MoveProgress value) => report(value);
    }
}
