/*
 * Composes the desktop app's dependency injection container and returns the built provider. Build
 * registers the shell services first and the database, licensing, cloud, counter, update and
 * startup services after them. The container resolves a single service to its last registration,
 * so outside snapshot runs the later cloud sync and cloud plan registrations replace the shell
 * placeholders. Most registrations are singleton factories that run only on first resolve, so the
 * order of registration does not limit which factory may depend on which. CompositionOverrides can
 * supply a clock, database host, machine id, legacy probe and HTTP handlers, while
 * CloudMoveRequests, UpdateLink and UpdateCredentialsOf read the open database and stores each
 * time they are called.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.AutoUpdate;
using QuavaRix.Desktop.Services.Cloud;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Services.Database;
using QuavaRix.Desktop.Services.WhatsApp;
using QuavaRix.Desktop.ViewModels;
using QuavaRix.Licensing;
using QuavaRix.Migration.Bridge;
using QuavaRix.Sync;
using QuavaRix.Update;
using QuavaRix.Update.Pipe;
using Microsoft.Extensions.DependencyInjection;
using WindowsServiceControl = QuavaRix.Desktop.Services.Database.WindowsServiceControl;

namespace QuavaRix.Desktop.Startup;

/// <summary>
/// Builds the application's service provider: the shell and its navigation first, then the database, licensing,
/// cloud sync, counter, update and startup services.
/// </summary>
public static class AppComposition
{
    /// <summary>
    /// Each call yields a new provider with its own singletons; only the objects passed in or taken
    /// from shared statics, such as the environment, the clock and the display settings, are common
    /// to several providers.
    /// </summary>
    public static ServiceProvider Build(
        AppEnvironment environment,
        LaunchOptions options,
        CompositionOverrides? overrides = null)
    {
        var services = new ServiceCollection();

        // The shell goes first so that AddReal's later ISyncStatus and ICloudPlanStatus
        // registrations override its placeholders; a null override set, or one without a clock,
        // falls back to the system clock.
        AddShell(services, environment, overrides?.Clock ?? SystemClock.Instance);
        // A missing override set becomes an empty one, so AddReal can read overrides.MachineId and
        // the handler properties without null checks.
        AddReal(services, environment, overrides ?? new CompositionOverrides(), options);

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Lets every discovered desktop module register its own services.
    /// </summary>
    private static void AddModules(IServiceCollection services, AppEnvironment environment)
    {
        // Modules register after the shell placeholders but before AddReal, so a module's
        // registration of a shared service type beats the shell's and loses to AddReal's when that
        // type is resolved as a single service.
        foreach (IDesktopModule module in IDesktopModule.Discover())
        {
            module.Register(services, environment);
        }
    }

    /// <summary>
    /// The shell and its navigation: nothing in it touches a database.
    /// </summary>
    private static void AddShell(IServiceCollection services, AppEnvironment environment, IClock clock)
    {
        // Registered as the exact instances passed in; the clock is keyed as IClock, the type
        // every factory below asks for.
        services.AddSingleton(environment);
        services.AddSingleton(clock);

        services.AddSingleton<Navigator>();
        services.AddSingleton<Toasts>();
        services.AddSingleton<Dialogs>();

        // The shell reads the process-wide display settings.
        services.AddSingleton(_ => DisplaySettings.Shared);
        services.AddSingleton<AppServices>();
        services.AddSingleton(new PageRegistry(PageRegistry.BuildShowsUnported));
        services.AddSingleton<BranchSession>();
        // ShellContext needs IShopSettings, which AddReal registers later; the factory runs only
        // on first resolve, after both methods have run, so this forward reference holds.
        services.AddSingleton<ShellContext>(sp => new ShellContext(sp.GetRequiredService<IShopSettings>())
        {
            Branches = sp.GetRequiredService<BranchSession>(),
        });
        // Forwarding keeps one ShellContext behind both the concrete and the interface type, so
        // IdleLock sees the same signed-in user as the rest of the shell.
        services.AddSingleton<IShellContext>(sp => sp.GetRequiredService<ShellContext>());

        // A placeholder until the real cloud sync is registered over it.
        services.AddSingleton<ISyncStatus, PlaceholderSyncStatus>();
        // Registered concretely and forwarded, so StartupCoordinator, which asks for the concrete
        // type, receives the same object that ITrialStatus readers see.
        services.AddSingleton<PlaceholderTrialStatus>();
        services.AddSingleton<ITrialStatus>(sp => sp.GetRequiredService<PlaceholderTrialStatus>());
        // Same forwarding for the cloud plan; outside snapshot runs AddReal re-registers
        // ICloudPlanStatus as CloudPlanService, while the concrete placeholder stays resolvable.
        services.AddSingleton<PlaceholderCloudPlanStatus>();
        services.AddSingleton<ICloudPlanStatus>(sp => sp.GetRequiredService<PlaceholderCloudPlanStatus>());
        // The cache finds each screen's folder through ArtworkFolder, the same mapping
        // ArtworkRefresher writes into.
        services.AddSingleton<IArtworkSource>(_ => new LegacyArtworkCache(
            ArtworkFolder(environment),
            environment.ArtworkStateFile));

        AddModules(services, environment);

        services.AddSingleton(sp =>
        {
            var context = sp.GetRequiredService<ShellContext>();
            var time = sp.GetRequiredService<IClock>();
            // Both delegates are evaluated on each call, so the lock reads the current time and
            // the current user; with nobody signed in the second delegate returns false.
            return new IdleLock(() => time.Now, () => context.User is not null);
        });
    }

    /// <summary>
    /// The one seam that picks the hosting: the local database server on this machine.
    /// </summary>
    internal static ShopDatabaseHost HostFor(AppEnvironment environment, LaunchOptions options)
    {
        // The same machine paths go to the host and to the elevated setup runner, so both work on
        // one server layout.
        var paths = LocalServerPaths.ForMachine();
        return new ShopDatabaseHost(
            environment,
            DatabaseHosting.LocalServer,
            paths,
            new WindowsServiceControl(),
            NpgsqlServerProbe.Instance,
            new ElevatedSetupRunner(paths));
    }

    private static void AddReal(IServiceCollection services, AppEnvironment environment, CompositionOverrides overrides, LaunchOptions options)
    {
        // An override factory replaces the hosting choice; when it is absent or returns null,
        // HostFor picks the local server.
        services.AddSingleton<ShopDatabaseHost>(_ => overrides.DatabaseHost?.Invoke(environment)
            ?? HostFor(environment, options));
        // ErrorReporting is passed as a delegate using GetService, so it is resolved only when the
        // report calls it, and building the report does not build ErrorReporting and the CloudSync
        // it needs.
        services.AddSingleton<DatabaseReport>(sp => new DatabaseReport(
            sp.GetRequiredService<LicenceApiClient>(),
            sp.GetRequiredService<IMachineIdentity>(),
            sp.GetRequiredService<ShopDatabaseHost>().Paths,
            environment.Product.ProductSlug,
            sp.GetRequiredService<IClock>(),
            () => sp.GetService<ErrorReporting>()));

        services.AddSingleton<AppDatabase>();
        services.AddSingleton<DatabaseShopSettings>();
        // IShopSettings and DatabaseShopSettings resolve to one instance; MainCounterService and
        // StartupCoordinator ask for the concrete type.
        services.AddSingleton<IShopSettings>(sp => sp.GetRequiredService<DatabaseShopSettings>());

        // Concrete registration plus interface forward: StartupCoordinator gets the
        // DpapiLicenceStore itself, while every other consumer gets the same object through
        // ILicenceStore.
        services.AddSingleton<DpapiLicenceStore>(_ => new DpapiLicenceStore(environment.LicenceFile));
        services.AddSingleton<ILicenceStore>(sp => sp.GetRequiredService<DpapiLicenceStore>());
        // An override machine id goes to the identity here and to each LegacyBridge built for
        // migration.
        services.AddSingleton<IMachineIdentity>(_ => new LegacyMachineIdentity(overrides.MachineId));
        services.AddSingleton(_ => new LicenceServerOptions
        {
            AppVersion = Company.Version,
            ProductSlug = environment.Product.ProductSlug,
        });
        services.AddSingleton(sp =>
        {
            // Inside this factory, options is the LicenceServerOptions registered above, not the
            // launch options.
            var options = sp.GetRequiredService<LicenceServerOptions>();
            // A supplied handler gets a client that leaves the handler undisposed and turns off
            // HttpClient's own timeout (100 seconds by default); otherwise LicenceHttp builds the
            // client from the options.
            HttpClient http = overrides.LicenceHttpHandler is { } handler
                ? new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan }
                : LicenceHttp.CreateClient(options);
            return new LicenceApiClient(http, options);
        });
        services.AddSingleton(sp => new LicenceGate(
            sp.GetRequiredService<LicenceApiClient>(),
            sp.GetRequiredService<ILicenceStore>(),
            sp.GetRequiredService<IMachineIdentity>(),
            sp.GetRequiredService<IClock>()));

        services.AddSingleton<BridgeMigration>(sp =>
        {
            var clock = sp.GetRequiredService<IClock>();
            // The override probe wins; otherwise multi-counter products get a probe watching the
            // multi-counter executable names and others the default probe. The one probe instance
            // is captured and reused by every bridge run.
            var probe = overrides.LegacyProbe ?? (environment.Product.IsMultiCounter
                ? new LegacyProcessProbe(LegacyProcessProbe.MultiCounterExeNames)
                : new LegacyProcessProbe());
            var host = sp.GetRequiredService<ShopDatabaseHost>();
            return new BridgeMigration(
                environment.Legacy,
                // Built per run (a new LegacyBridge each time); the host answers at call time, whatever the seam
                // decided about the server a moment ago.
                () => new LegacyBridge(
                    environment.Legacy,
                    new LegacySchemaUpgrader(environment.Lineage),
                    probe,
                    clock,
                    Company.Version,
                    overrides.MachineId)
                {
                    MoveTarget = host.UsesServer ? host.Target : null,
                },
                () => host.UsesServer ? host.Target : null,
                environment.Lineage);
        });
        // Migration progress readers see the same BridgeMigration singleton that
        // StartupCoordinator receives.
        services.AddSingleton<IMigrationProgress>(sp => sp.GetRequiredService<BridgeMigration>());

        services.AddSingleton<IDeviceCredentialStore>(_ => new DpapiDeviceCredentialStore(
            Path.Combine(environment.StateDirectory, "sync", "device-credential.dat")));
        // CloudSync gets a client factory rather than a client; the same override-or-default
        // pattern repeats for each sync API consumer below, each default client built over a
        // handler that LicenceHttp creates when the factory runs. Snapshots go under the legacy
        // data folder.
        services.AddSingleton(sp => new CloudSync(
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<ILicenceStore>(),
            sp.GetRequiredService<IMachineIdentity>(),
            sp.GetRequiredService<IDeviceCredentialStore>(),
            sync => overrides.SyncHttpHandler is { } handler
                ? new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan }
                : SyncApiClient.CreateHttpClient(
                    sync,
                    LicenceHttp.CreateHandler(sp.GetRequiredService<LicenceServerOptions>())),
            Path.Combine(environment.Legacy.DataFolder, "sync-snapshots")));

        // Outside snapshot runs the real cloud sync replaces the shell's placeholder status.
        if (!options.IsSnapshot)
        {
            // As the last ISyncStatus registration this one wins, so readers get the CloudSync
            // singleton; snapshot runs keep PlaceholderSyncStatus.
            services.AddSingleton<ISyncStatus>(sp => sp.GetRequiredService<CloudSync>());
        }

        // CloudRestoreFlow and CounterDeviceStore are fetched with GetService; both are registered
        // further down this method, and factories run only on resolve, so they yield the
        // singletons here.
        services.AddSingleton<ICloudSignIn>(sp => new CloudSignInFlow(
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<CloudSync>(),
            sp.GetRequiredService<LicenceGate>(),
            sp.GetRequiredService<IDeviceCredentialStore>(),
            sp.GetService<CloudRestoreFlow>(),
            sp.GetRequiredService<IMachineIdentity>(),
            sp.GetService<CounterDeviceStore>()));

        // MoveToCloudFlow and GoingBackFlow take the counter services through GetService; both are
        // registered later in this method.
        services.AddSingleton<IMoveToCloud>(sp => new MoveToCloudFlow(
            sp.GetRequiredService<AppDatabase>(),
            environment,
            sp.GetRequiredService<CloudSync>(),
            sp.GetRequiredService<LicenceGate>(),
            sp.GetRequiredService<ILicenceStore>(),
            sp.GetRequiredService<IDeviceCredentialStore>(),
            sp.GetRequiredService<IMachineIdentity>(),
            sp.GetService<MainCounterService>(),
            sp.GetService<CounterDeviceStore>()));
        services.AddSingleton<IGoingBack>(sp => new GoingBackFlow(
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<CloudSync>(),
            sp.GetRequiredService<LicenceGate>(),
            sp.GetRequiredService<ILicenceStore>(),
            sp.GetRequiredService<IDeviceCredentialStore>(),
            sp.GetService<MainCounterService>(),
            sp.GetService<CounterDeviceStore>()));
        // Whether a move to the cloud or a move back may be offered, settled locally before any HTTP.
        services.AddSingleton(sp =>
        {
            // True only when the first company row has a non-empty cloud device id and its
            // descends id, cast to int, equals its own company id; with no row the scalar is null
            // and the check yields false.
            const string descends = "SELECT (cloud_device_id IS NOT NULL AND cloud_device_id <> '')"
                + " AND (current_descends_company_id::int = company_id)"
                + " FROM basmly_company LIMIT 1";
            // Both checks resolve AppDatabase when called, so they reflect the database open at
            // that moment, not at container build.
            return new CloudMoveRequests
            {
                CanMove = () =>
                {
                    var onside = sp.GetRequiredService<AppDatabase>();
                    // The property pattern also fails on null. A move is offered only for an open,
                    // non-till PostgreSQL database whose TwoWayState.IsOn reads false.
                    return onside is { IsOpen: true, IsTill: false }
                        && onside.Database.Engine == DbEngineKind.PostgreSql
                        && !onside.Database.Read<bool>(TwoWayState.IsOn);
                },
                // This branch's own cloud row must descend from the end being shown, so a backup restored from
                // another end cannot produce a request at the wrong one.
                CanGoBack = () =>
                {
                    var onside = sp.GetRequiredService<AppDatabase>();
                    // For example, a non-empty cloud_device_id with company_id 7 gives true when
                    // current_descends_company_id is 7 and false when it is 8.
                    return onside is { IsOpen: true, IsTill: false }
                        && onside.Database.Read(session =>
                            Convert.ToBoolean(session.Scalar(descends) ?? false));
                },
            };
        });

        services.AddSingleton<CloudPlanService>(sp => new CloudPlanService(
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<CloudSync>(),
            sync => overrides.SyncHttpHandler is { } handler
                ? new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan }
                : SyncApiClient.CreateHttpClient(
                    sync,
                    LicenceHttp.CreateHandler(sp.GetRequiredService<LicenceServerOptions>())),
            sp.GetRequiredService<IClock>()));
        services.AddSingleton<ErrorReporting>(sp => new ErrorReporting(
            sp.GetRequiredService<CloudSync>(),
            sp.GetRequiredService<IMachineIdentity>(),
            sync => overrides.SyncHttpHandler is { } handler
                ? new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan }
                : SyncApiClient.CreateHttpClient(
                    sync,
                    LicenceHttp.CreateHandler(sp.GetRequiredService<LicenceServerOptions>())),
            sp.GetRequiredService<IClock>(),
            environment.Product.ProductSlug));
        services.AddSingleton<IUrduTranslationApi>(sp => new CloudUrduTranslation(
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<CloudSync>(),
            sync => overrides.SyncHttpHandler is { } handler
                ? new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan }
                : SyncApiClient.CreateHttpClient(
                    sync,
                    LicenceHttp.CreateHandler(sp.GetRequiredService<LicenceServerOptions>()))));

        // Outside snapshot runs the footer shows the real cloud plan instead of the placeholder.
        if (!options.IsSnapshot)
        {
            // Later registration wins again, so ICloudPlanStatus resolves to CloudPlanService;
            // snapshot runs keep the placeholder.
            services.AddSingleton<ICloudPlanStatus>(sp => sp.GetRequiredService<CloudPlanService>());
        }

        // Built from the environment alone; MainCounterService, TillService, CounterSettings,
        // UpdateLink and TillUpdateFollower all share this instance.
        services.AddSingleton<CounterDeviceStore>(_ => CounterDeviceStore.For(environment));
        services.AddSingleton(sp => new MainCounterService(
            environment,
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<CounterDeviceStore>(),
            sp.GetRequiredService<ILicenceStore>(),
            sp.GetRequiredService<DatabaseShopSettings>(),
            sp.GetRequiredService<IClock>()));
        services.AddSingleton<TillService>(sp => new TillService(
            sp.GetRequiredService<CounterDeviceStore>(),
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<IMachineIdentity>()));
        services.AddSingleton(sp => new CounterSettings(
            sp.GetRequiredService<CounterDeviceStore>(),
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<MainCounterService>(),
            sp.GetRequiredService<TillService>(),
            sp.GetRequiredService<LicenceGate>(),
            sp.GetRequiredService<IClock>()));

        // The seam between this process and the Updater, over its named pipe.
        services.AddSingleton<IUpdateServiceClient>(_ => new UpdatePipeClient("QuavaRix.Update"));
        services.AddSingleton<IAppCloser, LauncherHandOver>();
        // WhatsAppLink gets its own pipe client on the same pipe name, not the
        // IUpdateServiceClient singleton, and a plain HttpClient with a 30-second timeout.
        services.AddSingleton<IWhatsAppLink>(_ =>
            new WhatsAppLink(new UpdatePipeClient("QuavaRix.Update"), new HttpClient { Timeout = TimeSpan.FromSeconds(30) }));
        // Role calls Load on each invocation, so a changed role shows on the next report; any role
        // besides Main and Till reports "single". Now reads the system clock directly, so an
        // IClock override does not reach it.
        services.AddSingleton(sp => new UpdateLink(
            sp.GetRequiredService<IUpdateServiceClient>(),
            new UpdateLinkContext
            {
                AppVersion = Company.Version,
                // The role this device reports to the Updater.
                Role = () => sp.GetRequiredService<CounterDeviceStore>().Load().Role switch
                {
                    CounterRole.Main => "main",
                    CounterRole.Till => "till",
                    _ => "single",
                },
                Busy = () => sp.GetRequiredService<Navigator>().HasUnsavedWork,
                LastInput = LauncherHandOver.LastInput,
                Credentials = () => UpdateCredentialsOf(sp),
                Closer = sp.GetRequiredService<IAppCloser>(),
                Notify = (text, title) => sp.GetRequiredService<Toasts>().Info(text, title),
                Now = () => DateTimeOffset.Now,
            }));
        // For snapshot runs this method registers no IUpdateStatusSource, so it resolves only if a
        // module registered one.
        if (!options.IsSnapshot)
        {
            services.AddSingleton<IUpdateStatusSource>(sp => sp.GetRequiredService<UpdateLink>());
        }
        // The till follower shares the pipe client and the closer with UpdateLink and keeps its
        // files in an updates folder under the state directory.
        services.AddSingleton(sp => new TillUpdateFollower(
            sp.GetRequiredService<IUpdateServiceClient>(),
            sp.GetRequiredService<IAppCloser>(),
            TillUpdateFollower.LinkOf(
                sp.GetRequiredService<CounterDeviceStore>(),
                sp.GetRequiredService<IMachineIdentity>()),
            Path.Combine(environment.StateDirectory, "updates")));

        services.AddSingleton(sp => new CloudRestoreFlow(
            environment,
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<ILicenceStore>(),
            sp.GetRequiredService<IMachineIdentity>(),
            sp.GetRequiredService<IDeviceCredentialStore>(),
            sync => overrides.SyncHttpHandler is { } handler
                ? new HttpClient(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan }
                : SyncApiClient.CreateHttpClient(
                    sync,
                    LicenceHttp.CreateHandler(sp.GetRequiredService<LicenceServerOptions>())),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<CloudSync>(),
            sp.GetRequiredService<CounterDeviceStore>()));
        // The startup spine: one owner for the whole startup chain.
        services.AddSingleton(sp => new StartupCoordinator(
            environment,
            sp.GetRequiredService<BridgeMigration>(),
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<DpapiLicenceStore>(),
            sp.GetRequiredService<LicenceGate>(),
            sp.GetRequiredService<IMachineIdentity>(),
            sp.GetRequiredService<DatabaseShopSettings>(),
            sp.GetRequiredService<PlaceholderTrialStatus>(),
            sp.GetRequiredService<CloudSync>(),
            sp.GetService<BackupAutomation>(),
            options.IsSnapshot ? null : sp.GetRequiredService<MainCounterService>(),
            sp.GetRequiredService<ShopDatabaseHost>()));

        // Writes into the same per-screen folders the shell's LegacyArtworkCache reads, with its
        // manifest file under the state directory.
        services.AddSingleton<ArtworkRefresher>(sp => new ArtworkRefresher(
            sp.GetRequiredService<LicenceApiClient>(),
            ArtworkFolder(environment),
            Path.Combine(environment.StateDirectory, "artwork-manifest.json")));

        // IStartupFlow and StartupCoordinator are one instance; the coordinator gets a null
        // MainCounterService in snapshot runs and a null BackupAutomation unless a module
        // registered one.
        services.AddSingleton<IStartupFlow>(sp => sp.GetRequiredService<StartupCoordinator>());

        services.AddSingleton<IAuthService>(sp => new AccessAuthService(
            sp.GetRequiredService<AppDatabase>(),
            sp.GetRequiredService<ILicenceStore>(),
            sp.GetRequiredService<IClock>()));
    }

    /// <summary>
    /// The credentials the Updater is given: nothing unless a work database is open on a device that is not a till,
    /// a licence with a token and key has been stored, and the database holds a device row with an install id.
    /// </summary>
    private static async Task<UpdateCredentials?> UpdateCredentialsOf(IServiceProvider sp)
    {
        var onside = sp.GetRequiredService<AppDatabase>();
        // A closed database or a till gives null before any licence or database read.
        if (!onside.IsOpen || onside.IsTill)
        {
            return null;
        }

        LicenceState licence = await sp.GetRequiredService<ILicenceStore>().LoadAsync();
        string? legacyToken = licence.Token;
        // The licence is loaded on every call; an empty or null token, or an empty key, ends with
        // null.
        if (string.IsNullOrEmpty(legacyToken) || licence.LicenceKey.Length == 0)
        {
            return null;
        }

        // The oldest device row is taken, and NULLS FIRST puts a row without created_at ahead of
        // dated ones; with no row, ?.Text yields null.
        string? installId = await onside.Database
            .ReadAsync(session => session.QuerySingleOrDefault(
                "SELECT install_id FROM v2_device ORDER BY created_at ASC NULLS FIRST LIMIT 1")
                ?.Text("install_id"));
        // Null, empty and whitespace-only install ids all give null.
        if (string.IsNullOrWhiteSpace(installId))
        {
            return null;
        }

        // The stored machine id is preferred; an empty one falls back to IMachineIdentity, so a
        // licence saved without a machine id still sends this machine's id.
        return new UpdateCredentials
        {
            LicenseKey = licence.LicenceKey,
            LegacyToken = legacyToken,
            MachineId = licence.MachineId.Length > 0 ? licence.MachineId : sp.GetRequiredService<IMachineIdentity>().GetMachineId(),
            InstallId = installId,
        };
    }

    /// <summary>
    /// The artwork folder for each screen, under the legacy artwork folder.
    /// </summary>
    private static Func<ArtworkScreen, string> ArtworkFolder(AppEnvironment environment) =>
        screen => Path.Combine(
            environment.Legacy.ArtworkFolder,
            screen == ArtworkScreen.Splash ? "splash" : "login");
}
