using System.Windows;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// The <b>Forgot password</b> window's logic — two screens:
///
/// <list type="bullet">
///   <item><b>Default hint</b> — the factory password is offered while the machine still uses it.</item>
///   <item><b>Emergency reset</b> — the Reset Code and Machine ID are read off this machine and shown,
///         so the operator can read them to support. The Unlock Code support returns is then checked
///         and the admin password reset.</item>
/// </list>
///
/// The host window closes when <see cref="Closed"/> is raised.
/// </summary>
public sealed partial class ForgotPasswordViewModel : ObservableObject
{
    /// <summary>The credential the default-hint screen displays, copyable.</summary>
    public const string DefaultPassword = "admin123";

    private readonly IAuthService _auth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDefaultHint), nameof(IsEmergency), nameof(IsSuccess))]
    private ForgotStep _step;

    [ObservableProperty]
    private bool _showDefaultPassword;

    [ObservableProperty]
    private string _machineId;

    [ObservableProperty]
    private string _resetCode;

    [ObservableProperty]
    private string _validForText;

    [ObservableProperty]
    private string _unlockCode;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    [NotifyPropertyChangedFor(nameof(VerifyLabel))]
    private bool _isVerifying;

    [ObservableProperty]
    private string? _copiedMessage;

    public ForgotPasswordViewModel(IAuthService auth)
    {
        this._auth = auth;
        // Placeholders stay on screen if reading the reset code fails, so the emergency screen
        // never shows blank fields.
        _machineId = "...";
        _resetCode = "...";
        _validForText = string.Empty;
        _unlockCode = string.Empty;
    }

    public bool IsDefaultHint => Step == ForgotStep.DefaultHint;
    public bool IsEmergency => Step == ForgotStep.EmergencyReset;
    public bool IsSuccess => Step == ForgotStep.Success;
    public string VerifyLabel => IsVerifying ? "Verifying..." : "Reset Password";

    /// <summary>The support line shown on the emergency screen.</summary>
    public string SupportPhone => "+1-555-0100";

    /// <summary>The support steps' tag.</summary>
    public string SupportStepTag => "Call Fenrelia Support|+1-555-0100  (WhatsApp/Call)\nTell them your Reset Code and Machine ID.";

    /// <summary>Escape clicks the close button, except mid-success where nothing is left to escape from.</summary>
    public bool EscapeCloses => Step != ForgotStep.Success;

    public event EventHandler? Closed;

    /// <summary>
    /// Reads the reset code and whether the machine still has the factory admin password. Best-effort:
    /// a read failure leaves the code screen on its placeholders and logs, rather than refusing to open
    /// the window over display data — an operator at the lock screen must always have a way out.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // Read before the reset code so that a failure there still leaves the hint choice
            // already settled; a throw on either call skips every assignment after it.
            ShowDefaultPassword = await _auth.IsDefaultAdminPasswordAsync().ConfigureAwait(true);
            var info = await _auth.GetResetCodeAsync().ConfigureAwait(true);
            MachineId = info.MachineId;
            ResetCode = info.ResetCode;
            // The validity window comes from the service; this only formats its date for display.
            ValidForText = $"Valid for: {Fmt.Date(info.ValidFor)} only";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Error("Forgot password: reading the reset code", ex);
        }
    }

    [RelayCommand]
    private void Emergency() => Step = ForgotStep.EmergencyReset;

    [RelayCommand]
    private void BackToHint()
    {
        // The stale error is cleared so returning to the emergency screen starts clean.
        Step = ForgotStep.DefaultHint;
        Error = null;
    }

    [RelayCommand]
    private void Close() => Closed?.Invoke(this, EventArgs.Empty);

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task Verify()
    {
        // A blank or whitespace-only code is rejected before the service is called, and the busy
        // flag is never raised for it.
        if (UnlockCode.Trim().Length == 0)
        {
            Error = ResetResult.Empty().Message;
            return;
        }

        // Raising this disables the verify command and swaps the button label, so a second click
        // cannot start a parallel reset.
        IsVerifying = true;
        Error = null;
        try
        {
            // The code is passed untrimmed; only the emptiness check above trims it.
            var result = await _auth.ResetAdminPasswordAsync(UnlockCode).ConfigureAwait(true);
            if (result.Outcome == ResetOutcome.Reset)
            {
                Step = ForgotStep.Success;
            }
            else
            {
                Error = result.Message;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any service failure other than cancellation becomes an inline error instead of
            // escaping the command.
            Error = ResetResult.Failed(ex.Message).Message;
        }
        finally
        {
            // Cleared in every path so the button re-enables after a failure or an exception.
            IsVerifying = false;
        }
    }

    private bool CanVerify() => !IsVerifying;

    [RelayCommand]
    private void CopyDefaultPassword()
    {
        if (ClipboardText.TryCopy(DefaultPassword)) CopiedMessage = "Copied!";
    }

    [RelayCommand]
    private void CopyMachineId()
    {
        if (ClipboardText.TryCopy(MachineId)) CopiedMessage = "Machine ID copied";
    }

    /// <summary>
    /// Uppercases the typed code in place; once it already is uppercase, clears any stale error.
    /// </summary>
    partial void OnUnlockCodeChanged(string value)
    {
        // Setting the property below re-enters this handler with the uppercased text, which then
        // takes the else branch, so a stale error clears on every edit.
        string normalized = value.ToUpperInvariant();
        if (!string.Equals(
            normalized,
            value,
            StringComparison.Ordinal))
        {
            UnlockCode = normalized;
        }
        else
        {
            Error = null;
        }
    }
}
