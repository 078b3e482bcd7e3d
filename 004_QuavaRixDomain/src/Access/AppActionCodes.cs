using System.Collections.Frozen;
using System.Reflection;

namespace QuavaRix.Domain.Access;

/// <summary>
/// The codes <c>role_permissions.action</c> stores: each action's own name in camelCase
/// ("manageSettings"), as the legacy role seeding wrote them.
/// </summary>
public static class AppActionCodes
{
    // Fields come in declaration order, so an action's first name is its own and the names
    // declared after it for the same value (the aliases) are skipped.
    static readonly FrozenDictionary<AppAction, string> Codes = typeof(AppAction)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .GroupBy(f => (AppAction)f.GetValue(null)!)
        .ToFrozenDictionary(g => g.Key, g => Camel(g.First().Name));

    static readonly FrozenDictionary<string, AppAction> Actions = Codes
        .Where(kv => kv.Key != AppAction.None)
        .ToFrozenDictionary(kv => kv.Value, kv => kv.Key, StringComparer.Ordinal);

    /// <summary>The stored code for <paramref name="action"/>.</summary>
    public static string Code(AppAction action) =>
        Codes.TryGetValue(action, out var code) ? code : Camel(action.ToString());

    /// <summary>The action a stored code names; false for a blank or unknown code.</summary>
    public static bool TryParse(string? code, out AppAction action)
    {
        action = AppAction.None;
        return code is not null && Actions.TryGetValue(code, out action);
    }

    static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];
}
