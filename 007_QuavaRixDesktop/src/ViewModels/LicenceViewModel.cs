using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Desktop.Startup;
using QuavaRix.Desktop.Support;
using QuavaRix.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels
{
    /// <summary>
    /// The startup licence screen. It has two kinds, on the same window:
    ///  - first run: shop name and the 20-character key are typed, and Activate saves and opens.
    ///  - the licence is locked: the lock reason and the server's own words show, and Renew opens
    ///    the renewal portal. The local data stays and opens again once Reopen sees us online and paying.
    /// Either way Copy, phone and email sit in the footer.
    /// </summary>
    public sealed partial class LicenceViewModel : ObservableObject
    {
        /// <summary>The key is twenty characters, shown in five-character groups.</summary>
        public const int KeyLength = 20;

        private readonly LicenceGate _gate;
        private readonly Func<string, Task> _activated;
        private readonly Func<string, bool> _openUrl;

        /// <summary>The free-trial portal and the renewal portal, resolved through CloudAddress.</summary>
        public static readonly string TrialPortalUrl = CloudAddress.Page("/portal/register");
        public static readonly string RenewPortalUrl = CloudAddress.Page("/portal");

        public LicenceViewModel(
            LicenceGate gate,
            IMachineIdentity machine,
            LicenceState? stored,
            LicenceGateResult? verdict,
            Func<string, Task> activated,
            Func<string, bool>? openUrl = null)
        {
            _gate = gate;
            _activated = activated;
            // The caller may pass openUrl to replace the real browser launch, for example in
            // tests. A null value falls back to the shell.
            _openUrl = openUrl ?? OpenInBrowser;
            MachineId = machine.GetMachineId();
            ShopName = stored?.ShopName ?? string.Empty;
            LicenceKey = stored?.LicenceKey ?? string.Empty;
            // The lock text and the Renew and Reopen buttons show only for an OpenLimited verdict.
            // Any other verdict, or a null one, gives the first-run screen.
            LockMessage = verdict?.Decision == LaunchDecision.Locked
                ? LockText(verdict.Lock, verdict.Message)
                : null;
            // Renew appears when the lock reason is Lapsed or missing. A trial expiry, suspension
            // or revocation gets its own text without the button.
            ShowRenew = verdict?.Decision == LaunchDecision.Locked
                && verdict.Lock is null or LockReason.LicenceExpired;
            // Reopen needs the stored state to still hold its kept key. Without it there is
            // nothing for the gate to re-check.
            CanReopen = verdict?.Decision == LaunchDecision.Locked
                && stored is { HasKeptKey: true };
        }

        /// <summary>True when a locked PC still holds its kept key; Reopen asks the server once
        /// and opens the app when the licence is unlocked again.</summary>
        public bool CanReopen { get; }

        public async Task<bool> ReopenAsync()
        {
            // This also rejects a second press while a check is running, because IsBusy stays true
            // until the gate answers.
            if (!CanReopen || IsBusy)
            {
                return false;
            }

            IsBusy = true;
            LicenceGateResult verdict;
            try
            {
                verdict = await _gate.ReopenAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Error("Licence check after a lock", ex);
                return false;
            }
            finally
            {
                // IsBusy is cleared in finally so the buttons come back even when the call throws.
                // A cancellation still propagates to the caller, and IsBusy is reset on that path
                // too.
                IsBusy = false;
            }

            AppLog.Info($"Licence check after a lock: {verdict.Online}, {verdict.Decision}");
            // Being online is not enough here. The screen only closes when the gate reports that
            // the licence is unlocked, and otherwise it stays on the locked screen.
            if (!verdict.IsUnlocked)
            {
                return false;
            }

            // The shop name is handed on trimmed, the same way Activate does it. On the locked
            // screen it comes from the stored licence state.
            await _activated(ShopName.Trim());
            return true;
        }

        /// <summary>Shown on the locked screen only, when the licence lapsed or no reason was given.</summary>
        public bool ShowRenew { get; }

        public string RenewNote =>
            "Cloud plan ended? Renew at pos-portal.example. Once the payment is approved, " +
            "this PC opens by itself the next time it starts online. Or press Activate Software while " +
            "it is online: your shop name and key are kept here.";

        public string TransferMessage =>
            "This license is already activated on another machine.\n\n" +
            "A transfer request for this PC has already been sent to Fenrelia support. " +
            "They will contact you to verify and approve the transfer. " +
            "Cancel only closes this message.\n\n" +
            "Press Submit Request to confirm the request with the shop name you typed.";

        public string TrialNote =>
            "Register on pos-portal.example. Once we approve your shop, usually within a few hours, " +
            "your 14-day trial key " +
            "comes by email and shows in your account. Full software, no payment. " +
            "One trial per computer. Everything you enter during the trial stays when you buy.";

        /// <summary>The one-line hint printed just above Get Trial on the activation screen, so a
        /// new computer sees what the button leads to before it is pressed.</summary>
        public string TrialHint => "Register on pos-portal.example; once we approve your shop, your " +
                                   "14-day key " +
                                   "comes by email. One trial per computer.";

        public string? LockMessage { get; }

        public bool HasLockMessage => LockMessage is not null;

        public string MachineId { get; }

        public string ActivateLabel => IsBusy ? "Connecting to Server..." : "Activate Software";

        public string CopyLabel => Copied ? "Copied!" : "Copy";

        public string SupportPhone => "+00-000-0000000";

        public string SupportWebsite => "www.vendor.example";

        public string SupportEmail => "support@vendor.example";

        public string Copyright => "© 2026 Fenrelia Technologies. All rights reserved.";

        [ObservableProperty] private string _shopName = string.Empty;

        [ObservableProperty] private string _licenceKey = string.Empty;

        [ObservableProperty] private string? _shopNameError;

        [ObservableProperty] private string? _keyError;

        [ObservableProperty] private string? _error;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
        [NotifyCanExecuteChangedFor(nameof(OpenTrialPortalCommand))]
        [NotifyPropertyChangedFor(nameof(ActivateLabel))]
        private bool _isBusy;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CopyLabel))]
        private bool _copied;

        [ObservableProperty] private bool _isTransferOpen;

        [ObservableProperty] private string? _snackMessage;

        [ObservableProperty] private bool _snackIsSuccess;

        partial void OnShopNameChanged(string value)
        {
            ShopNameError = null;
        }

        partial void OnLicenceKeyChanged(string value)
        {
            // FormatKey is idempotent, so the second pass settles the key. For example, "abcde
            // fghij" becomes "ABCDE-FGHIJ", and formatting that again gives the same string.
            var formatted = FormatKey(value);
            if (formatted != value)
            {
                // Writing the formatted key back raises this handler again with an already
                // formatted value, which then takes the path that clears KeyError. Returning here
                // keeps the error from being cleared twice and avoids acting on the unformatted
                // text.
                LicenceKey = formatted;
                return;
            }

            KeyError = null;
        }

        /// <summary>Uppercases the typed key, drops spaces and dashes, cuts it to the key length
        /// and puts a dash after every five characters.</summary>
        public static string FormatKey(string? text)
        {
            var raw = new StringBuilder();
            foreach (var character in (text ?? string.Empty).ToUpperInvariant())
            {
                if (character is not (' ' or '-'))
                {
                    raw.Append(character);
                }
            }

            // Anything typed past twenty characters is dropped, so pasting a longer string keeps
            // only its first twenty characters.
            var limited = raw.Length > KeyLength ? raw.ToString(0, KeyLength) : raw.ToString();
            var formatted = new StringBuilder(limited.Length + 3);
            for (var n = 0; n < limited.Length; n++)
            {
                // A dash goes before the 6th, 11th and 16th characters, so a full key of 20
                // characters comes out as 23 characters in four groups. The StringBuilder capacity
                // of length + 3 allows for those three dashes.
                if (n > 0 && n % 5 == 0)
                {
                    formatted.Append('-');
                }

                formatted.Append(limited[n]);
            }

            return formatted.ToString();
        }

        /// <summary>The lock screen's own sentence for the lock reason. The server's own wording,
        /// when it sent any, is appended under it.</summary>
        public static string LockText(LockReason? reason, string? serverMessage)
        {
            var text = reason switch
            {
                LockReason.TrialExpired =>
                    "Your free trial has ended. Buy a licence at pos-portal.example and enter its key below. Your data is safe on this PC.",
                LockReason.LicenceSuspended =>
                    "This licence has been suspended. Please call Fenrelia support. Your data is safe on this PC.",
                LockReason.MachineTransferred =>
                    "This licence was moved to another computer by an approved transfer, so it no longer works on this PC. " +
                    "Your data is safe on this PC. To use " +
                    "QuavaRix here, enter another licence key below or call Fenrelia support.",
                _ =>
                    "Your licence has expired. Renew it at pos-portal.example or call Fenrelia, then enter the key below. Your data is safe on this PC."
            };
            // Whitespace-only server text is ignored, and any other server text is trimmed before
            // it goes on its own line.
            if (!string.IsNullOrWhiteSpace(serverMessage))
            {
                text += "\n" + serverMessage.Trim();
            }

            return text;
        }

        /// <summary>The one red line for a failed activation, the server's own words when it sent
        /// some.</summary>
        public static string? ErrorText(ActivationResult result)
        {
            // Server wording takes priority only for a trial limit or an unknown failure. Invalid
            // key and offline always use the fixed sentence.
            return result.Outcome switch
            {
                // The dedicated transfer dialog (IsTransferOpen) opens instead of a red line.
                ActivationOutcome.Success or ActivationOutcome.MachineLimitReached => null,
                ActivationOutcome.InvalidKey => "Invalid license key. Please check and try again.",
                ActivationOutcome.TrialAlreadyUsed => result.Message ?? "This computer has already used its free trial. Enter the licence key you purchased, or contact Fenrelia.",
                ActivationOutcome.NoInternet => "No internet connection. Please connect and try again.",
                _ => result.Message ?? "Server error. Please try again."
            };
        }

        [RelayCommand(CanExecute = nameof(CanAct))]
        private async Task Activate()
        {
            ShopNameError = string.IsNullOrWhiteSpace(ShopName) ? "Required" : null;
            // The length check counts only key characters and ignores dashes and spaces. FormatKey
            // has already removed spaces, but this check does not depend on that.
            var clean = LicenceKey.Replace("-", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);
            KeyError = clean.Length == 0
                ? "Required"
                : clean.Length != KeyLength
                    ? $"Key must be {KeyLength} characters"
                    : null;
            if (ShopNameError is not null || KeyError is not null)
            {
                return;
            }

            // Validation errors return before IsBusy is set, so a rejected form never shows the
            // connecting label.
            IsBusy = true;
            Error = null;
            ActivationResult result;
            try
            {
                result = await _gate.ActivateAsync(LicenceKey.Trim(), ShopName.Trim());
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Error("Activation", ex);
                // An unexpected exception becomes an Error result carrying the exception text, so
                // ErrorText shows that text in the red line.
                result = new ActivationResult(ActivationOutcome.ServerError, ex.Message, null, null, null, null);
            }
            finally
            {
                IsBusy = false;
            }

            AppLog.Info($"Activation: {result.Outcome}" +
                        (result.ErrorCode is null ? string.Empty : $" ({result.ErrorCode})"));
            if (result.IsSuccess)
            {
                await _activated(ShopName.Trim());
                return;
            }

            // A transfer request opens its own dialog instead of the red line. ErrorText returns
            // null for this outcome for that reason.
            if (result.Outcome == ActivationOutcome.MachineLimitReached)
            {
                IsTransferOpen = true;
                return;
            }

            // The outcome here is known not to be Success or NeedsTransferRequest, so Error always
            // receives a sentence.
            Error = ErrorText(result);
        }

        [RelayCommand(CanExecute = nameof(CanAct))]
        private void OpenTrialPortal()
        {
            if (!_openUrl(TrialPortalUrl))
            {
                Error = "Could not open the browser. Go to pos-portal.example/portal/register to sign up for your free trial.";
            }
        }

        /// <summary>
        /// Activate and Get Trial are disabled while a server call runs. Their CanExecute is
        /// refreshed each time IsBusy changes.
        /// </summary>
        private bool CanAct() => !IsBusy;

        [RelayCommand]
        private void CancelTransfer()
        {
            IsTransferOpen = false;
        }

        [RelayCommand]
        private async Task SubmitTransfer()
        {
            // The dialog closes before the call, so the user cannot press Submit again while the
            // request is running.
            IsTransferOpen = false;
            bool confirmed;
            try
            {
                var result = await _gate.RequestTransferAsync(ShopName.Trim(), LicenceKey.Trim());
                confirmed = result.IsOk;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                AppLog.Error("Transfer request", ex);
                // A failure only changes the snack text. The request counts as already sent, so no
                // retry is offered.
                confirmed = false;
            }

            // SnackIsSuccess is set before SnackMessage so the snack already has the right style
            // when the message change makes it appear.
            SnackIsSuccess = confirmed;
            SnackMessage = confirmed
                ? "Transfer request confirmed. Fenrelia will contact you shortly."
                : "Could not confirm the request now, but it was already sent. Please contact Fenrelia directly.";
        }

        [RelayCommand]
        private void HideSnack()
        {
            SnackMessage = null;
        }

        [RelayCommand]
        private void Renew()
        {
            if (!_openUrl(RenewUrl))
            {
                Error = "Could not open the browser. Go to pos-portal.example/portal to renew.";
            }
        }

        /// <summary>The URL the Renew button opens; the renewal portal unless the caller sets another.</summary>
        public string RenewUrl { get; set; } = RenewPortalUrl;

        /// <summary>Cloud sign-in, wired by the app shell; the button shows only when it is set.</summary>
        public Action? CloudSignIn { get; set; }

        public bool ShowCloudSignIn => CloudSignIn is not null;

        [RelayCommand]
        private void SignInToCloud()
        {
            CloudSignIn?.Invoke();
        }

        [RelayCommand]
        private void CopyMachineId()
        {
            // Copied stays false when the clipboard copy fails, so the label keeps reading Copy.
            if (ClipboardText.TryCopy(MachineId))
            {
                Copied = true;
            }
        }

        private static bool OpenInBrowser(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the default browser, because a URL cannot be
                // started as a program itself.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                // The OS could not start a handler, or refused it. Say so through the launch log,
                // while the visible Error line carries the sentence.
                AppLog.Warn("Could not open " + url + ": " + ex.Message);
                // Returning false lets the caller show a sentence with the address to type in by
                // hand.
                return false;
            }
        }
    }
}
