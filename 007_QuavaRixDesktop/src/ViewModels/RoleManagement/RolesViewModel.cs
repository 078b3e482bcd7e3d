/*
 * Runs the Roles & Permissions page. It loads every role with its user count into RoleCard items,
 * and each card's Edit and Delete commands call back into the page. Editing or adding opens
 * RoleEditorDialog, which calls SaveAsync to create or update the role and, on multi-branch shops,
 * to store its branch rights. After a confirmed save or a delete, the session's permissions are
 * refreshed before the cards are reloaded.
 */
using System.ComponentModel;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.RoleManagement;


public sealed partial class RoleCard
{
    private readonly RolesViewModel page;
    public const string AdminLockTip = "The Admin role cannot be changed — otherwise a shop could lock itself out of user management.";
    public RoleCard(RolesViewModel page, Role role, int holders) { this.page = page; Role = role; Holders = holders; }
    public Role Role { get; }
    public int Holders { get; }
    public string Name            => Role.Name;
    /// <summary>
    /// A system role shows "System" even when it is also built in; an ordinary role shows no chip.
    /// </summary>
    public string? Chip           => Role.IsSystem ? "System" : Role.IsBuiltin ? "Built-in" : null;
    public string ChipTone        => Role.IsSystem ? "danger" : "neutral";
    public string Tone            => Role.IsSystem ? "danger" : Role.IsBuiltin ? "warning" : "info";
    public string Glyph           => Role.IsSystem ? "crown" : "users";
    /// <summary>
    /// For example, a role holding 5 actions when AppAction defines 20 values reads "5 / 20
    /// permissions".
    /// </summary>
    public string Summary         => Role.IsSystem
        ? "Everything"
        : $"{Role.Actions.Count} / {Enum.GetValues<AppAction>().Length} permissions";
    /// <summary>
    /// An empty description falls back to the permission summary.
    /// </summary>
    public string Description     => Role.Description.Length > 0 ? Role.Description : Summary;
    /// <summary>
    /// Holders is the user count taken when LoadPageAsync built this card.
    /// </summary>
    public string HoldersText     => Holders == 0 ? "No users" : $"{Holders} user";
    public bool CanEdit           => Role.IsEditable;
    public bool IsLocked          => !Role.IsEditable;
    public bool CanDelete         => Role.IsDeletable;

    [RelayCommand] private Task Edit()   => page.EditAsync(this);
    [RelayCommand] private Task Delete() => page.DeleteAsync(this);
}

/// <summary>Page ViewModel for Roles &amp; Permissions.</summary>
[Page("roles")]
public sealed partial class RolesViewModel : SystemPageViewModel
{
    private readonly SessionRefresher session;
    private readonly BranchSession? branches;

    [ObservableProperty] private IReadOnlyList<RoleCard> _cards;

    public RolesViewModel(AppServices app, SystemBackend backend, SessionRefresher session,
                          BranchSession? branches = null)
        : base(app, backend)
    {
        this.session = session;
        this.branches = branches;
        _cards = Array.Empty<RoleCard>();
    }

    /// <summary>True on a multi-branch shop — the editor shows a branch-rights section.</summary>
    internal bool ShowsBranchRights => branches?.IsMultiBranch ?? false;

    /// <summary>The branch rights a role currently holds (a department-wide assignment).</summary>
    internal IReadOnlyList<BranchAction> BranchRightsOf(long roleId)
        => Backend.Db.Read(s => Domain.Branches.BranchRights.OfRole(s, roleId));

    public override string Title    => "Roles & Permissions";
    public override string Subtitle => "Who can do what — set it to suit your shop";
    public override string Icon     => "shield-check";
    protected override string RequiredAction => "manageUsers";

    protected override async Task LoadPageAsync()
    {
        var rows = await Off(() =>
        {
            var roles = Backend.Roles;
            // Seeding an empty role store first means a fresh store shows its seeded roles on the
            // first load.
            roles.SeedIfEmpty();
            // Users are counted per role by role name, not by id.
            return roles.GetAll().Select(r => (r, roles.UserCount(r.Name))).ToList();
        });
        // The whole list is replaced, so cards from an earlier load are dropped rather than
        // updated.
        Cards = rows.Select(x => new RoleCard(this, x.r, x.Item2)).ToList();
    }

    [RelayCommand] private Task New() => OpenEditorAsync(null);

    internal Task EditAsync(RoleCard card) => OpenEditorAsync(card.Role);

    private async Task OpenEditorAsync(Role? role)
    {
        // The role's current branch rights, so the editor opens ticked to them.
        var initial = ShowsBranchRights && role is not null
            ? await Off(() => BranchRightsOf(role.Id)) : Array.Empty<BranchAction>();
        var dialog = new RoleEditorDialog(this, role, ShowsBranchRights, initial);
        // Only a true result, which comes from a successful save, triggers the reload; a cancelled
        // dialog leaves the page as it is.
        if (await ShowAsync<bool>(dialog))
            await ApplyAndReloadAsync();
    }

    /// <param name="branchRights">The role's branch rights — null on the main shop, where
    ///     there are no branches to be switched between.</param>
    internal async Task SaveAsync(Role? role, string name, string description,
                                  IReadOnlyList<AppAction> actions,
                                  IReadOnlyList<BranchAction>? branchRights = null)
    {
        // A null role means the dialog was opened through New.
        if (role is null)
            await Off(() => Backend.Roles.Create(name, description, actions, ActorId));
        else
            await Off(() => Backend.Roles.Update(role.Id, name, description, actions, ActorId));

        // Branch rights are written in a separate step after the role itself has been created or
        // updated.
        if (branchRights is not null)
            await Off(() => Backend.Db.Write(s =>
            {
                // The role is found again by the name just saved, which covers both a new role and
                // a renamed one; if none is found, the exception propagates out of SaveAsync.
                var saved = RoleRepository.ByName(s, name)
                    ?? throw new InvalidOperationException($"The role {name} was not saved.");
                Domain.Branches.BranchRights.SetForRole(s, saved.Id, branchRights);
                return 0;
            }));
    }

    internal async Task DeleteAsync(RoleCard card)
    {
        // A role still held by users is refused before any confirmation is asked, using the count
        // from the last load.
        if (card.Holders > 0)
        {
            App.Toasts.Error($"{card.Holders} user(s) still hold \"{card.Name}\". " +
                             "Move them to another role first.");
            return;
        }
        if (!await App.Dialogs.ConfirmAsync("Delete this role?",
                $"\"{card.Name}\" will be deleted. This cannot be undone.", "Delete", danger: true))
            return;

        try
        {
            // A DomainException from Delete skips the reload and the success toast and shows its
            // message instead.
            await Off(() => Backend.Roles.Delete(card.Role.Id, ActorId));
            await ApplyAndReloadAsync();
            App.Toasts.Success($"\"{card.Name}\" deleted.");
        }
        catch (Core.DomainException e) { App.Toasts.Error(e.Message); }
    }

    private async Task ApplyAndReloadAsync()
    {
        // Permissions are refreshed first, so the session reflects the changed roles before the
        // page reloads its cards.
        session.RefreshPermissions();
        await LoadAsync();
    }
}
