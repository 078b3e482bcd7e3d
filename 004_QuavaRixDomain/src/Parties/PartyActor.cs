using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;

namespace QuavaRix.Domain.Parties;

/// <summary>Who is writing this, and against which permission set.</summary>
public sealed record PartyActor(UserAccount User, Permissions Permissions)
{
    /// <summary>Write identity stamped onto a row — the account's id.</summary>
    public long UserId => User.Id;

    /// <summary>
    /// Throws instead of returning a flag, so a caller that forgets to check still cannot proceed
    /// without the permission.
    /// </summary>
    internal void Require(AppAction action)
    {
        if (!Permissions.Can(User, action))
        {
            throw new DomainException("permission_denied", Access.Permissions.DenialReason(action));
        }
    }

    /// <summary>
    /// Passes if either action is allowed; the denial names only the first action, so order the
    /// arguments with the one the user should ask for first.
    /// </summary>
    internal void RequireAny(AppAction first, AppAction second)
    {
        if (!Permissions.Can(User, first) && !Permissions.Can(User, second))
        {
            throw new DomainException("permission_denied", Access.Permissions.DenialReason(first));
        }
    }
}
