using QuavaRix.Domain.Access;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The sign-in page's view of an account. A record, so it cannot be accidentally
/// shared or mutated.
/// </summary>
public sealed record SignedInUser(
    long Id,
    string Username,
    string Name,
    string Role,
    IReadOnlySet<string> Permissions)
{
    /// <summary>
    /// Decided by role name alone, not by the permission set.
    /// </summary>
    public bool IsAdmin => UserAccount.IsAdminRole(Role);

    /// <summary>The one-letter avatar of the name; falls back to "A" when the name is blank.</summary>
    public string Initial => string.IsNullOrWhiteSpace(Name) ? "A" : Name.Trim()[..1].ToUpperInvariant();
}

/// <summary>
/// What a sign-in attempt resolved to. One message per cause: operators deserve
/// "blocked" distinct from "wrong password", because the fix is different — wait vs retype.
/// </summary>
public sealed record LoginResult(SignedInUser? User, LoginFailure Failure, string? Message)
{
    /// <summary>The refusal for an unknown user or a wrong password.</summary>
    public const string InvalidCredentialsMessage = "Invalid username or password";

    /// <summary>
    /// Both must hold: a user with a failure set is still not a success.
    /// </summary>
    public bool Succeeded => User is not null && Failure == LoginFailure.None;

    /// <summary>
    /// Only meaningful on a successful result; failures leave it false.
    /// </summary>
    public bool MustChangePassword { get; init; }

    public static LoginResult Ok(SignedInUser user, bool mustChangePassword = false)
        => new(user, LoginFailure.None, null) { MustChangePassword = mustChangePassword };

    /// <summary>
    /// Unknown user and wrong password share one message so the two cannot be told apart.
    /// </summary>
    public static LoginResult Invalid()
        => new(null, LoginFailure.InvalidCredentials, InvalidCredentialsMessage);

    public static LoginResult Fail(LoginFailure failure, string message)
        => new(null, failure, message);
}
