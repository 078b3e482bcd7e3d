using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Branches;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace QuavaRix.Domain.Access;

public abstract record SignInResult
{
    /// <summary>The account and everything its role grants.</summary>
    public sealed record Success(UserAccount User, Permissions Permissions, bool MustChangePassword) : SignInResult;

    /// <summary>Wrong password, unknown user, or inactive account — same message for all three.</summary>
    public sealed record Failed(string Message) : SignInResult;

    /// <summary>Five bad passwords for the same username: wait this out.</summary>
    public sealed record Throttled(TimeSpan RetryAfter) : SignInResult;

    /// <summary>
    /// An account that may not sign in at this counter or branch.
    /// Deliberately not folded into <see cref="Throttled"/> or <see cref="Failed"/>: waiting would
    /// not help, and a distinct result lets the screen say why.
    /// </summary>
    public sealed record WrongCounter(string Message) : SignInResult;

    /// <summary>No active account exists at all, so nobody could sign in.</summary>
    public sealed record NoAccounts(string Message) : SignInResult;
}

public sealed class SignInService(UserRepository users, AgroDatabase database, IClock clock)
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Backoff = TimeSpan.FromSeconds(30);

    public const string InvalidCredentialsMessage = "Invalid username or password";

    public const string NoAccountsMessage =
        "Nobody can sign in: this shop's data has no active user account. " +
        "Click \"Forgot Password?\", then \"Emergency Reset via Support\" to create the Admin account again.";

    public required Action<DbSession>? SeedRoles { get; init; }

    public SignInResult SignIn(string username, string password)
    {
        lock (_lock)
        {
            // The throttle is checked and the attempt verified under one lock, so concurrent
            // attempts are counted one at a time.
            if (_failures.TryGetValue(username, out var record) && record.Count >= MaxFailures)
            {
                // Measured from the latest failure: with five failures and the last one at
                // 10:00:00, a try at 10:00:20 waits 10 seconds.
                var wait = record.Started + Backoff - clock.Now;
                if (wait > TimeSpan.Zero) return new SignInResult.Throttled(wait);
            }

            var result = users.VerifyAndStamp(username, password,
                (s, user) => CounterSignIn.Refusal(s, user) ?? BranchSignIn.Refusal(s, user));
            // Checked only after a failure, so a shop with no active account gets a way forward
            // instead of a misleading password error.
            if (result is null && !users.HasActiveUser()) return new SignInResult.NoAccounts(NoAccountsMessage);
            if (result is null)
            {
                var count = _failures.TryGetValue(username, out var failed) ? failed.Count + 1 : 1;
                // Each failure resets the start time, so continued attempts keep pushing the
                // window back.
                _failures[username] = (count, clock.Now);
                return new SignInResult.Failed(InvalidCredentialsMessage);
            }

            // A correct password clears the counter even when the counter or branch then refuses the
            // account.
            _failures.Remove(username);

            if (result.Refusal is { } why) return new SignInResult.WrongCounter(why);
            // A forced password change is asked only of an admin still on the default password.
            return new SignInResult.Success(result.User, LoadPermissions(), result.UsesDefaultPassword && result.User.IsAdmin);
        }
    }

    /// <summary>
    /// Top up the built-in roles; a database failure here is swallowed so sign-in still goes on.
    /// </summary>
    private static void TopUpBuiltinRoles(DbSession session)
    {
        // A savepoint lets a failed top-up roll back without undoing the seeding done earlier in
        // the same write.
        try { session.Savepoint("v2_role_topup", () => BuiltinRoleTopUp.Run(session)); }
        catch (Exception e) when (e is SqliteException or PostgresException or InvalidOperationException) { }
    }

    private Permissions LoadPermissions()
    {
        try
        {
            if (SeedRoles is { } seed)
                database.Write(s => { seed(s); TopUpBuiltinRoles(s); });
            return Permissions.Loaded(database.Read(RoleReader.PermissionMap));
        }
        catch (Exception e) when (e is SqliteException or PostgresException or InvalidOperationException)
        {
            return Permissions.BuiltIn;
        }
    }

    /// <summary>
    /// Keys are compared ordinally, so usernames that differ only in case are throttled separately.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset Started)> _failures = new(StringComparer.Ordinal);

    private readonly Lock _lock = new();
}
