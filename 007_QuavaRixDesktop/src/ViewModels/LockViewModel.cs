using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

using System.Threading.Tasks;

using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Startup;

/// <summary>
/// The screen that replaces the shell when the <see cref="IdleLock"/> trips.
///
/// Unlock does not sign out and does not restart. It asks the user to retype
/// their password and checks it the way login does — same AuthService call,
/// same audit attempt — and on success dismisses the lock and lands the
/// cashier on the screen they were on, nothing has been navigated away.
/// </summary>
public sealed partial class LockViewModel : ObservableObject
{
    /// <summary>The exact wording the spec asks for. Kept in one place so a
    /// test can hold the line rather than a copy of it.</summary>
    public const string WrongPasswordMessage = "That password did not match. Try again.";

    private readonly IdleLock _idle;
    private readonly IAuthService _auth;
    private readonly IShellContext _context;
    private readonly Func<DateTime> _now;

    [ObservableProperty] private string _password = string.Empty;

    [ObservableProperty] private string? _error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UnlockCommand))]
    [NotifyPropertyChangedFor(nameof(UnlockLabel))]
    private bool _isBusy;

    [ObservableProperty] private string _timeText = string.Empty;
    [ObservableProperty] private string _dayText = string.Empty;

    public LockViewModel(IdleLock idle, IAuthService auth, IShellContext context, Func<DateTime>? now = null)
    {
        _idle = idle;
        _auth = auth;
        _context = context;
        // Tests can pass a fixed clock. Without one, local wall-clock time is used.
        _now = now ?? (() => DateTime.Now);
        RefreshClock();
    }

    public QuavaRix.Desktop.Services.IdleLock Idle => _idle;
    public string ShopName => _context.ShopName;

    public string UserName => _context.User?.Name ?? string.Empty;
    public string UserRole => _context.User?.Role ?? string.Empty;

    /// <summary>Two letters for the avatar: first and last word, so names of
    /// two or three words both give a sensible pair.</summary>
    public string Initials
    {
        get
        {
            // For "Ana Maria Lopez" the words are Ana, Maria, Lopez, which gives "AL". A lone
            // "ana" gives "A", and an empty name gives "?".
            var words = UserName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return words.Length switch
            {
                0 => "?",
                1 => words[0][..1].ToUpperInvariant(),
                _ => (words[0][..1] + words[^1][..1]).ToUpperInvariant()
            };
        }
    }

    /// <summary>What the button says, without a converter to carry it:
    /// "Unlock" while waiting, then "Checking…" while AuthService runs.</summary>
    public string UnlockLabel => IsBusy ? "Checking…" : "Unlock";

    public event EventHandler? SignOutRequested;

    /// Raised once the password is confirmed. The view listens and goes back
    /// underneath nothing having been cleared — that is the whole point.
    public event EventHandler? Unlocked;

    /// <summary>Called by the view when the lock appears: forget what was
    /// typed into it before, whose name is on it now, and how old the clock
    /// is.</summary>
    public void Refresh()
    {
        Password = string.Empty;
        Error    = null;
        OnPropertyChanged(nameof(ShopName));
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserRole));
        OnPropertyChanged(nameof(Initials));
        RefreshClock();
    }

    public void RefreshClock()
    {
        var now = _now();
        // Invariant culture keeps the lock clock in English forms such as "3:05 PM" and "Monday, 4
        // March", whatever the machine's locale.
        TimeText = now.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        DayText  = now.ToString("dddd, d MMMM", System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand(CanExecute = nameof(CanUnlock))]
    private async Task Unlock()
    {
        var user = _context.User;
        // With no signed-in user or an empty box there is nothing to check, so no login attempt is
        // made and nothing is audited.
        if (user is null || Password.Length == 0)
        {
            return;
        }

        IsBusy = true;
        Error = null;

        try
        {
            // The same call login makes. It audits the attempt, it is what
            // knows whether this account is disabled, and it returns the same
            // SignedInUser shape we already hold — the identity does not
            // change, only the test applied to it does.
            var result = await _auth.LoginAsync(user.Username, Password).ConfigureAwait(true);

            // A successful login is not enough here. It must be for the same user Id as the
            // cashier already signed in, or a shared till could be unlocked by another account's
            // password.
            if (result.Succeeded && result.User.Id == user.Id)
            {
                Password = string.Empty;
                // The idle lock is released before the view is told, so the view returns to the
                // shell with the lock already down.
                _idle.Unlock();
                Unlocked?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Anything else is not this person getting their password wrong:
            // they were signed out, their account was switched off, or two
            // cashiers share a screen and this is somebody else's account.
            // A password box cannot say which, and must not imply it is one.
            Error = result.Failure == LoginFailure.InvalidCredentials
                    || result.Succeeded
                ? WrongPasswordMessage
                : result.Message ?? WrongPasswordMessage;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // This arm exists so a closed database cannot turn "wrong
            // password" into a crash, and so the log says what it knows.
            AppLog.Error("Unlock", ex);
            // Any failure of the check, such as a closed database, keeps the lock up and reads to
            // the cashier as a plain mismatch.
            Error = WrongPasswordMessage;
        }
        finally
        {
            // Clearing IsBusy also re-enables UnlockCommand and brings the label back to "Unlock".
            IsBusy = false;
        }

        // This runs after a failed or thrown check, so a rejected password is never left in the
        // box. The success path has already returned.
        Password = string.Empty;
    }

    private bool CanUnlock() => !IsBusy;

    [RelayCommand]
    private void SignOut()
    {
        // Sign-out releases the idle lock as well, so it does not stay tripped for the next
        // session.
        _idle.Unlock();
        SignOutRequested?.Invoke(this, EventArgs.Empty);
    }

    partial void OnPasswordChanged(string value)
    {
        if (value.Length > 0)
        {
            // Typing again hides the last error. Clearing the box, as Refresh and Unlock do,
            // leaves the error as it is.
            Error = null;
        }
    }
}
