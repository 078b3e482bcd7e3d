
namespace QuavaRix.Desktop.Services;

/// <summary>Outcome of a password reset.</summary>
public enum ResetOutcome
{
    Reset,
    EmptyCode,
    InvalidCode,
    Failed,
}

/// <summary>What the Lock Screen shows for a reset: this machine's code and how long it is good for.</summary>
public sealed record ResetCodeInfo(string MachineId, string ResetCode, DateOnly ValidFor);

/// <summary>The result of resetting the admin password with an unlock code.</summary>
public sealed record ResetResult(ResetOutcome Outcome, string? Message)
{
    /// <summary>The code checked out and the admin password is back to its default.</summary>
    public static ResetResult Done() => new(ResetOutcome.Reset, Message: null);

    /// <summary>The manager pressed <em>Reset</em> without entering a code.</summary>
    public static ResetResult Empty() => new(ResetOutcome.EmptyCode, "Please enter the unlock code.");

    /// <summary>The code was not a valid unlock for this machine.</summary>
    public static ResetResult Invalid() => new(ResetOutcome.InvalidCode, "Invalid code. Contact Fenrelia support.");

    /// <summary>The reset could not be written to the database.</summary>
    public static ResetResult Failed(string error) => new(ResetOutcome.Failed, "Reset failed: " + error);
}

/// <summary>The result of changing a signed-in user's own password.</summary>
/// <param name="Succeeded">Whether the new password was saved.</param>
/// <param name="Message">Why it was not, for the manager; <see langword="null"/> on success.</param>
public sealed record ChangePasswordResult(bool Succeeded, string? Message)
{
    /// <summary>The password was saved.</summary>
    public static ChangePasswordResult Done() => new(true, Message: null);

    /// <summary>The password was not saved; <paramref name="message"/> is shown to the manager.</summary>
    public static ChangePasswordResult Failed(string message) => new(false, message);
}

/// <summary>
/// A stand-in authentication service for design-time and demo use.
/// </summary>
/// <remarks>
/// Accepts a small set of demo accounts so the lock screen can be exercised end to end.
/// </remarks>
public sealed class FakeAuthService : IAuthService
{
    /// <summary>The demo machine identifier shown on the Lock Screen.</summary>
    public const string DemoMachineId = "DEMO-0000-MACHINE";

    /// <summary>The demo reset code shown on the Lock Screen.</summary>
    public const string DemoResetCode = "A3F2-B891";

    /// <summary>The admin unlock code for the demo machine.</summary>
    public const string DemoUnlockCode = "C0DE-1234";

    /// <summary>
    /// Keys compare ignoring case, so "Admin" and "ADMIN" find the same account; the passwords
    /// themselves still compare exactly.
    /// </summary>
    private readonly Dictionary<string, (string Password, SignedInUser User)> _users = new(StringComparer.OrdinalIgnoreCase)
    {
        ["admin"] = ("admin123", new SignedInUser(1, "admin", "Admin", "Admin", new HashSet<string>())),
        ["manager"] = ("manager123", new SignedInUser(2, "manager", "Nadia Rahman", "Store Manager", AppActions.DefaultStoreManager)),
        ["cashier"] = ("cashier123", new SignedInUser(3, "cashier", "Omar Farooq", "Cashier", AppActions.DefaultCashier)),
    };

    /// <summary>
    /// Starts as "admin" so the lock screen suggests a name before anyone has signed in.
    /// </summary>
    private string _last = "admin";

    /// <summary>Delay simulating a database call.</summary>
    public TimeSpan Latency { get; init; } = TimeSpan.FromMilliseconds(350);

    /// <summary>Whether the admin account still has its default password.</summary>
    /// <remarks>It stays true until the admin password is changed, and is set again by a reset through the
    /// Lock Screen demo.</remarks>
    public bool AdminPasswordIsDefault { get; set; } = true;

    /// <summary>Whether a successful admin sign-in with the default password prompts for a new one.</summary>
    public bool PromptDefaultPassword { get; init; }

    /// <inheritdoc />
    public string? SuggestedUsername => _last;

    /// <inheritdoc />
    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        await Delay(cancellationToken);
        // Only the username is trimmed; the password must match as typed, spaces included.
        if (_users.TryGetValue(username.Trim(), out var account) && account.Password == password)
        {
            // The stored username is remembered rather than the typed one, so the suggestion keeps
            // the account's own casing.
            _last = account.User.Username;
            // The prompt needs all three together: prompting enabled, an admin account, and the
            // admin password still at its default.
            return LoginResult.Ok(account.User,
                PromptDefaultPassword && account.User.IsAdmin && AdminPasswordIsDefault);
        }
        return LoginResult.Invalid();
    }

    /// <inheritdoc />
    public Task<bool> IsDefaultAdminPasswordAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(AdminPasswordIsDefault);

    /// <inheritdoc />
    public async Task<ResetCodeInfo> GetResetCodeAsync(CancellationToken cancellationToken = default)
    {
        await Delay(cancellationToken);
        // The validity date is taken from UTC plus five hours, so near midnight UTC it can already
        // be the next day.
        return new ResetCodeInfo(DemoMachineId, DemoResetCode, DateOnly.FromDateTime(DateTime.UtcNow.AddHours(5)));
    }

    /// <inheritdoc />
    public async Task<ResetResult> ResetAdminPasswordAsync(string unlockCode, CancellationToken cancellationToken = default)
    {
        // Trimming happens before the empty check, so a code of only spaces counts as empty and
        // returns without the simulated delay.
        var entered = unlockCode.Trim();
        if (entered.Length == 0)
        {
            return ResetResult.Empty();
        }

        await Delay(cancellationToken);
        // Both sides are normalised, so "c0de 1234" and "C0DE-1234" are treated as the same code.
        if (NormaliseUnlockCode(entered) != NormaliseUnlockCode(DemoUnlockCode))
        {
            return ResetResult.Invalid();
        }

        // Only the password is replaced; the admin's user record is kept as it was.
        _users["admin"] = ("admin123", _users["admin"].User);
        AdminPasswordIsDefault = true;
        return ResetResult.Done();
    }

    /// <inheritdoc />
    public async Task<ChangePasswordResult> ChangePasswordAsync(SignedInUser user, string newPassword, CancellationToken cancellationToken = default)
    {
        await Delay(cancellationToken);
        // An unknown username is skipped without error, and the result is still reported as done.
        if (_users.TryGetValue(user.Username, out var account))
        {
            _users[user.Username] = (newPassword, account.User);
        }

        // This goes by the passed user's admin flag, not by whether the account was found, so the
        // default flag clears even if no password was stored.
        if (user.IsAdmin)
        {
            AdminPasswordIsDefault = false;
        }

        return ChangePasswordResult.Done();
    }

    /// <inheritdoc />
    public void SignOut()
    {
    }

    /// <summary>Removes dashes and spaces from an unlock code and upper-cases it, so codes compare as typed.</summary>
    internal static string NormaliseUnlockCode(string code)
        => code.Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();

    /// <summary>
    /// A zero or negative latency skips the wait, so tests can run with no delay.
    /// </summary>
    private Task Delay(CancellationToken cancellationToken)
        => Latency > TimeSpan.Zero ? Task.Delay(Latency, cancellationToken) : Task.CompletedTask;
}
