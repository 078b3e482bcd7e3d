using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Access;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>A <see cref="SignedInUser"/> (the shell's login identity) as the
/// Domain's <see cref="UserAccount"/> + <see cref="Permissions"/>.</summary>
/// <remarks>Permissions are taken as GRANTED AS GIVEN: the session's permission
/// set is read unchanged and granted under the user's role.</remarks>
public static class DomainUser
{
    public static (UserAccount Account, Permissions Permissions) From(SignedInUser user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var account = new UserAccount(
            user.Id, user.Name, user.Username, user.Role, IsActive: true,
            LastLogin: null, string.Empty);

        var granted = new HashSet<AppAction>();
        foreach (var code in user.Permissions)
        {
            // Permission codes that do not parse are skipped, so an unknown code grants nothing. A
            // null or empty permission list yields a user with no actions.
            if (AppActionCodes.TryParse(code, out var action)) granted.Add(action);
        }

        // Only the user's own role is keyed here, so a check made under any other role finds no
        // grants.
        var permissions = Permissions.Loaded(new Dictionary<string, IReadOnlySet<AppAction>>(StringComparer.Ordinal)
        {
            [user.Role] = granted,
        });
        return (account, permissions);
    }
}
