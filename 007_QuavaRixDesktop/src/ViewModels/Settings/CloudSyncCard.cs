/*
 * Backs the cloud sync settings card by forwarding change notifications from the sync status and
 * the plan status, so bound text and the switch refresh together. Flipping the switch runs a
 * guarded sequence: the plan must allow cloud, then an optional cloud-copy check runs while
 * Checking disables the toggle. If another PC already holds the shop's copy, the switch snaps back
 * and a confirm dialog offers a restore from the cloud instead. Otherwise the choice is saved
 * through the sync object and a toast reports success or failure.
 */
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// The "Cloud sync" card on Manage → Settings: the switch for this PC and one plain sentence for
/// what sync is doing right now. Before sync is turned on, the shop's cloud copy can be checked;
/// when another PC already holds it, restoring the shop from the cloud is offered instead.
/// </summary>
public sealed partial class CloudSyncCard : ObservableObject
{
    private readonly AppServices? _app;
    private readonly ISyncStatus _status;
    private readonly CloudSync? _sync;
    private readonly ICloudPlanStatus? _plan;
    private readonly Func<CancellationToken, Task<CloudCopyCheck>>? _checkCloudCopy;
    private readonly Func<Task>? _restoreFromCloud;

    public const string TrialNote =
        "Your free trial includes QuavaRix Cloud, so Cloud Sync turns on by itself on the main counter " +
        "(once you turn it off here, it stays off). Keep it on, so the web panel at webpanel.example and " +
        "the shop's cloud copy stay up to date. Billing never depends on it; what you do offline is sent " +
        "when the internet is back.";

    public const string PlanNote =
        "This shop's plan includes QuavaRix Cloud, so Cloud Sync turns on by itself on the main counter " +
        "(once you turn it off here, it stays off). Keep it on, so the web panel at webpanel.example and " +
        "the shop's cloud copy stay up to date. Billing never depends on it; what you do offline is sent " +
        "when the internet is back.";

    public const string UnknownPlanNote =
        "Cloud Sync is part of QuavaRix Cloud and the free trial: it keeps the web panel at webpanel.example " +
        "and the shop's cloud copy up to date. If this shop has QuavaRix Cloud, turn it on and keep it on. " +
        "Billing never depends on it.";

    public CloudSyncCard(
        AppServices? app,
        ISyncStatus status,
        CloudSync? sync,
        ICloudPlanStatus? plan = null,
        Func<CancellationToken, Task<CloudCopyCheck>>? checkCloudCopy = null,
        Func<Task>? restoreFromCloud = null)
    {
        _app = app;
        _status = status;
        _sync = sync;
        _plan = plan;
        _checkCloudCopy = checkCloudCopy;
        _restoreFromCloud = restoreFromCloud;
        // Any status change can alter the switch, the state line, the upload line and the refusal
        // text, so every derived name and the sync-now availability are raised together.
        _status.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(RefusedText));
            OnPropertyChanged(nameof(HasRefused));
            OnPropertyChanged(nameof(IsOn));
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(StateDetail));
            OnPropertyChanged(nameof(UploadText));
            OnPropertyChanged(nameof(HasUpload));
            SyncNowCommand.NotifyCanExecuteChanged();
        };
        // Plan status is optional. Without it, IsAllowed stays true and Note falls back to the
        // unknown-plan text.
        if (_plan is not null)
        {
            _plan.PropertyChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(IsAllowed));
                OnPropertyChanged(nameof(IsNotAllowed));
                OnPropertyChanged(nameof(Note));
            };
        }
    }

    /// <summary>
    /// True when the plan includes QuavaRix Cloud, or when there is no plan status to ask.
    /// </summary>
    public bool IsAllowed => _plan?.Plan.CloudAllowed ?? true;

    public bool IsNotAllowed => !IsAllowed;

    public string NotAllowedNote => "Cloud sync and the web panel are part of QuavaRix Cloud.";

    [RelayCommand]
    private void OpenPlans()
    {
        // When no browser can be opened, a toast shows where to find the plans instead.
        if (!Browser.TryOpen(CloudBanner.PlansUrl))
        {
            _app.Toasts.Info(
                $"See the plans at {CloudBanner.PlansUrl} · WhatsApp +00-000-0000000",
                "QuavaRix Cloud");
        }
    }

    /// <summary>False until cloud sync has started on this PC.</summary>
    public bool CanSwitch => _sync is { IsStarted: true };

    /// <summary>True when this machine syncs. Before sync has started here, the status decides.</summary>
    public bool IsOn => _sync is { IsStarted: true }
        ? _sync.IsEnabled
        : _status.State is not (SyncState.Off or SyncState.Working or SyncState.NeedsAttention);

    /// <summary>
    /// Each read builds a new chip for the current time. The screen picks up a new text only when a
    /// status change re-raises this name.
    /// </summary>
    public string StateText => SyncChip.For(_status, DateTimeOffset.Now).Text;

    public string StateDetail => SyncChip.For(_status, DateTimeOffset.Now).Tooltip;

    /// <summary>What is being uploaded now; null while sync is off.</summary>
    public string? UploadText => IsOn ? _status.Upload : null;

    public bool HasUpload => UploadText is not null;

    /// <summary>
    /// The one plain line under the switch, chosen by the plan.
    /// </summary>
    public string Note
    {
        get
        {
            // Example: a known plan that allows cloud with status "trial" gives TrialNote, and any
            // other status gives PlanNote. An unknown plan, a plan without cloud, or no plan
            // status gives UnknownPlanNote.
            var p = _plan?.Plan;
            if (p is { Known: true, CloudAllowed: true })
            {
                return p.Status == "trial" ? TrialNote : PlanNote;
            }
            return UnknownPlanNote;
        }
    }

    /// <summary>
    /// The refusal message is shown only while sync is off. While sync is on this is null, which
    /// hides it through HasRefused.
    /// </summary>
    public string? RefusedText => !IsOn ? _status.CloudCopyRefused : null;

    public bool HasRefused => RefusedText is not null;

    [RelayCommand(CanExecute = nameof(CanToggle))]
    private async Task Toggle()
    {
        // Until sync has started on this PC there is nothing to switch, so the command does
        // nothing.
        if (_sync is not { IsStarted: true })
        {
            return;
        }
        // The target is the opposite of what the switch shows now. For example, a PC that syncs
        // gets false.
        var on = !IsOn;
        // Turning on is refused when the plan lacks cloud. Turning off is never blocked here.
        if (on && !IsAllowed)
        {
            return;
        }
        if (on && _checkCloudCopy is not null)
        {
            // Checking disables ToggleCommand through CanToggle, so a second tap cannot start
            // another check. The finally clears it even when the check throws, and that exception
            // leaves the method before anything is saved.
            Checking = true;
            CloudCopyCheck check;
            try
            {
                check = await _checkCloudCopy(CancellationToken.None);
            }
            finally
            {
                Checking = false;
            }
            // Nothing is saved in this branch, so re-raising IsOn lets a switch the user flipped
            // snap back to the unchanged value before the restore is offered.
            if (check.Verdict == CloudCopyVerdict.AnotherPcs)
            {
                OnPropertyChanged(nameof(IsOn));
                await OfferRestoreInsteadAsync(check);
                return;
            }
        }
        try
        {
            // Only SQLite and invalid-operation failures are caught and turned into an error
            // toast; other exceptions propagate. After either outcome, IsOn and SyncNow
            // availability are refreshed so the switch shows what was actually stored.
            _sync.SetEnabled(on, true);
            _app.Toasts.Success(on ? "Cloud sync is on for this PC." : "Cloud sync is off for this PC.", "Done");
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            AppLog.Error("Cloud sync switch", ex);
            _app.Toasts.Error("The setting could not be saved. Try again.", "Something went wrong");
        }
        OnPropertyChanged(nameof(IsOn));
        SyncNowCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSyncNow))]
    private void SyncNow()
    {
        _sync?.SyncNow();
        _app.Toasts.Info("Sync started.", "Info");
    }

    /// <summary>
    /// Sync now needs sync to have started here and the switch to be on.
    /// </summary>
    private bool CanSyncNow() => IsOn && CanSwitch;

    private bool CanToggle() => !Checking;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ToggleCommand))]
    private bool _checking;

    public const string AlreadyInCloudTitle = "This shop is already in QuavaRix Cloud";
    public const string RestoreFromCloudLabel = "Restore my shop from the cloud";

    [RelayCommand]
    private async Task RestoreFromCloud()
    {
        // Without a restore callback, confirming the dialog does nothing.
        if (_restoreFromCloud is not null)
        {
            await _restoreFromCloud();
        }
    }

    /// <summary>
    /// The dialog's message is the explanation returned by the check. The restore runs only on
    /// confirm; Cancel leaves sync off and saves nothing.
    /// </summary>
    internal async Task OfferRestoreInsteadAsync(CloudCopyCheck check)
    {
        if (await _app.Dialogs.ConfirmAsync(
            new ConfirmRequest
            {
                Title = AlreadyInCloudTitle,
                Message = check.Explanation,
                ConfirmLabel = RestoreFromCloudLabel,
                CancelLabel = "Cancel",
                Size = DialogSize.Medium,
            }))
        {
            await RestoreFromCloud();
        }
    }
}
