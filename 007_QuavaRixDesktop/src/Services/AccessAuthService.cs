/*
 * Signs cashiers in against the open shop database and turns a successful sign-in into a
 * SignedInUser that carries a flat set of capability codes. It also runs the emergency Admin
 * password reset, where the reset code and its unlock check both start from the machine ID in the
 * licence store. Blocking database work runs on the thread pool with ConfigureAwait(false).
 * Database errors of the listed kinds come back as result objects and go to the log instead of
 * being thrown.
 */
using QuavaRix.Core;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using QuavaRix.Legacy;
using QuavaRix.Licensing;
using QuavaRix.Desktop.Startup;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The sign-in page's service on the shop database (plan 8.3B/8.3C): the database's accounts
/// table, and this counter's licence-token machine ID as the recovery machine ID — so the
/// support dealer sees the same code on the login page and on the unlock screen, before and
/// after the licence activates.
/// </summary>
public sealed class AccessAuthService : IAuthService
{
    /// <summary>
    /// Shared by every operation here; several methods check IsOpen first because this service can
    /// be called before the launch flow has opened the data.
    /// </summary>
    private readonly AppDatabase _data;
    private readonly ILicenceStore _licence;
    private readonly IClock _clock;

    /// <summary>The username suggested when no one has signed in yet.</summary>
    public const string DefaultUsername = "admin";

    public AccessAuthService(AppDatabase data, ILicenceStore licence, IClock clock)
    {
        _data = data;
        _licence = licence;
        _clock = clock;
    }

    public string SuggestedUsername
    {
        get
        {
            try
            {
                // A null last-signed-in name and a closed database both give DefaultUsername; the
                // catch below stops a read error in this getter from reaching the sign-in page.
                return _data.IsOpen ? _data.Users.LastSignedInUsername() ?? DefaultUsername : DefaultUsername;
            }
            catch (Exception exception)
                when (exception is SqliteException or InvalidOperationException)
            {
                AppLog.Error("Reading the last signed-in user", exception);
                return DefaultUsername;
            }
        }
    }

    public async Task<LoginResult> LoginAsync(
        string username, string password, CancellationToken cancellationToken = default)
    {
        if (!_data.IsOpen)
        {
            return LoginResult.Fail(
                LoginFailure.Unavailable,
                "Your data is not open yet. Close QuavaRix and open it again.");
        }

        // The token only stops the work from starting if it is already cancelled; once SignIn is
        // running, it runs to the end.
        SignInResult result = await Task.Run(() => _data.SignIn.SignIn(username, password), cancellationToken)
            .ConfigureAwait(false);

        switch (result)
        {
            case SignInResult.Success success:
                {
                    // IsOpen is checked again here; when the data is closed, null branch rights
                    // leave only the permission-based capabilities.
                    SignedInUser user = ToSignedInUser(
                        success.User,
                        success.Permissions,
                        _data.IsOpen ? BranchRights.Load(_data.Database) : null);

                    AppLog.Info(
                        $"Sign-in: {user.Username} ({user.Role})"
                        + (success.MustChangePassword ? ", default password" : string.Empty));

                    return LoginResult.Ok(user, success.MustChangePassword);
                }

            case SignInResult.Throttled throttle:
                // RetryAfter is rounded up to whole seconds, with at least 1: 2.3 s shows 3, 0.2 s
                // shows 1, and zero or a negative value also shows 1.
                int seconds = Math.Max(1, (int)Math.Ceiling(throttle.RetryAfter.TotalSeconds));
                AppLog.Warn($"Sign-in throttled for '{username}' ({seconds} s).");
                return LoginResult.Fail(
                    LoginFailure.Error,
                    $"Too many wrong attempts. Wait {seconds} seconds, then try again.");

            case SignInResult.NoAccounts noAccounts:
                AppLog.Warn("Sign-in impossible: the data has no active user. The emergency reset creates the Admin.");
                return LoginResult.Fail(LoginFailure.NoAccounts, noAccounts.Message);

            case SignInResult.WrongCounter wrongCounter:
                AppLog.Warn($"Sign-in refused on this counter for '{username}' (Multi-Counter rule).");
                return LoginResult.Fail(LoginFailure.Error, wrongCounter.Message);

            // Any other result case gets the generic invalid-login answer with no detail.
            default:
                return LoginResult.Invalid();
        }
    }

    public Task<bool> IsDefaultAdminPasswordAsync(CancellationToken cancellationToken = default)
    {
        if (!_data.IsOpen)
        {
            // Without the data to check, the default-password rule must not fire.
            return Task.FromResult(false);
        }

        // Runs the query on the thread pool so the caller's thread is not blocked.
        return Task.Run(() => _data.Users.PrimaryAdminUsesDefaultPassword(), cancellationToken);
    }

    public async Task<ResetCodeInfo> GetResetCodeAsync(CancellationToken cancellationToken = default)
    {
        // Uses the same machine-ID source as ResetAdminPasswordAsync, so the code shown here and
        // the code checked there start from one ID.
        string machineId = await RecoveryMachineIdAsync(cancellationToken).ConfigureAwait(false);
        // The clock is read once, so the reset code and the displayed date come from the same
        // instant even near midnight.
        DateTimeOffset now = _clock.Now;

        return new ResetCodeInfo(
            machineId,
            SupportCodes.PasswordResetCode(machineId, LegacyDates.PakistanDate(now)),
            LegacyDates.PakistanDate(now));
    }

    public async Task<ResetResult> ResetAdminPasswordAsync(
        string unlockCode, CancellationToken cancellationToken = default)
    {
        // A blank code returns before the licence store or the database is touched.
        if (string.IsNullOrWhiteSpace(unlockCode))
        {
            return ResetResult.Empty();
        }

        string machineId = await RecoveryMachineIdAsync(cancellationToken).ConfigureAwait(false);
        // On a mismatch the method only logs and returns Invalid; the accounts table is left
        // unchanged.
        if (!SupportCodes.VerifyPasswordUnlock(machineId, unlockCode, _clock))
        {
            AppLog.Warn("Emergency password reset: the unlock code did not match.");
            return ResetResult.Invalid();
        }

        try
        {
            // Only SqliteException, InvalidOperationException and DomainException become a Failed
            // result; any other exception, cancellation included, reaches the caller.
            await Task.Run(() => _data.Users.ResetAdminPassword(), cancellationToken).ConfigureAwait(false);
            AppLog.Info("Emergency password reset: the primary Admin was reset to the default password.");
            return ResetResult.Done();
        }
        catch (Exception exception) when (
            exception is SqliteException or InvalidOperationException or DomainException)
        {
            AppLog.Error("Emergency password reset", exception);
            return ResetResult.Failed(exception.Message);
        }
    }

    public async Task<ChangePasswordResult> ChangePasswordAsync(
        SignedInUser user, string newPassword, CancellationToken cancellationToken = default)
    {
        try
        {
            await Task.Run(
                () => _data.Users.ChangePassword(user.Id, newPassword, user.Id),
                cancellationToken).ConfigureAwait(false);

            AppLog.Info($"Password changed: {user.Username}");
            return ChangePasswordResult.Done();
        }
        catch (Exception exception) when (
            exception is SqliteException or InvalidOperationException or DomainException)
        {
            AppLog.Error("Changing the password", exception);
            // The exception's own message is appended after the plain prefix, so the page shows
            // the database's reason.
            return ChangePasswordResult.Failed($"The password could not be saved: {exception.Message}");
        }
    }

    public void SignOut()
    {
        // No per-user state is held here.
    }

    /// <summary>
    /// Projects the login outcome onto <see cref="SignedInUser"/>: its role and the exact set
    /// of capability codes its permissions (and branch rights, when given) allow.
    /// </summary>
    public static SignedInUser ToSignedInUser(
        UserAccount account,
        Permissions permissions,
        BranchRights? branchRights = null)
    {
        // Every AppAction value is tested against the account; the ordinal set compares codes
        // case-sensitively, and duplicate codes collapse into one entry.
        HashSet<string> capabilities = Enum.GetValues<AppAction>()
            .Where(action => permissions.Can(account, action))
            .Select(AppActionCodes.Code)
            .ToHashSet(StringComparer.Ordinal);

        if (branchRights is not null)
        {
            // Branch codes go into the same set, so a code that is both an action code and a
            // branch code appears only once.
            capabilities.UnionWith(Enum.GetValues<BranchAction>()
                .Where(a => branchRights.Can(account, a))
                .Select(BranchRights.Code));
        }

        return new SignedInUser(account.Id, account.Username, account.Name, account.Role, capabilities);
    }

    /// <summary>The machine ID from this counter's own licence store, or the local fallback.</summary>
    private async Task<string> RecoveryMachineIdAsync(CancellationToken cancellationToken)
    {
        LicenceState state = await _licence.LoadAsync(cancellationToken).ConfigureAwait(false);
        // An empty stored machine ID is passed as null, the same as a missing one, and a missing
        // token is passed as false.
        return SupportCodes.PasswordRecoveryMachineId(
            state.Token is not null,
            string.IsNullOrEmpty(state.MachineId) ? null : state.MachineId);
    }
}
