/*
 * Edits one role's permission set in a modal dialog. The constructor copies the role's actions
 * into a private working list. The group blocks and their ticks read that list through IsSelected
 * and change it through Toggle and SetGroup, and Refresh re-raises their notifications after each
 * change. Save hands the trimmed fields, a copy of the list and, when shown, the ticked branch
 * rights to the page's SaveAsync, then closes with true; Close cancels.
 */
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using QuavaRix.Desktop.ViewModels.Admin;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.RoleManagement;

/// <summary>The role permission editor, shown as a modal dialog.</summary>
public sealed partial class RoleEditorDialog : SystemDialog<bool>
{
    private readonly RolesViewModel _page;
    private readonly Role? _role;
    private readonly List<AppAction> _selected;

    public RoleEditorDialog(RolesViewModel page, Role? role,
        bool showsBranchRights = false, IReadOnlyList<BranchAction>? branchRights = null)
    {
        _page = page; _role = role;
        _name = role?.Name ?? "";
        _description = role?.Description ?? "";
        // Working from a copy means ticking boxes never alters the role object itself; a new role
        // (null) starts with no actions.
        _selected = [.. role?.Actions ?? Array.Empty<AppAction>()];
        Groups = PermissionGroups.All.Select(g => new PermissionGroupBlock(this, g)).ToList();
        // When branch rights are not asked for, the list stays empty, and that empty list is what
        // makes ShowsBranchRights false.
        BranchTicks = showsBranchRights
            ? Enum.GetValues<BranchAction>().Select(a => new BranchRightTick(a, branchRights?.Contains(a) == true)).ToList()
            : [];
    }

    /// <summary>This role's branch rights — one tick each, shown only when branch rights are
    /// asked for.</summary>
    public IReadOnlyList<BranchRightTick> BranchTicks { get; }

    public bool ShowsBranchRights => BranchTicks.Count > 0;

    public override string Title => _role is null ? "New Role" : "Edit " + _role.Name;
    public override string Icon => "shield-check";
    public override double Width => 640;
    public bool IsBuiltin => _role?.IsBuiltin == true;

    public IReadOnlyList<PermissionGroupBlock> Groups { get; }
    public string SelectedText => $"{_selected.Count} selected";

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _description;
    [ObservableProperty] private string? _error;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveLabel)), NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;
    public string SaveLabel => IsSaving ? "Saving…" : "Save";

    public IReadOnlyList<AppAction> Selected => _selected;
    internal bool IsSelected(AppAction action) => _selected.Contains(action);

    internal void Toggle(AppAction action, bool on)
    {
        // The Contains check keeps duplicates out of the list, so SelectedText counts each action
        // once.
        if (on && !_selected.Contains(action)) _selected.Add(action);
        else if (!on) _selected.Remove(action);
        // Ticks keep no checked state of their own, so every group must be told to re-read the
        // list after a change.
        Refresh();
    }

    /// <summary>Ticks or clears a group's actions.</summary>
    internal void SetGroup(IReadOnlyList<AppAction> actions, bool on)
    {
        foreach (var action in actions)
        {
            if (on && !_selected.Contains(action)) _selected.Add(action);
            else if (!on) _selected.Remove(action);
        }
        Refresh();
    }

    [RelayCommand]
    private void ClearAll()
    {
        _selected.Clear();
        Refresh();
    }

    private void Refresh()
    {
        foreach (var group in Groups) group.Refresh();
        OnPropertyChanged(nameof(SelectedText));
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // Setting IsSaving disables SaveCommand through CanSave until the finally block resets it,
        // so a second click cannot start a second save.
        IsSaving = true; Error = null;
        try
        {
            // When branch rights are hidden, null is passed rather than an empty list, which makes
            // SaveAsync leave them untouched.
            await _page.SaveAsync(_role, Name.Trim(), Description.Trim(), [.. _selected],
                ShowsBranchRights ? BranchTicks.Where(t => t.IsChecked).Select(t => t.Action).ToList() : null);
            // A DomainException skips Complete, so the dialog stays open and shows the message
            // through Error.
            Complete(true);
        }
        catch (QuavaRix.Core.DomainException ex) { Error = ex.Message; }
        finally { IsSaving = false; }
    }

    private bool CanSave() => !IsSaving;

    [RelayCommand]
    private void Close() => Cancel();
}
