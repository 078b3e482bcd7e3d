using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Admin;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// This shop's records moving up to QuavaRix Cloud, and the way back down again with a lifetime licence.
/// Admin-only, and confirmed on a sheet before anything starts.
/// </summary>
public sealed partial class CloudMoveCard : ObservableObject
{
    private readonly SettingsViewModel _page;

    /// <summary>Starts and tracks the move/go-back sessions; null if the host never wired requests (older cards, tests).</summary>
    private readonly CloudMoveRequests _requests;

    /// <summary>The card for one Settings page, moved through the shared move request point.</summary>
    public CloudMoveCard(SettingsViewModel page, CloudMoveRequests requests)
    {
        // Both are kept for the card's lifetime; the availability flags below re-read the page's
        // backend and the requests on every get, so they follow a change of till state without a
        // rebuild.
        _page = page;
        // Stored as given; each flag checks it for null before use, but the commands call it
        // directly once the sheet is confirmed.
        _requests = requests;
    }

    /// <summary>Available where the host wired move requests, on a PC that is not a till, when the requests allow it.</summary>
    public bool CanMove => _requests != null && !_page.Backend.IsTill && _requests.CanMove();

    /// <summary>Not on a till; the requests decide whether this PC can go back.</summary>
    public bool CanGoBack => _requests != null && !_page.Backend.IsTill && _requests.CanGoBack();

    /// <summary>What moving up does not touch, so nobody wonders later.</summary>
    public string MoveNote => "Your shop's data goes to QuavaRix Cloud exactly as it is here, checked table by table and total by total before the shop switches. This PC then bills on as the shop's first PC, offline too; the web and other PCs work on the same shop. The shop needs a running QuavaRix Cloud plan.";

    /// <summary>What going back needs, said up front.</summary>
    public string BackNote => "With a lifetime licence the shop can leave QuavaRix Cloud: this PC becomes the main counter with every record, the other PCs send their last changes, and the PCs of the branch that goes on pair with it as tills.";

    [RelayCommand]
    private async Task Move()
    {
        // The same permission key gates moving, going back and restoring, so one role setting
        // covers all three.
        if (!_page.UserCan("restoreBackup"))
        {
            _page.Toasts.Error(
                "Only an Admin can start moving the shop. The owner signs in on the next screen.",
                "Move to QuavaRix Cloud");
            return;
        }

        // The confirm sheet uses explicit verbs (Continue / Cancel) and a line up front saying billing pauses while the shop moves.
        var go = await _page.ShowAsync<bool>(new QuestionDialog(
            "Move this shop to QuavaRix Cloud?",
            "Billing pauses on this PC and its tills while the shop moves (a few minutes).",
            [
                "QuavaRix Cloud builds the shop from this PC's data and checks every table and total. If anything differs, nothing changes.",
                "A backup of the shop is kept on this PC.",
                "You will be signed out; the owner signs in with the shop's QuavaRix account on the next screen."
            ],
            "Continue",
            "Cancel",
            "BtnPrimary",
            "brand",
            "cloud-upload",
            520));
        // A cancelled or closed sheet yields false, so nothing is requested unless Continue was
        // pressed.
        if (go)
            _requests.RequestMove();
    }

    [RelayCommand]
    private async Task GoBack()
    {
        // Checked before the sheet opens, so a non-Admin never sees the confirmation.
        if (!_page.UserCan("restoreBackup"))
        {
            _page.Toasts.Error(
                "Only an Admin can start going back to QuavaRix Offline. The owner confirms on the next screen.",
                "Back to QuavaRix Offline");
            return;
        }

        var go = await _page.ShowAsync<bool>(new QuestionDialog(
            "Go back to QuavaRix Offline?",
            "This PC becomes the main counter. The web and the cloud stop for this shop.",
            [
                "Every PC sends its last changes first: nothing billed is left behind.",
                "With several branches, only the one you choose goes on; the others' PCs stop, their data kept to read."
            ],
            "Continue",
            "Cancel",
            "BtnDanger",
            "danger",
            "house",
            520));
        // Only the request is made here; the session itself decides when billing pauses and what
        // each PC sends.
        if (go)
            _requests.RequestGoingBack();
    }
}
