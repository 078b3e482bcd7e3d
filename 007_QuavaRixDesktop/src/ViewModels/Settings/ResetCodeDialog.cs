using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Maintenance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// Second question: an authorisation code.
///
/// A request code is shown together with the number to call for the answer; the reset
/// goes on only once the code typed passes <see cref="DataResetService.VerifyCode"/>.
/// </summary>
public sealed partial class ResetCodeDialog : SystemDialog<string>
{
    private readonly DataResetService _service;

    public ResetCodeDialog(DataResetService service)
    {
        _service = service;
        // The request code is taken once when the dialog is built and stays fixed while it is
        // open, so the code read out matches the one verified against.
        RequestCode = service.RequestCode();
    }

    public override string Title => "Authorisation needed";
    public override string Icon => "shield-check";
    public override string Tone => "danger";
    public override double Width => 460;

    /// <summary>
    /// The dialog can only be left through Verify or Close, not by dismissing it.
    /// </summary>
    public override bool CanDismiss => false;

    /// <summary>Read out by the owner when asking for the code.</summary>
    public string RequestCode { get; }

    /// <summary>Shown next to the code, because the code alone only means something if the
    /// person knows who to ask for it.</summary>
    public string Phone => "+1-555-0100";

    /// <summary>Shown when the code typed is not accepted.</summary>
    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    private bool _copied;

    /// <summary>What is typed. Held in upper case as it is typed, so a lower-cased letter
    /// is not the reason a reset is refused.</summary>
    [ObservableProperty]
    private string _entered = string.Empty;

    partial void OnEnteredChanged(string value)
    {
        var upper = value.ToUpperInvariant();
        // The guard stops the setter from re-entering forever: the second pass finds the value
        // already upper case.
        if (upper != value) Entered = upper;
    }

    [RelayCommand]
    private void Copy() => Copied = ClipboardText.TryCopy(RequestCode);

    [RelayCommand]
    private void Verify()
    {
        // A wrong code leaves the dialog open with a message, so the owner can try again without
        // restarting.
        if (!_service.VerifyCode(Entered))
        {
            Error = "That code is not right for today. Please read the request code again.";
            return;
        }

        // The upper-cased code is returned, matching what was verified.
        Complete(Entered);
    }

    [RelayCommand]
    private void Close() => Cancel();
}
