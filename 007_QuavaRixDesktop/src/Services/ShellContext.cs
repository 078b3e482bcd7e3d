using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.Services;

using QuavaRix.Data;
using System.ComponentModel;

/// <summary>What the shell chrome needs from the running app: the signed-in user, the shop's
/// name, permissions and feature switches.</summary>
public interface IShellContext : INotifyPropertyChanged
{
    SignedInUser? User { get; }
    string ShopName { get; }
    bool Can(string action);
    bool IsFeatureEnabled(string settingKey);
    BranchSession? Branches => null;
}

/// <summary>The context the live shell uses — built once in the composition root from the real
/// settings store.</summary>
public sealed partial class ShellContext : ObservableObject, IShellContext
{
    private readonly IShopSettings _settings;

    public ShellContext(IShopSettings settings)
    {
        _settings = settings;
        // An empty property name tells bindings every property may have changed, so feature
        // switches and permissions are re-read.
        settings.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(ShopName));
            // Any settings change may flip a gated section in or out of the menu.
            OnPropertyChanged(string.Empty);
        };
    }

    [ObservableProperty]
    private SignedInUser? _user;

    public string ShopName => _settings.Get("shop_name", "My Agriculture Shop");

    /// <summary>
    /// Admins pass every action; no signed-in user passes none.
    /// </summary>
    public bool Can(string action) => User is { } u && (u.IsAdmin || u.Permissions.Contains(action));

    // A shop only ever sees its own branches, so the switcher lights up with the cloud link
    // rather than having to ask the cloud "how many branches do you have".
    public bool IsFeatureEnabled(string settingKey)
        => settingKey == "v2:multi_branch"
            ? Branches?.IsMultiBranch == true
            : _settings.Get(settingKey) == "true";

    public BranchSession? Branches { get; set; }

    public void SignIn(SignedInUser user)
    {
        User = user;
        // The currency symbol is read once at sign-in, so a change to it shows only after the next
        // sign-in.
        Fmt.CurrencySymbol = _settings.Get("currency_symbol", "Rs.");
    }

    public void SignOut() => User = null;
}
