using QuavaRix.Data;
using QuavaRix.Domain.DayBook;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Access;

/// <summary>
/// The Multi-Counter sign-in rule. Where each counter keeps its own drawer, a till's drawer is
/// its cashier's: an Admin signs in on a till only when the shop has switched on
/// <see cref="SettingKeys.AdminOnEveryCounter"/> ("lets an admin act on a counter whose drawer is
/// someone else's"). The main counter, and a shop with one shared drawer, let everyone in.
/// </summary>
public static class CounterSignIn
{
    /// <summary>Null when this person may sign in on this counter; otherwise the sentence saying why not.</summary>
    public static string? Refusal(DbSession session, UserAccount user)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(user);

        if (!user.IsAdmin || session.Database.Counter is not { IsMain: false } counter) return null;
        if (!DrawerScope.SeparateDrawers(session)) return null;
        if (SettingsRepository.Get(session, SettingKeys.AdminOnEveryCounter)?.Trim() == "true") return null;

        return $"{user.Name} is an Admin, and this shop keeps a drawer per counter, so Admins sign in on {counter.Name} only " +
               "when \"Admin on every counter\" is switched on in Settings > Counters.";
    }
}
