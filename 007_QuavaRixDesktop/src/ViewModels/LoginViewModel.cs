using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>Sign in — the first screen, ahead of onboarding and the shell.</summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IAuthService _auth;
    private readonly DispatcherTimer _snackTimer;

    public LoginViewModel(IAuthService auth)
    {
        _auth = auth;
        // A suggested username lets FocusPasswordFirst send the cursor to the password field.
        Username = auth.SuggestedUsername;
        _snackTimer = new() { Interval = SnackDuration };
        // The timer stops itself on its first tick, so it hides the message once instead of firing
        // every interval.
        _snackTimer.Tick += (_, _) => { _snackTimer.Stop(); SnackMessage = null; };
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PasswordToggleName), nameof(PasswordToggleIcon))]
    private bool _isPasswordVisible;

    /// <summary>
    /// SignInCommand re-evaluates CanSignIn whenever this changes, which blocks a second submit
    /// while one is still pending.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _usernameError;
    [ObservableProperty] private string? _passwordError;
    [ObservableProperty] private string? _inlineError;

    /// <summary>Non-null while the snackbar is showing.</summary>
    [ObservableProperty] private string? _snackMessage;

    /// <summary>True while Caps Lock is on while the password field has focus.</summary>
    [ObservableProperty] private bool _isCapsLockOn;

    /// <summary>Non-null while the forgot-password dialog is open.</summary>
    [ObservableProperty] private ForgotPasswordViewModel? _forgot;

    /// <summary>Non-null once signed in with a default password — the forced change.</summary>
    [ObservableProperty] private ChangePasswordViewModel? _mustChange;

    /// <summary>How long the error snackbar stays up.</summary>
    public static readonly TimeSpan SnackDuration = TimeSpan.FromSeconds(5);

    /// <summary>Fired once the user is allowed into the shell.</summary>
    public event EventHandler<SignedInUser>? SignedIn;

    /// <summary>"QuavaRix  v…" for the login footer.</summary>
    public string VersionText { get => $"QuavaRix  v{Company.Version}"; }

    public string Copyright { get => "© 2026 Fenrelia Technologies. All rights reserved."; }

    /// <summary>The username arrives preset, so put the cursor where it is still needed.</summary>
    public bool FocusPasswordFirst { get => !string.IsNullOrWhiteSpace(Username); }

    public string PasswordToggleName { get => IsPasswordVisible ? "Hide password" : "Show password"; }

    public string PasswordToggleIcon { get => IsPasswordVisible ? "eye" : "eye-off"; }

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [RelayCommand]
    private void TogglePassword() => IsPasswordVisible = !IsPasswordVisible;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignIn()
    {
        UsernameError = string.IsNullOrWhiteSpace(Username) ? "Username is required" : null;
        // Unlike the username, the password is not checked for whitespace and is sent untrimmed,
        // so a password made only of spaces still reaches the service.
        PasswordError = string.IsNullOrEmpty(Password) ? "Password is required" : null;
        if (UsernameError is not null || PasswordError is not null) return;

        IsBusy = true;
        InlineError = null;
        try
        {
            var result = await _auth.LoginAsync(Username.Trim(), Password);
            if (!result.Succeeded)
            {
                var message = result.Message ?? "Invalid username or password";
                InlineError = message;
                ShowSnack(message);
                return;
            }

            // This clears a snackbar left over from an earlier failed attempt.
            HideSnack();
            var user = result.User;

            // First run ships with a known password; sitting in the shell with it
            // would leave the back office open to anyone who has seen the install.
            if (result.MustChangePassword)
            {
                var change = new ChangePasswordViewModel(_auth, user);
                // The handler clears the dialog and the typed password before raising SignedIn, so
                // the shell never opens with the forced change still showing or the old password
                // still held.
                change.Changed += (_, _) =>
                {
                    MustChange = null;
                    Password = string.Empty;
                    SignedIn?.Invoke(this, user);
                };
                // Setting this shows the forced change. SignedIn is not raised until Changed
                // fires, so a user on the default password cannot reach the shell.
                MustChange = change;
                return;
            }

            SignedIn?.Invoke(this, user);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A Cancel is not an error; anything else gets a name instead of a blank.
            AppLog.Error("Sign in", ex);
            // With no result message to use, the exception text is shown both inline and in the
            // snackbar.
            InlineError = ex.Message;
            ShowSnack(ex.Message);
        }
        finally
        {
            // This also runs on the early return for a failed login, so the command is always
            // enabled again.
            IsBusy = false;
        }
    }

    private bool CanSignIn() => !IsBusy;

    [RelayCommand]
    private async Task OpenForgot()
    {
        var vm = new ForgotPasswordViewModel(_auth);
        // Closing the dialog clears Forgot, which removes it from the view. Forgot is set before
        // loading begins, so the dialog appears while LoadAsync is still running.
        vm.Closed += (_, _) => Forgot = null;
        Forgot = vm;
        await vm.LoadAsync();
    }

    /// <summary>Dismisses the snackbar and stops its hide timer.</summary>
    [RelayCommand]
    private void HideSnack()
    {
        _snackTimer.Stop();
        SnackMessage = null;
    }

    /// <summary>Shows a snackbar message, restarting the hide timer.</summary>
    public void ShowSnack(string message)
    {
        SnackMessage = message;
        // Stopping before starting restarts the interval, so each new message stays up for the
        // full SnackDuration, for example 5 seconds after the last failure rather than after the
        // first.
        _snackTimer.Stop();
        _snackTimer.Start();
    }

    /// <summary>
    /// Any edit to either field clears the server-side error. Field errors stay until the next
    /// SignIn.
    /// </summary>
    partial void OnUsernameChanged(string value) => InlineError = null;

    partial void OnPasswordChanged(string value) => InlineError = null;
}

/// <summary>
/// The change shown after signing in with a default password. Required, not optional: sat on the
/// shell, it would leave the back office open to anyone who has seen the install.
/// </summary>
public sealed partial class ChangePasswordViewModel : ObservableObject
{
    private readonly IAuthService _auth;

    public ChangePasswordViewModel(IAuthService auth, SignedInUser user)
    {
        _auth = auth;
        _newPassword = string.Empty;
        _confirmPassword = string.Empty;
        User = user;
    }

    [ObservableProperty]
    private string _newPassword;

    [ObservableProperty]
    private string _confirmPassword;

    [ObservableProperty] private string? _newPasswordError;
    [ObservableProperty] private string? _confirmError;
    [ObservableProperty] private string? _error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    private bool _isSaving;

    public SignedInUser User { get; }

    public const int MinLength = 4;

    public string Greeting { get => $"Welcome, {User.Name}"; }

    public string SaveLabel { get => IsSaving ? "Saving..." : "Save and continue"; }

    /// <summary>Fired once the new password is stored.</summary>
    public event EventHandler? Changed;

    /// <summary>Why a password fails, or null when it is acceptable.</summary>
    public static string? Validate(string? password)
    {
        if (string.IsNullOrEmpty(password)) return "Password is required";
        // Length counts UTF-16 characters, so "abcd" meets the minimum of 4.
        if (password.Length < MinLength) return $"Password must be at least {MinLength} characters";
        // Singled out: accepting it back would defeat the whole point.
        if (password == "admin123")
            return "Choose a new password, not the default one.";
        return null;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        NewPasswordError = Validate(NewPassword);
        // The mismatch is reported only when the new password itself passes, so the user sees one
        // problem at a time.
        ConfirmError = NewPasswordError is null && ConfirmPassword != NewPassword ? "Passwords do not match" : null;
        if (NewPasswordError is not null || ConfirmError is not null) return;

        IsSaving = true;
        Error = null;
        try
        {
            var result = await _auth.ChangePasswordAsync(User, NewPassword);
            if (!result.Succeeded)
            {
                Error = result.Message;
                return;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Error("Changing the default password", ex);
            Error = ex.Message;
            return;
        }
        finally { IsSaving = false; }

        // This runs only after a stored change, because every failure path returns first. The
        // finally block has already reset IsSaving by the time Changed fires.
        NewPassword = string.Empty;
        ConfirmPassword = string.Empty;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private bool CanSave() => !IsSaving;

    partial void OnNewPasswordChanged(string value) => NewPasswordError = null;

    partial void OnConfirmPasswordChanged(string value) => ConfirmError = null;
}
