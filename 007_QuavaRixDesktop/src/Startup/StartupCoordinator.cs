using System.Data.Common;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Desktop.Services.Cloud;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Services.Database;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Settings;
using QuavaRix.Legacy;
using QuavaRix.Licensing;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.Startup;

/// <summary>
/// The launch manager core (plan 8.1): prepares everything that has to exist before the nav bar
/// can show the right page. <see cref="IStartupFlow"/> is the seam the page-flow model builds on.
/// </summary>
public sealed class StartupCoordinator : IStartupFlow
{
    /// <summary>
    /// Each optional dependency below may be null, and every use of one goes through ?. or a null
    /// check, so a launch without it skips that feature.
    /// </summary>
    private readonly AppEnvironment _environment;
    private readonly BridgeMigration _migration;
    private readonly AppDatabase _data;
    private readonly DpapiLicenceStore _store;
    private readonly LicenceGate _gate;
    private readonly IMachineIdentity _machine;
    private readonly DatabaseShopSettings _shopSettings;
    private readonly PlaceholderTrialStatus _trialStatus;
    private readonly CloudSync? _cloudSync;
    private readonly BackupAutomation? _cloudBackups;
    private readonly MainCounterService? _counters;
    private readonly ShopDatabaseHost? _host;

    /// <summary>The default shop name a fresh database starts with.</summary>
    public const string PlaceholderShopName = "My Agriculture Shop";

    public const string NotAnAdminMessage =
        "Only an Admin can continue while totals differ. Sign in with an Admin account, or send the report to Fenrelia.";

    public const string WrongAdminMessage = "Invalid username or password";

    /// <summary>
    /// The last four parameters default to null: a bare SQLite launch passes no host, and one
    /// without cloud features passes no sync or backup.
    /// </summary>
    public StartupCoordinator(
        AppEnvironment environment,
        BridgeMigration migration,
        AppDatabase data,
        DpapiLicenceStore store,
        LicenceGate gate,
        IMachineIdentity machine,
        DatabaseShopSettings settings,
        PlaceholderTrialStatus trial,
        CloudSync? sync = null,
        BackupAutomation? backups = null,
        MainCounterService? counters = null,
        ShopDatabaseHost? host = null)
    {
        _environment = environment;
        _migration = migration;
        _data = data;
        _store = store;
        _gate = gate;
        _machine = machine;
        _shopSettings = settings;
        _trialStatus = trial;
        _cloudSync = sync;
        _cloudBackups = backups;
        _counters = counters;
        _host = host;
    }

    /// <summary>
    /// The shop database process (<see langword="null"/> on an <see cref="AppDatabaseMode.Attach"/>,
    /// <see cref="AppDatabaseMode.None"/> or a bare SQLite launch).
    /// </summary>
    public ShopDatabaseHost? DatabaseHost => _host;

    /// <summary>
    /// At launch, the Database Doctor found no usable shop database: the Repair screen shows
    /// the plain message with the <c>SV-</c> code (<see cref="IStartupFlow.DatabaseProblem"/>).
    /// </summary>
    public ServerHealth? DatabaseProblem { get; private set; }

    /// <summary>The launch notice the Home screen shows once data is open (<see cref="IStartupFlow.StartupNotice"/>).</summary>
    public string? StartupNotice { get; private set; }

    /// <summary>
    /// How long the splash waits for the database service to start before giving up; the wait
    /// ends early as soon as the database answers.
    /// </summary>
    public static readonly TimeSpan SplashStartWait = TimeSpan.FromSeconds(12);

    IMigrationProgress IStartupFlow.Migration => _migration;

    public MigrationOutcome? MigrationProblem { get; private set; }

    public LicenceGateResult? Licence { get; private set; }

    public Task<LicenceGateResult>? OnlineCheck { get; private set; }

    public BridgeMigration Bridge => _migration;

    public async Task<StartupRoute> PrepareAsync(IProgress<string>? stage = null, CancellationToken ct = default)
    {
        // A shop PC in the default Server/Multi-Counter mode: the database lives in the
        // local PostgreSQL service, and the launch manager checks that the service answers
        // before any page opens (OM-16).
        if (_host is { Hosting: not DatabaseHosting.External })
        {
            // The host check runs on the thread pool so the splash stays responsive, and it runs
            // again after the retry because the first result is stale once the service is started.
            ServerHealth health = await Task.Run(_host.Check, ct).ConfigureAwait(false);
            // Only a problem the host can fix on its own is retried; any other failure goes
            // straight to Repair without trying a start.
            if (!health.IsOk && health.CanRetryAlone)
            {
                // First start the QuavaRix database on this machine; only once that genuinely
                // fails does it open the Repair screen (plan OM-23, OM-25).
                stage?.Report("Starting the QuavaRix database…");
                AppLog.Info($"The QuavaRix database is not ready ({health}); starting it.");
                // The wait is capped at SplashStartWait (12 seconds), so a service that never
                // answers still reaches Repair instead of hanging the splash.
                await _host.Doctor.RetryAloneAsync(_host.MultiCounter, null, ct, attempts: 1,
                    wait: SplashStartWait).ConfigureAwait(false);
                health = await Task.Run(_host.Check, ct).ConfigureAwait(false);
            }

            // Whatever the retry did, only the second check's result decides the route.
            if (!health.IsOk)
            {
                AppLog.Warn(
                    $"The QuavaRix database cannot be opened: {health}. Data moved: {_host.DataMoved}. Showing Repair.");
                DatabaseProblem = health;
                return StartupRoute.DatabaseRepair;
            }

            // Cleared on success, so a Repair message from an earlier pass is not left for the
            // page flow to show.
            DatabaseProblem = null;
            AppLog.Info($"The QuavaRix database answers: {_host.Target}.");
        }

        // A pending adoption returns before any data is opened; the Migration screen owns that run
        // and later calls ContinueAfterMigrationAsync itself.
        if (_migration.IsRequired)
        {
            AppLog.Info($"A legacy database waits to be adopted: {_environment.Legacy.DatabaseFile}");
            return StartupRoute.Migration;
        }

        stage?.Report("Checking your data…");

        // AlreadyMigrated and NoLegacy are the only outcomes that go on to the licence; every
        // other kind, such as a failed backup or differing totals, stops on the problem screen.
        MigrationOutcome startupOutcome = await _migration.RunAsync(NoProgress.Instance, ct).ConfigureAwait(false);
        if (startupOutcome.Kind is not (MigrationOutcomeKind.AlreadyMigrated or MigrationOutcomeKind.NoLegacy))
        {
            MigrationProblem = startupOutcome; // Backup-failed banners and snapshot details for the Home screen.
            return StartupRoute.MigrationProblem;
        }

        stage?.Report("Checking your licence…");

        return await ContinueAfterMigrationAsync(ct).ConfigureAwait(false);
    }

    public async Task<StartupRoute> ContinueAfterMigrationAsync(CancellationToken ct = default)
    {
        // Both PrepareAsync and the problem screen arrive here, so this method must stay safe to
        // call after a problem was recorded.
        MigrationProblem = null; // The admin just chose to continue or retry; the problem screen is done.

        // With no host, the data opens as the SQLite file at the legacy database path.
        _data.Open(_host?.WorkingTarget ?? DatabaseTarget.SqliteFile(_environment.Legacy.DatabaseFile));
        _shopSettings.Reload(); // The shop name used to print at boot saw the empty default database.

        int compatibility = _data.RecordedCompatLevel();
        // The compat level is read only after the database opens, since it comes from that
        // database.
        _environment.TryWriteDbCompatLevel(compatibility);
        AppLog.Info($"Database ready: {_data.Database.Path} (compat level {compatibility}).");

        StartBackgroundWork();
        // The counter service gets a callback rather than a snapshot, so it sees Licence change
        // later, including when the online check locks the shop.
        _counters?.Start(() => Licence?.IsUnlocked == true);

        // An install that adopted settings.dat already has its licence in the token store.
        await LicenceSeeding.SeedIfNeededAsync(
            _store,
            _migration.LastOutcome?.Licence,
            () => LicenceSeeding.ReadLegacy(_environment.Legacy, _machine),
            ct,
            _environment.Legacy.Product).ConfigureAwait(false);

        // The licence is checked only after seeding, so a licence adopted from settings.dat
        // already counts on this launch.
        LicenceGateResult local = await _gate.CheckLocalAsync(ct).ConfigureAwait(false);
        Licence = local;
        AppLog.Info($"Licence (local): {local.Decision}, {local.Local.Status}{(local.Lock is { } reason ? $", {reason}" : string.Empty)}");

        await UpdateTrialAsync(local, ct).ConfigureAwait(false);

        // A locked or missing licence stops here: OnlineCheck stays null, and the interface
        // promises that until the app is unlocked.
        if (!local.IsUnlocked)
        {
            return StartupRoute.Licence;
        }

        // An unlocked shop proceeds without waiting: the login page picks the online check up
        // once it finishes (plan 7.8).
        OnlineCheck = VerifyOnlineAsync(ct);
        return StartupRoute.Login;
    }

    /// <summary>
    /// Lets a shop owner in when the totals differ (<see cref="IStartupFlow.VerifyAdminAsync"/>).
    /// </summary>
    public Task<string?> VerifyAdminAsync(string username, string password, CancellationToken ct = default)
    {
        // Reached only from the totals-mismatch screen, at launch, before any login: the
        // username and password must belong to an Admin account.

        return Task.Run<string?>(() =>
        {
            // The username is checked for blank and whitespace, but the password only for empty,
            // so a password of spaces still gets checked.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                return "Type the Admin's username and password.";
            }

            // A separate connection is opened here because this runs before
            // ContinueAfterMigrationAsync has opened the shared data.
            AgroDatabase database = new(_host?.WorkingTarget ?? DatabaseTarget.SqliteFile(_environment.Legacy.DatabaseFile));

            try
            {
                // The file handles are always released here, whatever the answer.
                UserAccount? account = new UserRepository(database).Verify(username.Trim(), password);
                // An unknown user and a wrong password give the same message, so the screen never
                // shows which one was wrong.
                if (account is null)
                {
                    AppLog.Warn("First-run screen: \"Continue anyway (Admin)\" refused a wrong username or password.");
                    return StartupCoordinator.WrongAdminMessage;
                }

                if (!account.IsAdmin)
                {
                    AppLog.Warn($"First-run screen: \"Continue anyway (Admin)\" refused {account.Username} ({account.Role}): not an Admin.");
                    return StartupCoordinator.NotAnAdminMessage;
                }

                AppLog.Info($"First-run screen: {account.Username} (Admin) chose to continue although some totals differ.");
                return null;
            }
            catch (Exception exception) when (
                exception is SqliteException or InvalidOperationException or IOException)
            {
                AppLog.Error("First-run screen: checking the Admin", exception);
                // Only SQLite, invalid-operation and I/O faults become a message; any other
                // exception fails the returned task.
                return "The Admin could not be checked: your data could not be read. Send the report to Fenrelia.";
            }
            finally
            {
                database.ReleaseFileHandles();
            }
        }, ct);
    }

    public async Task OnActivatedAsync(string shopName, CancellationToken ct = default)
    {
        // The local licence is checked again, since activation has just changed the token store.
        LicenceGateResult result = await _gate.CheckLocalAsync(ct).ConfigureAwait(false);
        Licence = result;
        await UpdateTrialAsync(result, ct).ConfigureAwait(false);

        string trimmed = shopName.Trim();
        // An empty name, or data that is not open, still leaves the licence and trial updated
        // above.
        if (trimmed.Length == 0 || !_data.IsOpen)
        {
            return;
        }

        try
        {
            // The activation's shop name seeds the shop's own settings row, only while it
            // is still fresh. Never overwrite what the admin already has there.
            SettingsRepository settings = _data.Settings;
            string current = (settings.Get("shop_name") ?? string.Empty).Trim();
            // The name is written only over an empty value or the placeholder, so a name the admin
            // set is never overwritten.
            if (current.Length == 0 || current == PlaceholderShopName)
            {
                settings.Set("shop_name", trimmed);
                _shopSettings.Reload();
            }
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException)
        {
            AppLog.Error("Copying the activation shop name into Settings", exception);
        }
    }

    private async Task<LicenceGateResult> VerifyOnlineAsync(CancellationToken ct)
    {
        try
        {
            // The gate call runs on the thread pool so the login page that is already shown never
            // waits for it.
            LicenceGateResult result = await Task.Run(() => _gate.VerifyOnlineAsync(ct), ct).ConfigureAwait(false);
            AppLog.Info($"Licence (online): {result.Online}, {result.Decision}{(result.Lock is { } reason ? $", {reason}" : string.Empty)}");

            if (result.ClockDriftWarning && result.ClockDrift is { } drift)
            {
                AppLog.Warn($"This PC's clock differs from the licence server's by {drift.TotalMinutes:0} minutes.");
            }

            // An unlocked online result does not replace Licence; only a lock overrides the
            // earlier local decision.
            if (!result.IsUnlocked)
            {
                Licence = result;
            }

            await UpdateTrialAsync(result, ct).ConfigureAwait(false);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed online check must never take the shop down: it logs and carries on
            // offline with the local result (plan 7.8).
            AppLog.Error("Licence (online)", exception);
            // Licence was set by the local check before this task started, so here it is never
            // null. Cancellation is rethrown rather than caught.
            return Licence!;
        }
    }

    /// <summary>
    /// Cloud sync, the old-data cleanup and the automatic cloud backup, each behind its own
    /// catch: an unexpected fault in one background feature must never take the whole app down
    /// (it only logs).
    /// </summary>
    private void StartBackgroundWork()
    {
        // During a move to QuavaRix Cloud the whole-database transfer owns replication: cloud
        // sync, the old-data cleanup and the cloud backup stay off until the move unfreezes.
        if (_data.Database.Read(MoveFreeze.Read) is not null)
        {
            AppLog.Info("This shop is moving to QuavaRix Cloud: cloud sync, the cloud backup and the outbox tidy-up wait for the move.");
            return;
        }

        try
        {
            // Tidy the outbox on launch (plan 11.5): acknowledged events past the confirmation window go.
            int removed = Outbox.PruneAcked(_data.Database);
            if (removed > 0)
            {
                AppLog.Info($"Outbox: {removed} acknowledged events older than 7 days removed.");
            }
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException)
        {
            AppLog.Error("Outbox pruning", exception);
        }

        try
        {
            _cloudSync?.Start();
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException or IOException)
        {
            AppLog.Error("Cloud sync (start)", exception);
        }

        try
        {
            _cloudBackups?.Start();
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException or IOException)
        {
            AppLog.Error("Automatic cloud backup (start)", exception);
        }
    }

    /// <summary>The placeholder status banner: the trial length, or nothing once paid.</summary>
    private async Task UpdateTrialAsync(LicenceGateResult result, CancellationToken ct)
    {
        LicenceState state = await _store.LoadAsync(ct).ConfigureAwait(false);
        // A trial shows its days left, clamped at zero, with a missing count treated as zero. A
        // paid or locked licence shows no banner. For example, -3 days shows 0.
        _trialStatus.TrialDaysLeft = result.IsUnlocked && state.IsTrial ? Math.Max(0, result.Local.DaysRemaining ?? 0) : null;
    }

    private sealed class NoProgress : IProgress<MigrationStepReport>
    {
        public static readonly NoProgress Instance = new();
        public void Report(MigrationStepReport value)
        {
            // The splash shows its own stage line before PrepareAsync begins.
        }
    }
}
