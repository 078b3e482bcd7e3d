using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Admin;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// The standalone PC's way to take up its cloud copy again: a PC whose records are wrong or lost,
/// where support (or the owner) asks for the copy that was sent to QuavaRix Cloud rather than another backup file.
/// Admin-only and confirmed first, like the other destructive Settings actions.
/// </summary>
public sealed partial class CloudRestoreCard : ObservableObject
{
    private readonly SettingsViewModel _page;

    /// <summary>Starts the restore session; null only if the host never wired one (older cards, isolated tests).</summary>
    private readonly CloudRestoreFlow? _flow;

    /// <summary>Hidden on the plan-free edition: there is no cloud to restore from without a plan.</summary>
    private readonly ICloudPlanStatus? _plan;

    /// <summary>Restore from QuavaRix Cloud. <paramref name="flow"/> null means the host did not wire the restore, so the card stays inert.</summary>
    public CloudRestoreCard(SettingsViewModel page, CloudRestoreFlow? flow, ICloudPlanStatus? plan = null)
    {
        _page = page;
        _flow = flow;
        // Kept only for IsAvailable; with no plan source the card treats cloud as allowed.
        _plan = plan;
        // A plan change shows up here without a reopen.
        if (plan is not null)
            plan.PropertyChanged += (_, _) => OnPropertyChanged(nameof(IsAvailable));
    }

    /// <summary>Shown only where restore applies (a PC that is not a till) and the plan allows cloud
    /// (QuavaRix Offline plans: hidden). Re-evaluated when the plan changes.</summary>
    public bool IsAvailable => _flow != null && !_page.Backend.IsTill && (_plan?.Plan.CloudAllowed ?? true);

    /// <summary>The one-line warning that only a PC with wrong or missing records should ever need this.</summary>
    public string Note => "If this PC's records are wrong or incomplete, QuavaRix can replace them with the copy of this shop kept in QuavaRix Cloud. Use it only when Fenrelia support or the owner asks for it.";

    [RelayCommand]
    private async Task Begin()
    {
        // With no restore flow wired the command does nothing at all, not even the Admin check or
        // a toast.
        if (_flow is null) return;

        // Same Admin gate as the move card, checked before anything is shown.
        if (!_page.UserCan("restoreBackup"))
        {
            _page.Toasts.Error("Only an Admin can restore the shop from QuavaRix Cloud.", "Restore from the cloud");
            return;
        }

        var go = await _page.ShowAsync<bool>(new QuestionDialog(
            "Replace this PC's data with the cloud copy?",
            "Everything on this PC will be replaced by the shop's data in QuavaRix Cloud.",
            [
                "Bills, khata and stock entered on this PC that never reached QuavaRix Cloud will no longer be shown. A safety copy of this PC's data is kept first (in Documents\\AgriPOS_Backups), so it can be brought back.",
                "You will be signed out. QuavaRix downloads the shop, checks every part and every total, asks for a new Admin password, then opens the restored shop.",
                "Do not use this to copy a shop to a second PC that is still in use."
            ],
            "Replace with the cloud copy",
            "Cancel",
            "BtnDanger",
            "danger",
            "cloud-download",
            520));
        // Only the confirm button returns true; the flow is started from Settings and takes over
        // from here.
        if (go)
            _flow.RequestFromSettings();
    }
}
