using System.Globalization;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Domain.Access;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Users;

/// <summary>One user in the listing, with the toggle that activates them.</summary>
public sealed partial class UserRow : ObservableObject
{
    private readonly UsersViewModel _page;

    // Set while writing the toggle back, so only the flip the ADMIN makes reaches the backend.
    private bool _syncing;

    public UserRow(UsersViewModel page, UserAccount account, bool isSelf)
    {
        _page = page;
        Account = account;
        IsSelf = isSelf;
        // The flag is raised before the first value is set, so filling the row from storage does
        // not call SetActive on the backend.
        _syncing = true;
        IsActive = account.IsActive;
        _syncing = false;
    }

    [ObservableProperty]
    private bool _isActive;

    public UserAccount Account { get; }

    /// <summary>The signed-in user's own row.</summary>
    public bool IsSelf { get; }

    /// <summary>Not your own account — nobody switches themselves off.</summary>
    public bool CanToggle => !IsSelf;

    /// <summary>Nobody edits themselves through this page — not their role, and not the branches
    /// they may sign in at, which would let a restricted Admin widen their own eligibility.</summary>
    public bool CanEdit => !IsSelf;

    public string Name => Account.Name;
    public string Username => Account.Username;
    public string Role => Account.Role;
    /// <summary>
    /// An empty or null name shows "?" so the avatar is never blank. Only the first character is
    /// taken, so a name starting with a surrogate pair shows half of it.
    /// </summary>
    public string Initial => !string.IsNullOrEmpty(Account.Name) ? Account.Name[..1].ToUpperInvariant() : "?";

    /// <summary>
    /// Matching is exact and case-sensitive; custom or differently cased role names get the neutral
    /// "info" tone.
    /// </summary>
    public string RoleTone => Account.Role switch
    {
        "Admin" => "danger",
        "Store Manager" => "warning",
        _ => "info"
    };

    public string LastLogin => Account.LastLogin is null
        ? "Never"
        : LegacyDates.TryParse(Account.LastLogin) is { } parsed
            ? parsed.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>
    /// Revert without calling the backend: the page's <see cref="UsersViewModel.ToggleActiveAsync"/>
    /// puts the flip back after the backend refused, so telling it again would only re-raise the
    /// message it has just shown.
    /// </summary>
    internal void Revert(bool value)
    {
        // The flag keeps OnIsActiveChanged from sending the reverted value back to the backend,
        // which would start another toggle.
        _syncing = true;
        IsActive = value;
        _syncing = false;
    }

    [RelayCommand]
    private Task ChangePassword() => _page.ChangePasswordAsync(this);

    [RelayCommand]
    private Task Edit() => _page.EditAsync(this);

    partial void OnIsActiveChanged(bool value)
    {
        if (!_syncing)
        {
            // Fire-and-forget, because the setter cannot await. ToggleActiveAsync handles the
            // backend's refusal itself by reverting and showing a toast.
            _ = _page.ToggleActiveAsync(this, value);
        }
    }
}
