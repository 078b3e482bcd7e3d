using System;
using System.Linq;
using System.Windows.Threading;
using QuavaRix.Printing.Printers;
using QuavaRix.Desktop.Services.Cloud;
using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Domain;
using QuavaRix.Domain.Access;
using QuavaRix.Legacy;
using QuavaRix.Backup;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Application = System.Windows.Application;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Admin;

/// <summary>The administrator area: who can sign in, the company's profile and its numbering.</summary>
public sealed class SystemModule : IDesktopModule
{
    /// <inheritdoc />
    public void Register(IServiceCollection services, AppEnvironment environment)
    {
        // One backend for the whole process, so the restore handler and the activation hook below
        // are attached exactly once.
        services.AddSingleton<SystemBackend>(sp =>
        {
            var backend = new SystemBackend(
                () =>
                {
                    // GetService rather than GetRequiredService, so the backend can be built
                    // before any database is registered or opened; it then sees null until one is
                    // open.
                    AppDatabase? database = sp.GetService<AppDatabase>();
                    // Asked again on every call, so the backend follows a database that is opened
                    // or closed after it was built.
                    return database is not null && database.IsOpen ? database.Database : null;
                },
                environment.Legacy,
                () => sp.GetService<QuavaRix.Licensing.LicenceApiClient>(),
                sp.GetService<QuavaRix.Licensing.ILicenceStore>() ?? new QuavaRix.Licensing.InMemoryLicenceStore(),
                sp.GetService<QuavaRix.Licensing.IMachineIdentity>() ?? new LegacyMachineIdentity(),
                sp.GetRequiredService<QuavaRix.Core.IClock>(),
                BackupStatusStore(environment),
                Company.Version)
            {
                // Backup copies sit in the state folder, apart from the data folder that the
                // status file uses.
                BackupCopiesFolder = Path.Combine(environment.StateDirectory, "backups"),
            };

            // A restore replaces the data under the running session, so the session re-reads it.
            backend.Restored += (_, _) => OnUiThread(() => sp.GetRequiredService<SessionRefresher>().AfterDataReplaced());
            // Without a startup coordinator, activation still returns a completed task, so
            // awaiting callers never see null.
            backend.Activated = name =>
                sp.GetService<StartupCoordinator>()?.OnActivatedAsync(name, default) ?? Task.CompletedTask;
            return backend;
        });

        // One shared refresher, so every page and the restore handler act on the same shell and
        // settings.
        services.AddSingleton<SessionRefresher>();

        // Takes the same singleton backend, so automated backups share its open database and
        // status store.
        services.AddSingleton(sp => new BackupAutomation(sp.GetRequiredService<SystemBackend>(), environment));

        services.AddSingleton<IFileDialogs, WindowsFileDialogs>();

        // In the sandbox the printer list is a fixed one, so it gives the same answer on every
        // machine; otherwise it comes from the real spooler.
        services.AddSingleton<IPrinterCatalog>(_ => Printing.PrintingModule.UsesSandbox(environment)
            ? new Printing.SandboxPrinterCatalog(Printing.SandboxPrinting.Printers)
            : new WindowsPrinterCatalog());
    }

    /// <summary>Where the till's backup status lives.</summary>
    /// <remarks>At the till's own data folder, outside any database, so it is the same whether the
    /// till keeps its own or connects to the head counter's.</remarks>
    private static IBackupStatusStore BackupStatusStore(AppEnvironment environment)
    {
        // Kept in a "v2" subfolder, apart from the old preferences file that is read as a fallback
        // below.
        string path = Path.Combine(environment.Legacy.DataFolder, "v2", "backup_status.json");
        var store = new JsonFileBackupStatusStore(path);

        // Migration runs only while no status file exists; after the first save the old
        // preferences are never read again, even if they change.
        if (!File.Exists(path))
        {
            // Carried over from the old preferences only while no status file exists yet.
            try
            {
                LegacyPreferences legacy = LegacyPreferences.Load(environment.Legacy.PreferencesFile);
                // An old file without either backup field writes nothing, so the status file stays
                // missing and the next start tries again.
                if (legacy.IsLoaded && (legacy.LastBackupAt is not null || legacy.LastBackupStatus is not null))
                {
                    store.Save(BackupStatus.FromLegacy(legacy.LastBackupAt, legacy.LastBackupStatus));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only the exception type is logged; a failed migration still returns the store,
                // which simply starts empty.
                AppLog.Warn($"The old backup status could not be read ({ex.GetType().Name}).");
            }
        }

        return store;
    }

    /// <summary>Run work on the UI thread, waiting for it when called from another thread.</summary>
    private static void OnUiThread(Action work)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Blocks the calling thread until the UI work finishes, so a restore is not reported done
        // before the session has been re-read.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(work);
            return;
        }

        // This runs inline when there is no Application, as in tests, or when already on the UI
        // thread.
        work();
    }
}

/// <summary>
/// Fills in the bits of the running session that a database replacement has left stale.
/// </summary>
/// <remarks>
/// After a restore the signed-in user's permissions and the shop settings are still those read
/// from the old data, so they are read again from the connected database.
/// </remarks>
public sealed class SessionRefresher
{
    private readonly IServiceProvider _services;

    /// <summary>A session over the service graph.</summary>
    public SessionRefresher(IServiceProvider services) => _services = services;

    /// <summary>Re-read the signed-in user's permissions from the connected database.</summary>
    public void RefreshPermissions()
    {
        // Services are resolved on each call rather than in the constructor, so this singleton
        // works when the shell or backend is registered or created later.
        ShellContext? shell = _services.GetService<ShellContext>();
        SignedInUser? user = shell?.User;
        SystemBackend? backend = _services.GetService<SystemBackend>();
        // Nobody signed in, or no open database: nothing can be re-read, and the session is left
        // as it is.
        if (shell is null || user is null || backend is null || !backend.IsOpen)
        {
            return;
        }

        try
        {
            Permissions permissions = backend.LoadPermissions();
            // Rebuilt only from what the session already holds, so the account's name and role
            // stay those of sign-in; only the permissions come fresh from the database.
            var account = new UserAccount(user.Id, user.Name, user.Username, user.Role, true, null, string.Empty);
            shell.User = AccessAuthService.ToSignedInUser(account, permissions);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // A failed refresh keeps the permissions the session already had.
            AppLog.Error("Refreshing the session's permissions", ex);
        }
    }

    /// <summary>After the data under every connected till has been replaced.</summary>
    public void AfterDataReplaced()
    {
        (_services.GetService<IShopSettings>() as DatabaseShopSettings)?.Reload();
        // Resolved again after Reload, which only acts on the database-backed implementation; any
        // other implementation is read as it is.
        IShopSettings? settings = _services.GetService<IShopSettings>();
        if (settings is not null)
        {
            // "Rs." is the fallback when the setting is absent.
            Support.Fmt.CurrencySymbol = settings.Get("currency_symbol", "Rs.");
        }

        // Permissions come last, after the settings are current.
        RefreshPermissions();
    }

    /// <summary>After a settings page was saved.</summary>
    public void AfterSettingsSaved()
    {
        (_services.GetService<IShopSettings>() as DatabaseShopSettings)?.Reload();
        IShopSettings? settings = _services.GetService<IShopSettings>();
        if (settings is not null)
        {
            Support.Fmt.CurrencySymbol = settings.Get("currency_symbol", "Rs.");
        }
    }
}

/// <summary>Shared shape of the administrator pages.</summary>
public abstract partial class SystemPageViewModel : PageViewModel
{
    /// <summary>The dialog open inside the page, or null.</summary>
    [ObservableProperty]
    private SystemDialog? _dialog;

    /// <summary>Why the page is refused, or null where it is not.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDenied))]
    private string? _denied;

    /// <summary>The title shown over the refusal.</summary>
    [ObservableProperty]
    private string _deniedTitle;

    /// <summary>The action a user must be allowed to open the page.</summary>
    protected abstract string RequiredAction { get; }

    /// <summary>Read what the page shows.</summary>
    protected abstract System.Threading.Tasks.Task LoadPageAsync();

    protected SystemPageViewModel(AppServices app, SystemBackend backend) : base(app)
    {
        Backend = backend;
        // The default refusal title; a main-counter-only refusal below replaces it.
        _deniedTitle = "Not available for your role";
    }

    /// <summary>The ledger every backend operation runs through.</summary>
    public SystemBackend Backend { get; }

    /// <summary>True while the page refuses the signed-in user.</summary>
    public bool IsDenied => Denied is not null;

    /// <summary>Why a page is switched off on a till, or null where it is allowed there.</summary>
    protected virtual string? MainCounterOnly => null;

    /// <summary>The application's notification and modal dialog areas.</summary>
    internal Toasts Toasts => App.Toasts;

    /// <summary>The application's notification and modal dialog areas.</summary>
    internal Dialogs Dialogs => App.Dialogs;

    /// <summary>Whether the signed-in user may do something else on this page.</summary>
    internal bool UserCan(string action) => App.Shell.Can(action);

    /// <summary>A confirmation inside the window, with Cancel as the safe default.</summary>
    internal Task<bool> AskAsync(string title, string message, string confirmLabel, bool danger = false, string cancelLabel = "Cancel") =>
        App.Dialogs.ConfirmAsync(title, message, confirmLabel, danger, cancelLabel);

    /// <inheritdoc />
    protected sealed override async System.Threading.Tasks.Task OnLoadAsync()
    {
        // A tab inside the area can need more than the right to open the area itself.
        Denied = App.Shell.Can(RequiredAction) ? null : DenialFor(RequiredAction);

        // A page that only the main counter may use is refused on a till before anything is read.
        if (Denied is null && MainCounterOnly is { } mainOnly && Backend.IsTill)
        {
            // This is only reached when the role check passed, so a role refusal always keeps the
            // default title.
            DeniedTitle = "Done on the main counter";
            // Only the exception's message is used; the exception is built for its wording and
            // never thrown.
            Denied = new QuavaRix.Data.Remote.MainCounterOnlyException(mainOnly).Message;
        }

        // A refused page reads nothing from the database.
        if (Denied is null)
        {
            try
            {
                await LoadPageAsync();
            }
            catch (SqliteException ex)
            {
                // Every load path reports a database failure as the same exception type.
                throw new InvalidOperationException(ex.Message, ex);
            }
        }
    }

    /// <summary>The reason a role lacking the action is refused.</summary>
    public static string? DenialFor(string? actionCode)
    {
        // A missing or unknown action code is refused with the reason for AppAction.None, never
        // allowed.
        if (!AppActionCodes.TryParse(actionCode, out AppAction action))
        {
            return Permissions.DenialReason(AppAction.None);
        }

        return Permissions.DenialReason(action);
    }

    /// <summary>The signed-in user and their effective-rights table in the domain's terms.</summary>
    protected internal (UserAccount Account, Permissions Permissions) Actor()
    {
        SignedInUser? user = App.Shell.User;
        if (user is null)
        {
            throw new InvalidOperationException("Nobody is signed in.");
        }

        return QuavaRix.Desktop.ViewModels.Sales.DomainUser.From(user);
    }

    /// <summary>The local key of the signed-in user, or null before anybody signs in.</summary>
    protected long? ActorId => App.Shell.User?.Id;

    /// <summary>Open a system dialog inside the page and wait for whatever the user decides.</summary>
    /// <remarks>Cancel completes the dialog with <see langword="null"/>, so a closed card behaves like the old pop-up that closed itself.</remarks>
    public async Task<T?> ShowAsync<T>(SystemDialog<T> dialog)
    {
        // One at a time: a second dialog replaces the first and its pending answer is cancelled
        // rather than orphaned.
        Dialog?.Cancel();
        // Setting Dialog shows the card; the await below holds until an answer or a cancel
        // completes it.
        Dialog = dialog;
        try
        {
            return await dialog.Answer;
        }
        finally
        {
            // Cleared only if this dialog is still the open one, so a replacing dialog is not
            // closed by the one it replaced.
            if (ReferenceEquals(Dialog, dialog))
            {
                Dialog = null;
            }
        }
    }

    /// <summary>The Esc key and a click on the scrim: ask the dialog first, close it only if it agrees.</summary>
    public bool CloseDialog()
    {
        // Returns true whenever a dialog is open, even when it refuses to close, so the key or
        // click is still taken as handled.
        SystemDialog? current = Dialog;
        if (current is null)
        {
            return false;
        }

        if (current.CanDismiss)
        {
            current.Cancel();
        }

        return true;
    }

    /// <summary>
    /// Run backend work off the UI thread.
    /// </summary>
    protected static System.Threading.Tasks.Task<T> Off<T>(Func<T> work) => System.Threading.Tasks.Task.Run(work);

    /// <summary>Non-generic overload for work that returns nothing.</summary>
    protected static System.Threading.Tasks.Task Off(Action work) => System.Threading.Tasks.Task.Run(work);

    /// <inheritdoc />
    public override void OnLeave()
    {
        // A pending ShowAsync finishes with null when the user leaves the page.
        Dialog?.Cancel();
        base.OnLeave();
    }
}
