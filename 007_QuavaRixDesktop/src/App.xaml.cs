using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using QuavaRix.Data.Replication;
using QuavaRix.Data.Server;
using QuavaRix.Desktop.Animation;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.AutoUpdate;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Services.Database;
using QuavaRix.Desktop.Services.WhatsApp;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels;
using QuavaRix.Desktop.Views;
using QuavaRix.Launcher;
using QuavaRix.Licensing;
using QuavaRix.Update.Pipe;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop;

public partial class App : Application
{
    private ServiceProvider? _services;
    private SingleInstance? _instance;
    private MainWindow? _main;
    private ShellViewModel? _shell;
    private ShellView? _shellView;
    private ContentControl? _repairLayer;
    private IInputElement? _focusBeforeRepair;
    private bool _serverLostHooked;
    private LockView? _lockView;
    private IInputElement? _focusBeforeLock;
    private DispatcherTimer? _idleTimer;
    private DispatcherTimer? _updateTimer;
    private bool _idleWarned;
    private bool _watchingOnlineLicence;
    private bool _setupDone;
    private DispatcherTimer? _refreshDebounce;
    private Screen _screen;
    private RestoreOffer? _restoreOffer;
    private bool _restoreHooked;
    private bool _noticeShown;
    private bool _moveHooked;
    private bool _tillHooked;
    private bool _watchingSeat;
    private WhatsAppRelay? _whatsApp;

    /// <summary>Launch switches, parsed once at start-up; <see cref="LaunchOptions.Default"/>
    /// until then, so every field is safe to read after any start-up step.</summary>
    private LaunchOptions _options = LaunchOptions.Default;

    private T Get<T>() where T : notnull => _services!.GetRequiredService<T>();

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // English throughout, with Pakistani regional formats: digits, decimal separator, currency.
        var uiCulture = CultureInfo.GetCultureInfo("en-PK");
        // Threads started later take these defaults; the current UI thread was already created, so
        // it is set by hand below.
        CultureInfo.DefaultThreadCurrentCulture = uiCulture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        Thread.CurrentThread.CurrentCulture = uiCulture;
        Thread.CurrentThread.CurrentUICulture = uiCulture;
        // Without this override, WPF bindings format numbers and dates with en-US whatever the
        // thread culture is. Metadata can be overridden only once per type, so this must stay in
        // OnStartup.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(uiCulture.IetfLanguageTag)));

        // The launch switches are read before anything else, because they decide which database is used.
        _options = LaunchOptions.Parse(e.Args);

        // --multi-counter forces the multi-counter edition; otherwise the shops on this PC decide.
        var shop = _options.MultiCounter
            ? EditionChoice.Of(InstallEdition.MultiCounter, "forced")
            : AppEnvironment.DetectShop(_options.DataRoot);
        // Paths are set from the detected shop first, so logging and error hooks have a place to
        // write; they are set again once the edition is settled.
        AppPaths.Use(AppEnvironment.For(shop.StateEdition, _options.DataRoot));

        DispatcherUnhandledException += OnDispatcherUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex) AppLog.Error("Unhandled (background thread)", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("Unobserved task", args.Exception.GetBaseException());
            // Marking it observed keeps a faulted fire-and-forget task from ending the process; it
            // is only logged.
            args.SetObserved();
        };

        // Two POS windows on one database is data corruption, so one QuavaRix runs per PC.
        // With two shops on this PC and none chosen, the claim covers both.
        InstallEdition? forMutex = shop.BothShops ? null : shop.Edition;
        // A null edition claims across both shops, so no copy for either shop can start beside
        // this one.
        _instance = SingleInstance.TryClaim(forMutex);
        // With --setup the running copy may be on its way out: retry for up to ten seconds.
        for (var tries = 0; _instance == null && _options.Setup && tries < 40; tries++)
        {
            await Task.Delay(250);
            _instance = SingleInstance.TryClaim(forMutex);
        }
        if (_instance == null)
        {
            AppLog.Info("Another QuavaRix is running: asked it to come to the front.");
            if (_options.Setup)
                MessageBox.Show("QuavaRix is open on this PC. Close it first, then choose \"Set up this PC\" again.",
                    "QuavaRix", MessageBoxButton.OK, MessageBoxImage.Information);
            // This copy holds no claim, so it leaves without building any services.
            Shutdown();
            return;
        }

        AppLog.Info($"QuavaRix {Company.Version} starting from {AppContext.BaseDirectory}; shop: {shop}.");
        if (_options.Design)
            AppLog.Warn("DEBUG --design: design fakes (demo shop, fake sign-in); nothing is read from or written to a database.");
        WheelRouting.Register();

        _main = new MainWindow(shop.StateEdition);
        MainWindow = _main;
        // Closing the only window ends the application, whatever screen it is on.
        _main.Closed += (_, _) => Shutdown();

        // A second launch wakes this copy. The call is marshalled to the UI thread because the
        // signal arrives on another thread.
        _instance.Listen(() => Dispatcher.BeginInvoke(() => _main?.BringToFront()));

        // Input is hooked once on the window and outlives every screen; OnUserActivity filters it
        // by screen.
        HookIdleInput(_main);

        // With both shops and no choice yet, the clerk chooses before anything else is read.
        var edition = shop.Edition;
        // With both shops present, the question is asked when none is recorded, or again under
        // --setup even when one is.
        if (shop is { BothShops: true, Edition: null } || (shop.BothShops && _options.Setup))
        {
            edition = await AskWhichShopAsync(shop);
            // Closing the window at the question ends the run.
            if (edition is null) return;
        }

        // Null here only means the window closed during the question; the early return above
        // covers that.
        if (edition is not null)
        {
            var whichShop = AppEnvironment.For(edition, _options.DataRoot);
            // Paths are switched to the chosen shop before the services are built, so every
            // service reads that shop's data.
            AppPaths.Use(whichShop);
            // The claim narrows to the chosen shop once it is known.
            _instance.HoldShop(edition);
            if (whichShop.IsRedirected)
                AppLog.Warn($"DEBUG --data-root: legacy data under {whichShop.Legacy.RoamingAppData}, V2 state under {whichShop.StateDirectory}.");
            _services = AppComposition.Build(whichShop, _options);
            // Pages are registered before any screen can navigate.
            _services.GetRequiredService<PageRegistry>().RegisterWith(_services.GetRequiredService<Navigator>());
            await RunAsync();
        }
    }

    /// <summary>This PC hosts two shops, and only a person at it may choose. Nothing is read until
    /// they have; only <see cref="EditionChoice.TryRecord"/> runs behind the screen.</summary>
    private Task<InstallEdition?> AskWhichShopAsync(EditionChoice shop)
    {
        // Completed, or the window closing, settles the task. TrySetResult makes whichever comes
        // second a no-op.
        var answer = new TaskCompletionSource<InstallEdition?>();
        var (standardRoot, legacyRoot) = AppEnvironment.RootsFor(_options.DataRoot);
        var viewModel = new ShopChoiceViewModel(ShopOnThisPc.Read(standardRoot),
            shop.Edition, SingleInstance.LegacyAppRunning,
            edition => EditionChoice.TryRecord(legacyRoot, edition, DateTimeOffset.Now));
        viewModel.Completed += (_, edition) => answer.TrySetResult(edition);
        // A null answer makes OnStartup return without building services.
        _main!.Closed += (_, _) => answer.TrySetResult(null);
        AppLog.Info(shop.Edition is null
            ? "Two shops on this PC and no recorded choice: asking which one this PC runs."
            : $"Set up this PC: two shops on this PC; it runs {shop.Edition}.");
        _screen = Screen.Role;
        _main.Title = "QuavaRix — Which shop does this PC run?";
        _main.ShowScreen(new ShopChoiceView(viewModel), 0);
        _main.Show();
        return answer.Task;
    }

    /// <summary>The run once the shop is known: this PC's role, then the splash and the start-up work.</summary>
    private async Task RunAsync()
    {
        // A counter whose role is not settled asks what it is before the login screen exists.
        var devices = _services!.GetService<CounterDeviceStore>();
        // Without a counter store in the container, the role step is skipped and the run goes
        // straight to the splash.
        if (devices is not null)
        {
            // This can save an inferred role, so the Load below reads the state after that save.
            var decision = await DecideRoleAsync(devices);
            var current = devices.Load();
            // --setup always opens the question, so an already-configured counter can be set
            // up again. A till lane that has not paired yet is asked too.
            if ((_options.Setup && !_setupDone)
                || current.Role is null
                || (current.Role is QuavaRix.Desktop.Services.Counters.CounterRole.Till && current.Till is null))
            {
                // The role screen re-enters RunAsync when it completes. This call returns now and
                // leaves the window on that screen.
                ShowRole(decision, devices);
                return;
            }
            // A till never runs the local start-up flow or the splash work below.
            if (current.Role is QuavaRix.Desktop.Services.Counters.CounterRole.Till)
            {
                // A till lane connects to the main counter before the login.
                await RunTillAsync();
                return;
            }
        }

        var splash = new SplashView(Get<IArtworkSource>().PickForLaunch(ArtworkScreen.Splash));
        _screen = Screen.Splash;
        _main!.ShowScreen(splash, 0);
        _main.Show();
        // This is fire-and-forget and waits five seconds, so it does not compete with the start-up
        // work.
        RefreshArtworkInBackground();

        // Settings may ask for a restore from the cloud while the shop is open.
        HookCloudRestore();

        // The work starts before the splash plays, so the animation and the work overlap.
        var work = PrepareAsync(splash);
        try
        {
            // PlayAsync awaits the work, so a fault from PrepareAsync surfaces here.
            await splash.PlayAsync(work);
        }
        catch (Exception ex)
        {
            ShowProblem(ex);
            return;
        }
        // The work has already finished inside PlayAsync, so .Result does not block here.
        await RouteAsync(work.Result, 400);
    }

    /// <summary>The start-up work, run while the splash plays. When it ends at the login, a
    /// restore from the cloud on offer is looked up, to be shown before the login.</summary>
    private async Task<StartupRoute> PrepareAsync(SplashView splash)
    {
        var route = await Get<IStartupFlow>().PrepareAsync(
            new Progress<string>(splash.ShowStage));

        if (route is StartupRoute.Login)
        {
            // The offer is read during the splash, so the login is not delayed to check for it.
            if (_services!.GetService<CloudRestoreFlow>() is { } flow)
                _restoreOffer = await flow.CheckOfferAsync();
        }
        return route;
    }

    /// <summary>Restore from the cloud asked for in Settings: sign out and show the restore
    /// screen, without a restart.</summary>
    private void HookCloudRestore()
    {
        // The flag stops a second subscription when RunAsync runs again.
        if (_restoreHooked || _services!.GetService<CloudRestoreFlow>() is not { } flow) return;
        _restoreHooked = true;
        // The event may come from a background thread; the UI is touched only on the dispatcher.
        flow.RestoreRequested += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            AppLog.Info("Restore from the cloud asked for in Settings: signing out.");
            // These steps mirror EndSession(), but the offer is built inline. Stopping the idle
            // lock first keeps it from locking the restore screen.
            StopIdleLock();
            Get<Navigator>().Reset();
            Get<IAuthService>().SignOut();
            Get<ShellContext>().SignOut();
            _shell = null;
            _shellView = null;
            _lockView = null;
            // No offer was read: the restore screen starts from the shop's name.
            var identity = Get<IShopSettings>().Get("shop_name", "your shop");
            ShowCloudRestore(new RestoreOffer(identity, 0, 0, null, false), fromSettings: true, 350);
        });
    }

    /// <summary>The moves asked for in Settings: to QuavaRix Cloud, and back to QuavaRix Offline.
    /// Either one signs out first.</summary>
    private void HookCloudMove()
    {
        // Both events are hooked once, on the first route to the login.
        if (_moveHooked || _services!.GetService<CloudMoveRequests>() is not { } requests) return;
        _moveHooked = true;
        requests.MoveRequested += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            AppLog.Info("Move to QuavaRix Cloud asked for in Settings: signing out.");
            // This is the no-argument overload. It does not show the login, because the move
            // screen follows instead.
            EndSession();
            ShowMoveToCloud(Get<IMoveToCloud>(), 350);
        });
        requests.GoingBackRequested += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            AppLog.Info("Going back to QuavaRix Offline asked for in Settings: signing out.");
            EndSession();
            ShowGoingBack(Get<IGoingBack>(), 350);
        });
    }

    /// <summary>Stop the idle lock, forget the signed-in user, and drop the shell.</summary>
    private void EndSession()
    {
        StopIdleLock();
        Get<Navigator>().Reset();
        Get<IAuthService>().SignOut();
        Get<ShellContext>().SignOut();
        _shell = null;
        _shellView = null;
        _lockView = null;
    }

    /// <summary>Move this shop to QuavaRix Cloud; when the screen closes, the login follows.</summary>
    private void ShowMoveToCloud(IMoveToCloud move, double fadeMs)
    {
        _screen = Screen.Restore;
        var viewModel = new MoveToCloudViewModel(move,
            () =>
            {
                AppLog.Info("Move to QuavaRix Cloud: the screen closed.");
                // The shop's settings may have changed with the move: read them again.
                if (Get<IShopSettings>() is DatabaseShopSettings settings)
                    settings.Reload();
                ShowLogin(400);
                return Task.CompletedTask;
            },
            () => ShowLogin(400));
        // The shell binds the title to its page, so the binding must be cleared before a fixed
        // title can stick.
        BindingOperations.ClearBinding(_main!, Window.TitleProperty);
        _main!.Title = "QuavaRix — Move to QuavaRix Cloud";
        _main.ShowScreen(new MoveToCloudView(viewModel), Motion.Fade(fadeMs));
        _main.Show();
    }

    /// <summary>Bring the shop back from QuavaRix Cloud to QuavaRix Offline; when the screen
    /// closes, the login follows.</summary>
    private void ShowGoingBack(IGoingBack back, double fadeMs)
    {
        _screen = Screen.Restore;
        var viewModel = new GoingBackViewModel(back,
            () =>
            {
                ShowLogin(400);
                return Task.CompletedTask;
            },
            () => ShowLogin(400));
        BindingOperations.ClearBinding(_main!, Window.TitleProperty);
        _main!.Title = "QuavaRix — Back to QuavaRix Offline";
        _main.ShowScreen(new GoingBackView(viewModel), Motion.Fade(fadeMs));
        _main.Show();
    }

    /// <summary>Restore from QuavaRix Cloud; after it, back to the login screen. The restore starts
    /// at once when it was asked for in Settings or when an interrupted one resumes.</summary>
    private void ShowCloudRestore(RestoreOffer offer, bool fromSettings, double fadeMs)
    {
        _screen = Screen.Restore;
        var viewModel = new CloudRestoreViewModel(Get<CloudRestoreFlow>(), offer, fromSettings);
        viewModel.Completed += (_, end) =>
        {
            AppLog.Info($"Restore from the cloud: {end}.");
            // The restored copy may hold a new shop name: read the settings again,
            // or the login screen keeps the old one.
            if (Get<IShopSettings>() is DatabaseShopSettings settings)
                settings.Reload();
            ShowLogin(400);
        };
        BindingOperations.ClearBinding(_main!, Window.TitleProperty);
        _main!.Title = "QuavaRix — Restore from QuavaRix Cloud";
        _main.ShowScreen(new CloudRestoreView(viewModel), Motion.Fade(fadeMs));
        _main.Show();
        // A restore that is only offered waits for the clerk; one asked for in Settings, or one
        // resuming, starts unprompted.
        if (fromSettings || offer.Resume) viewModel.StartAsync();
    }

    /// <summary>Works out this PC's role; a role inferred while none is saved is remembered.</summary>
    private async Task<RoleDecision> DecideRoleAsync(CounterDeviceStore devices)
    {
        var environment = Get<AppEnvironment>();
        var licence = await Get<ILicenceStore>().LoadAsync();
        // Load is called again below on purpose: the decision is made from a snapshot, and the
        // save is checked against the current state.
        var decision = RoleInference.Decide(devices.Load(), environment.Legacy, licence, environment.Product);

        // No saved role yet: the inferred one is remembered without asking.
        if (devices.Load().Role is null && decision.Role is { } inferred)
        {
            devices.Update(state => RoleInference.Remember(state, decision, inferred, DateTimeOffset.Now));
            AppLog.Info($"This PC's role: {inferred} ({decision.Source}), decided without asking.");
        }

        return decision;
    }

    /// <summary>This PC's role, before anything else runs. The inferred role is pre-selected.</summary>
    private void ShowRole(RoleDecision decision, CounterDeviceStore devices)
    {
        _screen = Screen.Role;
        var viewModel = new RoleViewModel(decision, devices, Get<IMachineIdentity>());
        // Completion re-enters RunAsync from the top, so a till role chosen here goes on to
        // RunTillAsync.
        viewModel.Completed += async (_, _) =>
        {
            _setupDone = true;
            await RunAsync();
        };
        BindingOperations.ClearBinding(_main!, Window.TitleProperty);
        _main!.Title = "QuavaRix — Set up this PC";
        // There is no fade when nothing is on screen yet, such as on the first screen after
        // start-up.
        _main.ShowScreen(new RoleView(viewModel), _main.Current is null ? 0 : 400);
        _main.Show();
    }

    /// <summary>A till lane: connect to the main counter before signing in. When the main
    /// counter cannot be reached, a screen says so instead of the login.</summary>
    private async Task RunTillAsync()
    {
        _screen = Screen.Splash;
        var splash = new SplashView(Get<IArtworkSource>().PickForLaunch(ArtworkScreen.Splash));
        _main!.ShowScreen(splash, _main.Current is null ? 0 : 400);
        _main.Show();
        splash.ShowStage("Connecting to the main counter…");

        var till = Get<TillService>();
        // Connect returns a problem, or null when connected. An exception instead goes to the
        // problem screen.
        var connect = till.ConnectAsync();
        try { await splash.PlayAsync(connect); }
        catch (Exception ex) { ShowProblem(ex); return; }

        // The task finished inside PlayAsync, so .Result does not block.
        if (connect.Result is { } problem)
        {
            ShowCannotReach(problem);
            return;
        }
        // The hook is set only after a successful connect; the flag makes later retries harmless.
        HookTill(till);
        ShowLogin(400);
    }

    /// <summary>A till that cannot reach its main counter: try again, set up this PC again, or,
    /// when the shop has moved to the cloud, become a main counter that signs in to the cloud.</summary>
    private void ShowCannotReach(TillProblem problem)
    {
        _screen = Screen.Role;
        var devices = Get<CounterDeviceStore>();
        // The variable is declared before it is assigned so the constructor's lambdas could
        // capture it.
        CannotReachViewModel vm = null!;
        vm = new CannotReachViewModel(problem, devices.Load().Till,
            async () =>
            {
                var next = await Get<TillService>().ConnectAsync();
                // A retry that fails replaces this screen with a new one for the newer problem.
                if (next is null) { HookTill(Get<TillService>()); ShowLogin(400); }
                else ShowCannotReach(next);
            },
            () =>
            {
                // The setup question, with this till's address already there.
                _setupDone = false;
                ShowRole(new RoleDecision(CounterRole.Till, "chosen", devices.Load().Till?.Host, true), devices);
            },
            // The shop has moved to the cloud: this till leaves the pairing and signs in
            // to the cloud itself.
            problem.OnCloud ? new Action(() =>
            {
                AppLog.Info("The shop moved to QuavaRix Cloud: this former till signs in to the cloud itself.");
                // The old pairing is kept in FormerTill, or the earlier one when there was no
                // till, so it is not lost.
                devices.Update(d => d with
                {
                    Role = CounterRole.Main,
                    FormerTill = d.Till ?? d.FormerTill,
                    Till = null,
                    Source = "chosen",
                    DecidedAt = DateTimeOffset.Now,
                });
                // _setupDone is set so RunAsync does not ask the role question again for the role
                // just saved.
                _setupDone = true;
                _ = RunAsync();
            }) : null);
        BindingOperations.ClearBinding(_main!, Window.TitleProperty);
        _main!.Title = "QuavaRix";
        _main.ShowScreen(new CannotReachView(vm));

        // The till follows the main counter's version.
        var mainVersion = problem.MainVersion;
        // The follow is skipped in design runs, and when the main counter reported no version.
        if (!string.IsNullOrEmpty(mainVersion) && !_options.Design && _services?.GetService<TillUpdateFollower>() is { } follower)
        {
            vm.FollowMainCounterAsync(progress => follower.FollowAsync(mainVersion, progress));
        }
    }

    /// <summary>Wire a till connection's events once: shop changes refresh the open page (deduped), losing and
    /// getting back the main counter announce themselves.</summary>
    private void HookTill(TillService till)
    {
        if (_tillHooked) return;
        _tillHooked = true;

        // Each change is merged through the 250 ms debounce, so a burst becomes one reload.
        till.ShopChanged += (_, _) => Dispatcher.BeginInvoke(ScheduleRefresh);
        till.ConnectionChanged += (_, dropped) => Dispatcher.BeginInvoke(() =>
        {
            // Past the login only.
            if (_screen != Screen.Shell) return;
            if (dropped)
                Get<Toasts>().Warning("Lost the main counter. Trying again every few seconds; nothing can be saved until it is back.", "Main counter");
            else
                Get<Toasts>().Success("Back on the main counter.", "Main counter");
        });
    }

    /// <summary>Several changes at once (a batch's rows land together) collapse into one reload.</summary>
    private void ScheduleRefresh()
    {
        // The timer is created once and restarted each time. Every call pushes the reload 250 ms
        // later, so it runs after the last change of a burst.
        _refreshDebounce ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, async (_, _) =>
        {
            // It is a one-shot timer: it is stopped first so it does not tick again while
            // LoadAsync runs.
            _refreshDebounce!.Stop();
            // Through the shell only, and not while a dialog is open on the page.
            if (_screen != Screen.Shell || Get<Dialogs>().Current is not null) return;
            var page = Get<Navigator>().Current;
            // Not while the page is busy or still loading.
            if (page is { ReloadsOnShopChange: true, IsBusy: false, IsLoaded: true })
                await page.LoadAsync();
        }, Dispatcher);
        _refreshDebounce.Stop();
        _refreshDebounce.Start();
    }

    /// <summary>What the flow decided, turned into what is on screen.</summary>
    private async Task RouteAsync(StartupRoute route, double fadeMs)
    {
        switch (route)
        {
            case StartupRoute.Migration:
                await ShowMigrationAsync(run: true);
                break;
            case StartupRoute.MigrationProblem:
                await ShowMigrationAsync(run: false);
                break;
            case StartupRoute.Licence:
                await ShowLicenceAsync(fadeMs);
                break;
            case StartupRoute.DatabaseRepair:
                // The database needs a decision before the login.
                ShowDatabaseRepair(fadeMs);
                break;
            default:
                // This only runs on the login route; the flag inside keeps it single.
                HookCloudMove();
                // A move to the cloud that is under way comes first, then a restore on offer.
                if (_services!.GetService<IMoveToCloud>() is { } move
                    && move.PendingStep() is not ("none" or "done"))
                {
                    ShowMoveToCloud(move, fadeMs);
                }
                else if (_restoreOffer is { } offer)
                {
                    // The offer is cleared so it is shown at most once; a later route to the login
                    // skips it.
                    _restoreOffer = null;
                    ShowCloudRestore(offer, fromSettings: false, fadeMs);
                }
                else ShowLogin(fadeMs);

                // The live licence check may come back while the login screen shows.
                WatchOnlineLicence();

                // On the main counter, changes from the tills refresh the open page.
                if (_services!.GetService<MainCounterService>() is { } shared)
                    shared.ShopChanged += (_, _) => Dispatcher.BeginInvoke(ScheduleRefresh);
                break;
        }
    }

    /// <summary>The database needs a decision the app cannot make alone — restore a backup,
    /// or keep working with what is there.</summary>
    private void ShowDatabaseRepair(double fadeMs)
    {
        var flow = Get<IStartupFlow>();
        if (flow.DatabaseHost is not { } host || flow.DatabaseProblem is not { } problem)
        {
            ShowProblem(new InvalidOperationException("The database check gave no result."));
            return;
        }

        _screen = Screen.Repair;
        var report = _services!.GetService<DatabaseReport>();
        var restoring = new DatabaseRepairViewModel(host.Doctor, host.MultiCounter, host.DataMoved,
            problem,
            async () =>
            {
                StartupRoute next;
                try
                {
                    // The repair's continue runs the whole start-up flow again and routes from its
                    // answer, like a fresh start.
                    next = await Get<IStartupFlow>().PrepareAsync();
                    if (next is StartupRoute.Login && _services!.GetService<CloudRestoreFlow>() is { } cloud)
                        _restoreOffer = await cloud.CheckOfferAsync();
                }
                catch (Exception ex) { ShowProblem(ex); return; }
                await RouteAsync(next, 400);
            },
            // A failure can be reported from here when reporting is available.
            report is null ? null : async details => await report.SendAsync(details));
        BindingOperations.ClearBinding(_main!, Window.TitleProperty);
        _main!.Title = "QuavaRix — Repair the database";
        _main.ShowScreen(new DatabaseRepairView(restoring), Motion.Fade(fadeMs));
        _main.Show();
        // The repair check starts without waiting for the clerk.
        restoring.StartAsync();
    }

    /// <summary>A problem thrown while preparing the application.</summary>
    private void ShowProblem(Exception ex)
    {
        AppLog.Error("Start-up work", ex);
        // This screen ends the run: nothing routes away from it.
        _main!.ShowScreen(new ProblemView("The database could not be opened",
            "QuavaRix could not open your data. Nothing has been changed. " +
            "Restart the PC and open QuavaRix again; if this keeps happening, call Fenrelia support.",
            ex.ToString()));
    }

    /// <summary>The one-off data migration; when it is not to run, the problem that stopped
    /// it is shown instead.</summary>
    private async Task ShowMigrationAsync(bool run)
    {
        _screen = Screen.Migration;
        var flow = Get<IStartupFlow>();
        var viewModel = new MigrationViewModel(flow.Migration,
            (username, password) => flow.VerifyAdminAsync(username, password));
        viewModel.Completed += async (_, _) =>
        {
            StartupRoute route;
            try { route = await flow.ContinueAfterMigrationAsync(); }
            catch (Exception ex) { ShowProblem(ex); return; }
            await RouteAsync(route, 400);
        };
        _main!.ShowScreen(new MigrationView(viewModel));
        // With run false and no problem recorded, the screen stays as shown with nothing started.
        if (run) await viewModel.StartAsync();
        else if (flow.MigrationProblem is { } stopped)
        {
            // Subscribing before Finish catches the change of Phase that Finish raises.
            viewModel.PropertyChanged += (_, e) =>
            {
                // A stop that has no summary, no backup and a success state is passed through
                // instead of being shown.
                if (e.PropertyName == nameof(viewModel.Phase)
                    && viewModel.IsSucceeded && viewModel.Summary.Count == 0
                    && viewModel.BackupPath is null)
                {
                    // Nothing to show: pass the screen straight through.
                    viewModel.ContinueCommand.Execute(null);
                }
            };
            viewModel.Finish(stopped);
        }
    }

    private async Task ShowLicenceAsync(double fadeMs)
    {
        _screen = Screen.Licence;
        var flow = Get<IStartupFlow>();
        var state = await Get<ILicenceStore>().LoadAsync();
        var viewModel = new LicenceViewModel(Get<LicenceGate>(), Get<IMachineIdentity>(),
            state, flow.Licence, async shopName =>
            {
                await flow.OnActivatedAsync(shopName);
                // A restore from the cloud on offer comes before the login.
                RestoreOffer? offer = null;
                if (_services!.GetService<CloudRestoreFlow>() is { } restore)
                    offer = await restore.CheckOfferAsync();
                if (offer is not null) ShowCloudRestore(offer, fromSettings: false, 400);
                else ShowLogin(400);
            },
            null);
        // A cached renew link from the plan service, when there is one, replaces the view model's
        // default.
        viewModel.RenewUrl = _services!.GetService<CloudPlanService>()?.Cached().RenewUrl ?? viewModel.RenewUrl;
        if (_services.GetService<ICloudSignIn>() is { } cloud)
            viewModel.CloudSignIn = () => ShowCloudSignIn(cloud, flow, 400);
        BindingOperations.ClearBinding(_main!, Window.TitleProperty);
        _main!.Title = "QuavaRix";
        var view = new LicenceView(viewModel);
        _main.ShowScreen(view, Motion.Fade(fadeMs));
        view.StartEntrance();
        // A licence that can be reopened is tried without waiting for input.
        if (viewModel.CanReopen) viewModel.ReopenAsync();
    }

    /// <summary>Sign in to QuavaRix Cloud instead of entering a key; success goes on to the
    /// login, back returns to the licence screen.</summary>
    private void ShowCloudSignIn(ICloudSignIn cloud, IStartupFlow flow, double fadeMs)
    {
        _screen = Screen.Licence;
        var vm = new CloudSignInViewModel(cloud, async shopName =>
        {
            await flow.OnActivatedAsync(shopName);
            ShowLogin(400);
        }, () => _ = ShowLicenceAsync(400));
        _main!.ShowScreen(new CloudSignInView(vm), Motion.Fade(fadeMs));
    }

    /// <summary>The live licence check may lock the licence after start-up: on the login screen
    /// the activation screen takes over; later in the session it waits for the next start.</summary>
    private void WatchOnlineLicence()
    {
        // The flag and the null check make this a no-op when there is no online check or it is
        // already watched.
        if (_watchingOnlineLicence || Get<IStartupFlow>().OnlineCheck is not { } check) return;
        _watchingOnlineLicence = true;

        // The continuation runs on the thread pool and moves onto the dispatcher. A faulted check
        // is ignored, so the app carries on with the licence it started with.
        check.ContinueWith(task => Dispatcher.InvokeAsync(async () =>
        {
            if (!task.IsCompletedSuccessfully || task.Result.Decision != LaunchDecision.Locked) return;
            // Inside the shell, the lock is only logged, so it does not interrupt a sale.
            if (_screen == Screen.Login)
            {
                AppLog.Warn("The licence server locked this licence while the login screen was open: showing the activation screen.");
                await ShowLicenceAsync(400);
            }
            else AppLog.Warn("The licence server locked this licence during the session; the activation screen shows at the next start.");
        }), TaskScheduler.Default);
    }

    private void ShowLogin(double fadeMs)
    {
        _screen = Screen.Login;
        var viewModel = new LoginViewModel(Get<IAuthService>());
        // The shell is built anew on every sign-in. EndSession drops the old one.
        viewModel.SignedIn += async (_, user) => await ShowShellAsync(user);
        var login = new LoginView(viewModel,
            Get<IArtworkSource>().PickForLaunch(ArtworkScreen.Login));
        BindingOperations.ClearBinding(_main!, Window.TitleProperty);
        _main!.Title = "QuavaRix";
        _main.ShowScreen(login, Motion.Fade(fadeMs));
        login.StartEntrance();
    }

    private async Task ShowShellAsync(SignedInUser user)
    {
        // A cloud move or restore may have replaced the shop's settings since start-up:
        // read them again.
        if (Get<IShopSettings>() is DatabaseShopSettings replaceable)
            replaceable.Reload();

        var context = Get<ShellContext>();
        context.SignIn(user);
        AppLog.Info($"Signed in: {user.Username} ({user.Role})");

        // Only the local copy records who signed in on this PC.
        var appDatabase = Get<AppDatabase>();
        // On a remote database, such as a till's, the sign-in is not recorded from this PC.
        if (!appDatabase.Database.IsRemote)
            appDatabase.Branches.SignedIn(appDatabase.Database);

        // The background services start at the first sign-in.
        StartCloudPlan();
        StartUpdates();
        StartWhatsApp();

        _shell = ActivatorUtilities.CreateInstance<ShellViewModel>(_services!);
        // The signed-out handler is bound to this shell instance. A new shell gets its own
        // handler.
        _shell.SignedOut += (_, _) => EndSession(350);

        var lockViewModel = new LockViewModel(Get<IdleLock>(), Get<IAuthService>(), context, null);
        lockViewModel.SignOutRequested += (_, _) =>
        {
            AppLog.Info("Signed out from the lock screen");
            Get<Navigator>().Reset();
            Get<IAuthService>().SignOut();
            EndSession(350);
        };

        _shellView = new ShellView(_shell);
        _lockView = new LockView(lockViewModel) { Visibility = Visibility.Collapsed };
        _repairLayer = new ContentControl { Visibility = Visibility.Collapsed, Focusable = false };
        // The layers are stacked in one grid in this order: lock over shell, repair over both. The
        // last child draws on top.
        var layers = new Grid();
        layers.Children.Add(_shellView);
        layers.Children.Add(_lockView);
        layers.Children.Add(_repairLayer);

        // The database stopping during the session is checked and, if need be, repaired on screen.
        if (!_serverLostHooked)
        {
            _serverLostHooked = true;
            Get<AppDatabase>().ServerLost += (_, e) => Dispatcher.BeginInvoke(() => _ = ShowServerLostAsync(e));
        }

        // The page title lives in the window chrome.
        _main!.SetBinding(Window.TitleProperty,
            new Binding(nameof(ShellViewModel.WindowTitle)) { Source = _shell });
        _main.ShowScreen(layers, Motion.Fade(350));
        // _screen is set after ShowScreen. Activity and refreshes count only from here on.
        _screen = Screen.Shell;
        StartIdleLock();

        // A notice from start-up is shown once.
        var notice = Get<IStartupFlow>().StartupNotice;
        // The flag keeps the notice from showing again after a sign-out and a new sign-in.
        if (notice is not null && !_noticeShown)
        {
            _noticeShown = true;
            Get<Toasts>().Info(notice, "Your data");
        }

        await _shell.StartAsync();
    }

    /// <summary>Starts the cloud plan service once, then watches this PC's seat.</summary>
    private void StartCloudPlan()
    {
        var plan = _services!.GetService<CloudPlanService>();
        // The started check lets a second sign-in skip the set-up but still reach WatchSeat.
        if (plan is not null && !plan.IsStarted)
        {
            var sync = _services.GetService<CloudSync>();

            // Not on a till: the plan's answers drive the automatic switch.
            if (sync is not null && Get<AppDatabase>() is { IsTill: false } database)
            {
                var restore = _services.GetService<CloudRestoreFlow>();
                var autoSwitch = new CloudSyncAutoSwitch(sync, database, _services.GetService<CounterDeviceStore>(),
                    restore is null ? null : new Func<CancellationToken, Task<CloudCopyCheck>>(restore.CheckCloudCopyAsync));
                plan.Answered += answered => autoSwitch.ApplyAsync(answered);
                // The cached answer is applied at once, off the UI thread, without waiting for the
                // plan's first live answer.
                _ = Task.Run(() => autoSwitch.ApplyAsync(plan.Cached()));
            }

            // A till passes no online check to the plan.
            plan.Start(_services.GetService<AppDatabase>() is { IsTill: false } ? Get<IStartupFlow>().OnlineCheck : null);
        }
        WatchSeat();
    }

    private void WatchSeat()
    {
        // The flag keeps one handler across sign-ins.
        if (_watchingSeat || _services!.GetService<CloudSync>() is not { } sync) return;
        _watchingSeat = true;

        // A seat this PC holds reloads the branches; any other seat state deactivates
        // this PC and shows the licence screen.
        sync.SeatChanged += async seat =>
        {
            if (seat.State == SeatState.Held)
            {
                var database = Get<AppDatabase>();
                database.Branches.Load(database.Database);
                return;
            }
            // Any state other than Held deactivates this PC. The licence screen that follows
            // replaces the shell.
            await Get<LicenceGate>().DeactivateAsync();
            Get<ShellContext>().SignOut();
            await ShowLicenceAsync(400);
        };
    }

    /// <summary>WhatsApp sending runs in the signed-in user's session, through the update service's
    /// pipe. It starts only while an operating copy is open: never on a till, and never in a design
    /// run or a snapshot copy.</summary>
    private void StartWhatsApp()
    {
        // _whatsApp being set makes this a once-per-run start.
        if (_whatsApp is not null || _options.Design || _options.IsSnapshot
            || Get<AppDatabase>() is not { IsOpen: true, IsTill: false } app) return;

        // The relay's own state sits in this user's local application data.
        var pipe = new UpdatePipeClient("QuavaRix.Update");
        var bridge = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuavaRix", "whatsapp-relay.json");
        _whatsApp = new WhatsAppRelay(app.Database,
            (request, token) => pipe.SendAsync(request, token, TimeSpan.FromSeconds(20)),
            new WhatsAppAttachments(app.Database),
            () => app.IsTill, bridge, AppLog.Warn);
        _whatsApp.Start();
    }

    private void StartUpdates()
    {
        // Once now and then every minute this PC checks in with the update service;
        // not in a design run or on a snapshot copy.
        if (_updateTimer is null && !_options.Design && !_options.IsSnapshot && _services!.GetService<UpdateLink>() is { } link)
        {
            // The handler is built once so it can run right away and on each tick.
            EventHandler beat = async (_, _) =>
            {
                // Nothing here is allowed to fail loudly: a network outage must not
                // turn into a dialog during a sale.
                try { await link.BeatAsync(); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { AppLog.Warn("Update link: " + ex.Message); }
            };
            _updateTimer = new DispatcherTimer(TimeSpan.FromMinutes(1), DispatcherPriority.Background,
                beat,
                Dispatcher);
            _updateTimer.Start();
            // The first beat runs now instead of after a minute.
            beat(null, EventArgs.Empty);
        }
    }

    private async Task ShowServerLostAsync(Exception cause)
    {
        // Events that arrive while a repair is already up, or outside the shell, are dropped, so
        // only one overlay ever shows.
        if (_screen != Screen.Shell || _shellView is null || _repairLayer is null
            || _repairLayer.Visibility == Visibility.Visible
            || Get<IStartupFlow>().DatabaseHost is not { } host) return;

        // The overlay is up before the check starts; the failing event's detail goes to the log.
        _repairLayer.Visibility = Visibility.Visible;
        AppLog.Warn("The QuavaRix database stopped answering during the session: " + cause.Message);

        // The check runs off the UI thread, so the overlay can draw while it waits.
        var health = await Task.Run(host.Check);
        if (health.IsOk)
        {
            // The database answers again: the session carries on, and the counter is told.
            _repairLayer.Visibility = Visibility.Collapsed;
            Get<Toasts>().Warning(
                "The QuavaRix database stopped for a moment and is working again. " +
                "Check the bill on screen, then carry on.", "Database");
            return;
        }

        var report = _services!.GetService<DatabaseReport>();
        var restoring = new DatabaseRepairViewModel(
            host.Doctor, host.MultiCounter, host.DataMoved, health,
            () => { CloseServerLost(); return Task.CompletedTask; },
            report is null ? null : async details => await report.SendAsync(details))
        { InSession = true };

        // The shell is put aside while the repair is up; its focus goes back when the screen closes.
        _focusBeforeRepair = Keyboard.FocusedElement;
        _shellView.IsEnabled = false;
        _repairLayer.Content = new DatabaseRepairView(restoring);
        await restoring.StartAsync();
    }

    /// <summary>The repair is done during the session: the shell comes back as it was.</summary>
    private void CloseServerLost()
    {
        if (_repairLayer is null) return;
        _repairLayer.Content = null;
        _repairLayer.Visibility = Visibility.Collapsed;
        if (_shellView is { } shellView) shellView.IsEnabled = true;
        // Focus is restored only to an element still on screen.
        if (_focusBeforeRepair is UIElement { IsVisible: true } target) target.Focus();
        _focusBeforeRepair = null;
        AppLog.Info("The QuavaRix database answers again; the session carries on.");
        Get<Toasts>().Success("The QuavaRix database is working again. Your bill is as you left it.", "Database");
    }

    /// <summary>Sign out: the shell is dismantled and the login screen comes back.</summary>
    private void EndSession(double fadeMs)
    {
        AppLog.Info("Signed out");
        // The idle lock is stopped before the shell goes, so a tick cannot lock a view that no
        // longer exists.
        StopIdleLock();
        Get<ShellContext>().SignOut();
        _shell = null;
        _shellView = null;
        _lockView = null;
        _repairLayer = null;
        ShowLogin(fadeMs);
    }

    /// <summary>Keys, clicks and the wheel anywhere in the window count as activity for the idle lock.</summary>
    private void HookIdleInput(Window window)
    {
        // handledEventsToo is true so input that a control already handled still counts as
        // activity.
        window.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnUserActivity), true);
        window.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnUserActivity), true);
        window.AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnUserActivity), true);
    }

    /// <summary>Started at login, torn down at sign-out; the lock time follows the setting.</summary>
    private void StartIdleLock()
    {
        var idleLock = Get<IdleLock>();
        // Unlock first so a lock left over from the last session does not carry into this one.
        idleLock.Unlock();
        idleLock.Configure(IdleMinutes());
        // Handlers are added here and removed in StopIdleLock. An extra Start without a Stop would
        // add them twice.
        idleLock.PropertyChanged += OnIdleChanged;
        Get<IShopSettings>().Changed += OnSettingsChanged;
        _idleWarned = false;
        // The timer is created once and only stopped and started after that.
        _idleTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, OnIdleTick, Dispatcher);
        _idleTimer.Start();
        AppLog.Info(idleLock.IsEnabled ? $"Idle lock: {idleLock.Minutes} min" : "Idle lock: off");
    }

    private void StopIdleLock()
    {
        _idleTimer?.Stop();
        var idleLock = Get<IdleLock>();
        idleLock.PropertyChanged -= OnIdleChanged;
        Get<IShopSettings>().Changed -= OnSettingsChanged;
        idleLock.Unlock();
    }

    /// <summary>The shop's setting; 15 minutes when it is missing or unreadable.</summary>
    private int IdleMinutes() =>
        int.TryParse(Get<IShopSettings>().Get(
                "idle_lock_minutes", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes)
            ? minutes
            : 15;

    /// <summary>A saved change to the setting takes effect while the counter is open.</summary>
    private void OnSettingsChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
        Get<IdleLock>().Configure(IdleMinutes()));

    private void OnIdleTick(object? sender, EventArgs e)
    {
        var idleLock = Get<IdleLock>();
        if (idleLock.Tick())
        {
            AppLog.Info("Idle lock: locked");
            return;
        }
        // _idleWarned keeps the warning to one toast per idle stretch; it resets once the warning
        // is no longer due.
        if (idleLock.WarningDue && !_idleWarned)
        {
            _idleWarned = true;
            Get<Toasts>().Warning("Locking in 30 seconds. Press a key or click to stay signed in.", "Counter idle");
        }
        else if (!idleLock.WarningDue)
        {
            _idleWarned = false;
        }
    }

    /// <summary>Input counts as the operator's presence on the signed-in shell only.</summary>
    private void OnUserActivity(object sender, RoutedEventArgs e)
    {
        // Input reaches the window even while the login or licence screen is showing.
        if (_screen == Screen.Shell) Get<IdleLock>().Touch();
    }

    private void OnIdleChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Before the shell exists, or after sign-out, lock changes have nothing to cover.
        if (e.PropertyName != nameof(IdleLock.IsLocked) || _shellView is null || _lockView is null) return;
        if (Get<IdleLock>().IsLocked)
        {
            // Focus is saved before the shell is disabled, because disabling it moves focus away.
            _focusBeforeLock = Keyboard.FocusedElement;
            _shellView.IsEnabled = false;
            _lockView.Visibility = Visibility.Visible;
        }
        else
        {
            _lockView.Visibility = Visibility.Collapsed;
            _shellView.IsEnabled = true;
            if (_focusBeforeLock is UIElement { IsVisible: true } target) target.Focus();
            _focusBeforeLock = null;
        }
    }

    /// <summary>Refreshes the launch artwork in the background, a few seconds after start-up.</summary>
    private void RefreshArtworkInBackground()
    {
        var refresher = _services!.GetService<ArtworkRefresher>();
        if (refresher is null) return;
        _ = Task.Run(async () =>
        {
            // Start-up's own work first.
            await Task.Delay(TimeSpan.FromSeconds(5));
            await refresher.RefreshAsync();
        });
    }

    /// <summary>The last closing hook: the counter connections close, the backup on close runs,
    /// and the services are disposed.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _idleTimer?.Stop();
        // The instance claim is released first, so a new launch can start while the closing steps
        // below run.
        _instance?.Dispose();
        // Bounded waits: a hung connection must not keep the PC from closing.
        _services?.GetService<MainCounterService>()?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        _services?.GetService<TillService>()?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(3));
        // The WhatsApp relay stops sending.
        _whatsApp?.Stop();
        // The backup on close gets up to ten seconds.
        _services?.GetService<QuavaRix.Desktop.Services.BackupAutomation>()?.RunOnClose(TimeSpan.FromSeconds(10));

        // The container is disposed last, after the hooks above have used the services.
        _services?.Dispose();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("Unhandled (UI thread)", e.Exception);
        // The problem is reported with the screen it happened on.
        _services?.GetService<ErrorReporting>()?.ReportAsync(e.Exception, _screen.ToString());
        // Before the shell exists, the exception is left unhandled, so WPF ends the app. Only
        // inside a session is it turned into a toast.
        if (_shell is null) return;
        Get<Toasts>().Error("Something went wrong. Your data is safe; the problem was saved to the QuavaRix log. " +
            "If it keeps happening, call support.", "Something went wrong");
        e.Handled = true;
    }

    /// <summary>Which screen the window is showing, for the error report.</summary>
    private enum Screen { Role, Splash, Migration, Licence, Login, Shell, Restore, Repair }
}
