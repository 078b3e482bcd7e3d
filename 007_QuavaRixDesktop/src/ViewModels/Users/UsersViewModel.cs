using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Data.Branches;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Users;

/// <summary>
/// Users &amp; Roles are one page — the role dropdown on a user is how roles get assigned.
/// </summary>
[Page("users")]
public sealed partial class UsersViewModel : SystemPageViewModel
{
    private BranchSession? branchSession;

    public const string UsernameTaken = "That username is already taken.";

    /// <summary>The built-in roles, offered when the role table is empty or cannot be read.</summary>
    public static readonly IReadOnlyList<string> BuiltInRoles = new[] { "Admin", "Cashier", "Store Manager" };

    public UsersViewModel(AppServices app, SystemBackend backend, BranchSession? branches = null)
        : base(app, backend)
    {
        branchSession = branches;
        rows = Array.Empty<UserRow>();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IReadOnlyList<UserRow> rows;

    /// <summary>
    /// The branches a user can be assigned to — empty on a single-store site, where assignment is
    /// moot.
    /// </summary>
    internal IReadOnlyList<BranchInfo> Branches =>
        branchSession is not { IsMultiBranch: true } ? Array.Empty<BranchInfo>() : branchSession.Branches;

    /// <summary>The branches <paramref name="userId"/> may sign in at.</summary>
    internal IReadOnlyList<long> BranchesOf(long userId) =>
        Backend.Db.Read(s => BranchStore.BranchesOf(s, userId));

    public override string Title => "User Management";

    public override string Subtitle => "Manage system users and roles";

    public override string Icon => "user-cog";

    protected override string RequiredAction => "manageUsers";

    /// <summary>Until the listing has loaded there is nothing to call empty.</summary>
    public bool IsEmpty => IsLoaded && Rows.Count == 0;

    protected override async Task LoadPageAsync()
    {
        // Inactive users are listed too, so one can be switched back on from the same table.
        var users = await Off(() => Backend.Users.GetAll());
        // Comparing against the signed-in user's id marks their own row, which then cannot be
        // toggled or edited.
        var self = App.Shell.User?.Id;

        Rows = users.Select(a => new UserRow(this, a, a.Id == self)).ToList();
    }

    /// <summary>
    /// Every role a user can be assigned; <paramref name="current"/> is put first when the list
    /// lacks it, so an unknown stored role still shows.
    /// </summary>
    internal async Task<IReadOnlyList<string>> RoleNamesAsync(string? current)
    {
        IReadOnlyList<string> roles;
        try
        {
            var all = await Off(() => Backend.Roles.GetAll());
            roles = all.Count == 0 ? BuiltInRoles : all.Select(r => r.Name).ToList();
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // A role table that is missing or unreadable falls back to the built-in roles. That
            // keeps the form usable instead of failing the whole dialog.
            roles = BuiltInRoles;
        }

        // When the current role is not in the list it is put at the front, so the dropdown can
        // still show a role that is stored but unknown. A null current is put at the front in the
        // same way.
        return roles.Contains(current) ? roles : new[] { current }.Concat(roles).ToArray()!;
    }

    [RelayCommand]
    private async Task Add()
    {
        // A new user starts on the Cashier role; if that role is missing it is added to the front
        // of the list.
        var roles = await RoleNamesAsync("Cashier");
        if (await ShowAsync<bool>(new UserFormDialog(this, null, roles, Branches, Array.Empty<long>())))
        {
            await LoadAsync();
        }
    }

    internal async Task EditAsync(UserRow row)
    {
        var account = row.Account;
        var roles = await RoleNamesAsync(row.Account.Role);
        var branches = Branches;
        // No branch management on a single-store site, so no reason to read.
        var assigned = Branches.Count == 0 ? Array.Empty<long>() : await Off(() => BranchesOf(row.Account.Id));
        if (await ShowAsync<bool>(new UserFormDialog(this, account, roles, branches, assigned)))
        {
            await LoadAsync();
        }
    }

    internal async Task ChangePasswordAsync(UserRow row)
    {
        if (await ShowAsync<bool>(new ChangePasswordDialog(this, row.Account)))
        {
            await LoadAsync();
        }
    }

    /// <summary>The service refuses what it won't allow; the toggle is then put back.</summary>
    internal async Task ToggleActiveAsync(UserRow row, bool active)
    {
        try
        {
            await Off(() => Backend.Users.SetActive(row.Account.Id, active, ActorId));
            // A reload after a successful change rebuilds every row from stored state, replacing
            // this row object.
            await LoadAsync();
        }
        catch (DomainException ex)
        {
            // Put the toggle back; the backend refused the change.
            row.Revert(!active);
            App.Toasts.Error(ex.Message, "Something went wrong");
        }
    }

    /// <summary>
    /// Creates (<paramref name="existing"/> null) or edits a user. On an edit the username stays as
    /// it was.
    /// </summary>
    internal async Task<string?> SaveAsync(UserAccount? existing, string name, string username,
        string? password, string role, IReadOnlyCollection<long>? branches = null)
    {
        try
        {
            long id;
            if (existing is null)
            {
                id = await Off(() => Backend.Users.Insert(name, username, password!, role, true, ActorId));
            }
            else
            {
                // The stored username is passed back unchanged and the password is passed as null.
                // An edit therefore never renames the account or touches its password, which has
                // its own dialog.
                await Off(() => Backend.Users.Update(existing.Id, name, existing.Username, role, (string?)null, ActorId));
                id = existing.Id;
            }

            // Branch eligibility is saved only when the caller passed it and the site has branches
            // to assign.
            if (branches is not null && Branches.Count > 0)
            {
                var signedIn = App.Shell.User;
                // With nobody signed in, no actor can be built for the branch service, so the
                // branch assignment is skipped silently while the user save itself stands.
                if (signedIn is not null)
                {
                    var (actor, permissions) = DomainUser.From(signedIn);
                    await Off(() => new BranchService(Backend.Db).SetBranchesOf(actor, permissions, id, branches));
                }
            }

            return null;
        }
        catch (SqliteException ex) when (ex.Message.Contains("UNIQUE constraint failed: users.username", StringComparison.Ordinal))
        {
            return UsernameTaken;
        }
        catch (DomainException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Throws when the new password is refused, because the dialog has to keep itself open and say
    /// why rather than be told by a toast.
    /// </summary>
    internal Task ChangeAsync(UserAccount account, string password) =>
        Off(() => Backend.Users.ChangePassword(account.Id, password, ActorId));
}
