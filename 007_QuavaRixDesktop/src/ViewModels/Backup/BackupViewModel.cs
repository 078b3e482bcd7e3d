/*
 * Drives the Backup & Restore page: it lists local backups and the cloud backup status and list,
 * and creates, uploads, deletes and restores backups. On page load the local and cloud loads start
 * together. The local and cloud rows are each built with this view model. Every restore goes
 * through the same steps in order: a permission check (MayRestore), a "replace all data"
 * confirmation, then ConfirmCloudCopyAsync, which may turn the restore into a cloud-copy request.
 * RunRestoreAsync then does the work, and on success it reopens this page with the banner text in
 * the navigation parameters, which LoadPageAsync reads back into Banner and BannerOk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Backup;
using QuavaRix.Data.Replication;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Licensing;
using QuavaRix.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;

namespace QuavaRix.Desktop.ViewModels.Backup;

/// <summary>
/// The Backup &amp; Restore page: a Local Backups tab and a Cloud Backups tab, a backup-protection card (last backup, next
/// automatic try), delete / restore per backup, a "synced folder" warning when the backups folder is cloud-synced, and a
/// restore that asks first and then reopens this page with a note.
///
/// <para>
/// Listing, upload and restore each run off the dispatcher, and their results come back on the UI thread.
/// </para>
/// </summary>
[Page("backup")]
public sealed partial class BackupViewModel : SystemPageViewModel
{
    /// <summary>
    /// Navigation parameter keys that RunRestoreAsync writes and LoadPageAsync reads; BannerOkParam
    /// carries "1" for a success banner, and any other value gives a failure banner.
    /// </summary>
    public const string BannerParam = "banner";
    public const string BannerOkParam = "ok";

    /// <summary>
    /// Dialog texts for ConfirmCloudCopyAsync: the CloudShop set is used when the two-way state is
    /// on, and the remaining set when only the Cloud Sync switch is on.
    /// </summary>
    public const string CloudCopyTitle = "This PC is in Cloud Sync";
    public const string CloudMasterWarning = "QuavaRix Cloud keeps this shop's up-to-date copy: it is the master copy. This backup is older, so the bills, khata and stock entered after it was made would be gone. Restore the shop's fresh copy from QuavaRix Cloud instead: QuavaRix first keeps a safety copy of this PC's data, then signs you out and restores.";
    public const string CloudInsteadLabel = "Restore from QuavaRix Cloud";
    public const string UseBackupLabel = "Use this backup";
    public const string CloudAnywayTitle = "Restore this older backup anyway?";
    public const string CloudCopyWarning = "Bills, khata and stock entered after the backup was made will be gone from this PC and from QuavaRix Cloud. Cloud Sync then starts again from this backup: it becomes the shop's copy in QuavaRix Cloud, and the owner's web panel shows the older data. Records added from now on get new cloud ids, so none is mixed up with a record the cloud already has.";
    public const string CloudCopyConfirm = "Restore this backup anyway";
    public const string CloudShopTitle = "This PC is part of an QuavaRix Cloud shop";
    public const string CloudShopMessage = "QuavaRix Cloud keeps this shop's master copy, so an older backup cannot be restored on this PC: its records would clash with the ones the cloud already has. To put this PC's data right, take the shop's copy from QuavaRix Cloud: this PC first sends what it still holds, then replaces its data with the cloud's copy at its next sync (it needs the internet).";
    public const string CloudShopConfirm = "Take the shop's copy from QuavaRix Cloud";
    public const string CloudShopTaken = "This PC takes the shop's copy from QuavaRix Cloud at its next sync.";

    /// <summary>
    /// Used only by RestoreFromFile to ask for a backup path.
    /// </summary>
    private readonly IFileDialogs files;
    /// <summary>
    /// Both are optional: without cloudRestore the "restore from cloud" choice shows a Settings
    /// hint instead, and without cloudSync no immediate sync is started after a shop-copy request.
    /// </summary>
    private readonly CloudRestoreFlow? cloudRestore;
    private readonly CloudSync? cloudSync;

    /// <summary>
    /// 0 is the Local tab and 1 the Cloud tab; ShowTab maps "cloud" to 1 and anything else, null
    /// included, to 0.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLocalTab), nameof(IsCloudTab))]
    private int _tab;

    /// <summary>
    /// Null hides the banner; Show sets BannerOk before Banner, so the tone is already right when
    /// HasBanner turns true.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasBanner))]
    private string? _banner;

    [ObservableProperty] private bool _bannerOk = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLocalEmpty))]
    private IReadOnlyList<LocalBackupRow> _localBackups = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCloudEmpty), nameof(CloudCount), nameof(HasCloudCount))]
    private IReadOnlyList<CloudBackupRow> _cloudBackups = [];

    /// <summary>
    /// While true, IsCloudEmpty stays false, so the empty-cloud message does not show before the
    /// listing arrives.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCloudEmpty))]
    private bool _cloudLoading;

    [ObservableProperty] private BackupStatus? _status;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSyncedFolderWarning))]
    private string? _syncedFolderWarning;

    /// <summary>
    /// Creating and Uploading swap the button captions through CreateLabel and UploadLabel while
    /// their commands run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CreateLabel))] private bool _creating;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UploadLabel))] private bool _uploading;

    [ObservableProperty] private bool _restoring;

    public BackupViewModel(AppServices app, SystemBackend backend, IFileDialogs files,
        CloudRestoreFlow? cloudRestore = null, CloudSync? cloudSync = null) : base(app, backend)
    {
        this.files = files;
        this.cloudRestore = cloudRestore;
        this.cloudSync = cloudSync;
        BannerOk = true;
        // Empty until LoadPageAsync reads them off the UI thread.
        LocalBackups = [];
        CloudBackups = [];
    }

    protected override string MainCounterOnly => "Backup and restore";

    public bool HasSyncedFolderWarning => SyncedFolderWarning is not null;

    public override string Title => "Backup & Restore";
    public override string Subtitle => "Protect your data — local and cloud backup";
    public override string Icon => "cloud-cog";

    protected override string? RequiredAction => "manageBackup";

    public bool IsLocalTab => Tab == 0;
    public bool IsCloudTab => Tab == 1;
    public bool HasBanner => Banner is not null;
    /// <summary>
    /// Needs IsLoaded so the "no local backups" note waits for the first listing instead of showing
    /// on an unloaded page.
    /// </summary>
    public bool IsLocalEmpty => IsLoaded && LocalBackups.Count == 0;
    /// <summary>
    /// Shows the empty note only after loading has finished and the cloud listing is no longer in
    /// flight.
    /// </summary>
    public bool IsCloudEmpty => IsLoaded && !CloudLoading && CloudBackups.Count == 0;
    public int CloudCount => CloudBackups.Count;
    public bool HasCloudCount => CloudBackups.Count > 0;

    /// <summary>Cloud listing/restore exist only with a backend API wired.</summary>
    public bool CloudAvailable => Backend.Api is not null;

    public string CreateLabel => Creating ? "Creating…" : "Create Backup Now";
    public string UploadLabel => Uploading ? "Uploading..." : "Backup Now";
    public string NoLocalBackups => "No local backups yet. Create your first backup now!";

    /// <summary>
    /// Matches the filter RestoreFromFile passes: .quavarix files are offered only when
    /// Backend.OnServer is true.
    /// </summary>
    public string RestoreHint => Backend.OnServer
        ? "Browse and select a local backup file (.quavarix, or an old .zip) to restore."
        : "Browse and select a local backup file (.zip) to restore.";

    // ---- Backup protection card -------------------------------------------------------------------------------------

    public string StatusText => Status?.DisplayStatus ?? "Loading...";
    /// <summary>
    /// Only a Status of exactly "OK" gives the check icon and success tone; any other value gives
    /// the cloud-off icon and danger tone, and a null status gives the hourglass.
    /// </summary>
    public string StatusIcon => Status is null ? "hourglass" : Status.Status == "OK" ? "cloud-check" : "cloud-off";
    public string StatusTone => Status is null ? "neutral" : Status.Status == "OK" ? "success" : "danger";
    public string LastBackupText => Status?.LastBackupText ?? "—";
    public string? FailureText => FailureLine(Status);
    public bool HasFailure => FailureText is not null;

    /// <summary>
    /// Builds the failure line for the protection card, or null when the status is not failed or
    /// has no failure time.
    /// </summary>
    public static string? FailureLine(BackupStatus? status)
    {
        if (status is not { IsFailed: true, LastFailureAt: { } failedAt })
        {
            return null;
        }
        // Invariant culture keeps the digits and AM/PM markers the same whatever the PC's regional
        // settings.
        var failed = failedAt.ToString("dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture);
        // With no retry time the line points the user to the Backup Now button.
        if (status.NextRetryAt is not { } retryAt)
        {
            return $"Last try failed at {failed}. Press Backup Now to try again.";
        }
        // A retry on the same calendar day as the failure shows only its time, so a failure at
        // 09:15 PM with a retry at 10:15 PM that day reads "...tries again by itself at 10:15 PM";
        // a retry on a later day gets the full dd/MM/yyyy form.
        var next = retryAt.ToString(retryAt.Date == failedAt.Date ? "hh:mm tt" : "dd/MM/yyyy hh:mm tt", CultureInfo.InvariantCulture);
        return $"Last try failed at {failed}. QuavaRix tries again by itself at {next}.";
    }

    // ---- Loading -------------------------------------------------------------------------------------------------

    protected override async Task LoadPageAsync()
    {
        // A restore returns here by navigating to this page with its banner in the navigation parameters.
        if (Param(BannerParam) is { } banner)
        {
            // Only the value "1" gives a green banner.
            Show(banner, Param(BannerOkParam) == "1");
        }
        // Both loads start before either is awaited, so the cloud listing's wait overlaps the
        // local file read. IsLoaded is set once the local list is in, so the local tab can settle
        // while the cloud list is still loading.
        var local = LoadLocalAsync();
        var cloud = LoadCloudAsync();
        await local;
        IsLoaded = true;
        // Raised again because IsLocalEmpty reads IsLoaded, which changed after the local list was
        // set.
        OnPropertyChanged(nameof(IsLocalEmpty));
        await cloud;
    }

    private async Task LoadLocalAsync()
    {
        // The copies-folder notes and the listing read the filesystem synchronously - off-thread.
        SyncedFolderWarning = await Off(() => SyncedWarning(Backend.BackupFolderSync, Backend.BackupCopiesFolder));
        // Both the folder warning and the listing are computed through Off, and the rows are built
        // from the result back on this method's flow.
        var backups = await Off(() => Backend.LocalBackups.ListBackups());
        LocalBackups = [.. backups.Select(b => new LocalBackupRow(this, b))];
        OnPropertyChanged(nameof(IsLocalEmpty));
    }

    private async Task LoadCloudAsync()
    {
        // OnStatusChanged is called explicitly because the generated Status setter skips its
        // change handling when the same object is assigned again, and the derived card texts still
        // need refreshing.
        Status = Backend.BackupStatus;
        OnStatusChanged();
        var cloud = Backend.CloudBackups;
        // Without a cloud backup service the list is cleared and no spinner is shown.
        if (cloud is null)
        {
            CloudBackups = [];
            return;
        }
        CloudLoading = true;
        try
        {
            // Rows are shown even when an error also comes back; the error goes to a failure
            // banner.
            var (backups, error) = await cloud.ListAsync();
            CloudBackups = [.. backups.Select(b => new CloudBackupRow(this, b))];
            if (error is not null)
            {
                Show(CloudBackupMessages.CouldNotLoadCloudBackups(error), false);
            }
        }
        finally
        {
            // The spinner is cleared in finally, so an exception from ListAsync still leaves the
            // page out of the loading state before it propagates.
            CloudLoading = false;
        }
    }

    /// <summary>
    /// Generated hook for Status changes; it forwards to the same refresh that LoadCloudAsync and
    /// UploadNow call directly.
    /// </summary>
    partial void OnStatusChanged(BackupStatus? value) => OnStatusChanged();

    private void OnStatusChanged()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusTone));
        OnPropertyChanged(nameof(LastBackupText));
        OnPropertyChanged(nameof(FailureText));
        OnPropertyChanged(nameof(HasFailure));
    }

    // ---- Banner and tabs ------------------------------------------------------------------------------------------

    private void Show(string message, bool ok)
    {
        BannerOk = ok;
        Banner = message;
    }

    [RelayCommand]
    private void DismissBanner() => Banner = null;

    [RelayCommand]
    private void ShowTab(string? tab) => Tab = tab == "cloud" ? 1 : 0;

    [RelayCommand]
    private async Task RefreshLocal() => await LoadLocalAsync();

    [RelayCommand]
    private async Task RefreshCloud() => await LoadCloudAsync();

    // ---- Create --------------------------------------------------------------------------------------------------

    [RelayCommand]
    private async Task Create()
    {
        Creating = true;
        try
        {
            // A null result means the backup was not created: the banner is then a failure, and
            // the message is built from that result and the backups folder.
            var created = await Off(() => Backend.LocalBackups.CreateLocalBackup());
            Show(CloudBackupMessages.LocalCreated(created, Backend.LocalBackups.Folders.BackupsFolder), created is not null);
            // The list is reloaded whatever the outcome, so it matches the folder.
            await LoadLocalAsync();
        }
        finally { Creating = false; }
    }

    // ---- Local restore / delete -------------------------------------------------------------------------------------

    private bool MayRestore()
    {
        // A restore needs the "restoreBackup" permission; on denial the reason goes to the banner
        // and the caller stops.
        if (App.Shell.Can("restoreBackup"))
        {
            return true;
        }
        Show(DenialFor("restoreBackup"), false);
        return false;
    }

    [RelayCommand]
    private async Task RestoreFromFile()
    {
        if (!MayRestore())
        {
            return;
        }
        // Nothing is restored on a cancel.
        var path = files.OpenFile(
            "Select ZensaLor Backup File",
            Backend.OnServer ? "QuavaRix backup (*.quavarix;*.zip)|*.quavarix;*.zip|ZensaLor backup (*.zip)|*.zip" : "ZensaLor backup (*.zip)|*.zip");
        if (path is null)
        {
            return;
        }
        // The confirmations short-circuit: the cloud-copy questions are asked only after the user
        // has agreed to replace all data.
        if (!await App.Dialogs.ConfirmAsync("Restore Backup", "This will REPLACE all current data. This cannot be undone. Continue?", "Continue", true, "Cancel")
            || !await ConfirmCloudCopyAsync())
        {
            return;
        }
        // The restore service returns an error message, or null on success, which RunRestoreAsync
        // turns into a banner or a page reload.
        await RunRestoreAsync(() => Off(() => Backend.RestoreService.Restore(Actor().Item1, Actor().Item2, path)),
            "Restored successfully!");
    }

    internal async Task RestoreLocalAsync(LocalBackupRow row)
    {
        if (!MayRestore())
        {
            return;
        }
        var prompt = CloudBackupMessages.ConfirmLocalRestore(row.FileName);
        if (!await App.Dialogs.ConfirmAsync("Restore Backup", prompt, "Restore", true, "Cancel")
            || !await ConfirmCloudCopyAsync())
        {
            return;
        }
        await RunRestoreAsync(() => Off(() => Backend.RestoreService.Restore(Actor().Item1, Actor().Item2, row.Backup.Path)),
            "Restored!");
    }

    internal async Task DeleteLocalAsync(LocalBackupRow row)
    {
        // Delete returns an error text or null; an error is shown as a toast, and the list is
        // reloaded either way.
        if (!await App.Dialogs.ConfirmAsync("Delete this backup?", row.FileName + " will be deleted from this computer. This cannot be undone.", "Delete", true, "Cancel"))
        {
            return;
        }
        var error = await Off(() => Backend.LocalBackups.Delete(row.Backup.Path));
        if (error is not null)
        {
            App.Toasts.Error(error, "Something went wrong");
        }
        await LoadLocalAsync();
    }

    // ---- Cloud backup / restore -----------------------------------------------------------------------------------

    [RelayCommand]
    private async Task UploadNow()
    {
        // Without a cloud backup service the command does nothing.
        var cloud = Backend.CloudBackups;
        if (cloud is null)
        {
            return;
        }
        Uploading = true;
        try
        {
            // The account and permissions are read before the upload starts on the thread pool.
            var (account, permissions) = Actor();
            var error = await Task.Run(() => cloud.UploadNowAsync(account, permissions));
            if (error is null)
            {
                Show("Backup uploaded to server successfully!", true);
                // On success both the cloud list and the status are reloaded. On failure only the
                // status is refreshed, so the protection card shows the failure and any next retry
                // time.
                await LoadCloudAsync();
            }
            else
            {
                Show(error, false);
                Status = Backend.BackupStatus;
                OnStatusChanged();
            }
        }
        finally { Uploading = false; }
    }

    internal async Task RestoreCloudAsync(CloudBackupRow row)
    {
        // The pattern both checks for the cloud service and binds it for the restore below.
        if (!MayRestore() || Backend.CloudBackups is not { } cloud)
        {
            return;
        }
        if (!await App.Dialogs.ConfirmAsync("Restore from Cloud", CloudBackupMessages.ConfirmCloudRestore(row.Entry), "Restore", true, "Cancel")
            || !await ConfirmCloudCopyAsync())
        {
            return;
        }
        // Marks only this row as busy; finally clears it even when the restore throws.
        row.IsRestoring = true;
        try
        {
            var (account, permissions) = Actor();
            await RunRestoreAsync(() => Task.Run(() => cloud.DownloadAndRestoreAsync(account, permissions, row.Entry.Id)),
                "Cloud restore complete!");
        }
        finally { row.IsRestoring = false; }
    }

    // ---------------------------------------------------------------------------------------------------------------

    /// <summary>The note shown when the backups folder sits inside an online-synced folder, or null when it does not.</summary>
    public static string? SyncedWarning(SyncedFolder? synced, string? copiesFolder)
    {
        // With no synced folder there is nothing to warn about. Otherwise the text names the
        // provider and its path, then ends with either the local copies folder, when one exists,
        // or a USB-copy hint.
        if (synced is null)
        {
            return null;
        }
        var warning = $"Your backups folder is inside {synced.Provider} ({synced.Path}). {synced.Provider} can keep files online only, "
            + "so a backup can fail, or be missing when the internet is off.";
        if (copiesFolder is not null)
        {
            return warning + " QuavaRix also keeps a copy of each new backup on this PC, outside " + synced.Provider + ": " + copiesFolder;
        }
        return warning + " Keep a copy of your backups on a USB drive too.";
    }

    /// <summary>Asks, on a cloud-synced machine, what a restore here would do.</summary>
    /// <returns><see langword="true"/> when the restore may go ahead.</returns>
    private async Task<bool> ConfirmCloudCopyAsync()
    {
        // Both flags are read off the UI thread. If the database read fails, both are treated as
        // off, so the restore then goes ahead after only the earlier confirmation.
        bool synced, twoWay;
        try
        {
            (synced, twoWay) = await Task.Run(() => (SyncSwitch.IsOn(Backend.Db), Backend.Db.Read<bool>(TwoWayState.IsOn)));
        }
        catch (Exception e) when (e is DbException or InvalidOperationException)
        {
            AppLog.Warn("Restore: the Cloud Sync switch could not be read (" + e.Message + ").");
            synced = false;
            twoWay = false;
        }
        // The two-way state is checked first and always blocks the restore: the method returns
        // false whether the user takes the shop's copy or cancels.
        if (twoWay)
        {
            // This PC is part of a cloud shop: an older backup cannot be restored here, only the shop's copy taken.
            var take = await App.Dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = CloudShopTitle,
                Message = CloudShopMessage,
                ConfirmLabel = CloudShopConfirm,
                CancelLabel = "Cancel",
                Size = DialogSize.Medium,
            });
            // The success note and the immediate sync happen only when the user confirms and
            // RequestDownload also reports true; otherwise nothing more is shown.
            if (take)
            {
                take = await Task.Run(() => TwoWayState.RequestDownload(Backend.Db, "the owner took the shop's copy instead of an older backup"));
            }
            if (take)
            {
                AppLog.Info("Restore: an older backup was not restored on this QuavaRix Cloud PC; it takes the shop's copy from the cloud instead.");
                cloudSync?.SyncNow();
                Show(CloudShopTaken, true);
            }
            return false;
        }
        // With Cloud Sync off, a restore needs no further question.
        if (!synced)
        {
            return true;
        }
        // In this dialog the confirm button means "take the cloud's copy instead" and the cancel
        // button means "use this backup", which leads to the final danger question below.
        if (await App.Dialogs.ConfirmAsync(new ConfirmRequest
            {
                Title = CloudCopyTitle,
                Message = CloudMasterWarning,
                ConfirmLabel = CloudInsteadLabel,
                CancelLabel = UseBackupLabel,
                Size = DialogSize.Medium,
            }))
        {
            // Either branch ends the local restore; the cloud restore itself is requested through
            // the settings flow when it is available.
            if (cloudRestore is not null)
            {
                AppLog.Info("Restore: the owner chose the cloud's fresh copy instead of an older backup.");
                cloudRestore.RequestFromSettings();
            }
            else
            {
                Show("Restore from QuavaRix Cloud is in Settings, About.", false);
            }
            return false;
        }
        // The user must confirm once more, on a danger-styled dialog, before an older backup is
        // restored while Cloud Sync is on.
        return await App.Dialogs.ConfirmAsync(new ConfirmRequest
        {
            Title = CloudAnywayTitle,
            Message = CloudCopyWarning,
            ConfirmLabel = CloudCopyConfirm,
            CancelLabel = "Cancel",
            Danger = true,
            Size = DialogSize.Medium,
        });
    }

    /// <summary>Runs a restore off the dispatcher and, on success, resets the navigation and reopens this page with the
    /// success note.</summary>
    private async Task RunRestoreAsync(Func<Task<string?>> restore, string success)
    {
        // Restoring stays true only while the restore runs, and finally clears it even if the
        // restore throws.
        Restoring = true;
        string? error;
        try
        {
            error = await restore();
        }
        finally
        {
            Restoring = false;
        }
        // A failed restore stays on the current page with a failure banner.
        if (error is not null)
        {
            Show(error, false);
            return;
        }
        // The navigation is reset and this page is opened afresh, so LoadPageAsync rereads the
        // restored data and shows the success text from the parameters.
        App.Navigator.Reset();
        // One banner, carried in the fresh page's navigation parameters.
        await App.Navigator.GoAsync("backup", new Dictionary<string, string>
        {
            [BannerParam] = success,
            [BannerOkParam] = "1",
        });
    }
}
