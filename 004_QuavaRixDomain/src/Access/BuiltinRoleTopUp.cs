using QuavaRix.Data;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Access;

/// <summary>
/// Gives the built-in Store Manager and Cashier roles whichever of their default actions
/// (<see cref="Permissions.DefaultStoreManagerActions"/>, <see cref="Permissions.DefaultCashierActions"/>)
/// they lack. It runs once per database: after that the owner's own ticks on the roles screen stand.
/// </summary>
internal static class BuiltinRoleTopUp
{
    internal const string DoneKey = "builtin_roles_topped_up";

    public static void Run(DbSession session)
    {
        if (!session.TableExists("roles") || !session.TableExists("role_permissions")
            || !session.TableExists("settings") || SettingsRepository.Get(session, DoneKey) == "1")
        {
            return;
        }

        foreach (var role in RoleRepository.GetAll(session).Where(r => r.IsBuiltin && !r.IsSystem))
        {
            IReadOnlySet<AppAction>? defaults =
                string.Equals(role.Name, "Store Manager", StringComparison.OrdinalIgnoreCase) ? Permissions.DefaultStoreManagerActions
                : string.Equals(role.Name, "Cashier", StringComparison.OrdinalIgnoreCase) ? Permissions.DefaultCashierActions
                : null;
            if (defaults is null) continue;
            foreach (var action in defaults.Where(a => !role.Actions.Contains(a)))
            {
                session.Execute("INSERT INTO role_permissions (role_id, action) VALUES (@roleId, @action)",
                    new { roleId = role.Id, action = AppActionCodes.Code(action) });
            }
        }

        SettingsRepository.Set(session, DoneKey, "1");
    }
}
