/*
 * Presents the editor's rights as tick boxes. PermissionTick and PermissionGroupBlock keep no
 * checked state: they read and write the dialog's selected list and raise change notifications
 * only when the dialog calls their Refresh. BranchRightTick instead stores its own checked flag,
 * which the dialog reads when saving.
 */
using QuavaRix.Desktop.ViewModels.RoleManagement;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Branches;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.RoleManagement;

/// <summary>One tick box.</summary>
public sealed class PermissionTick : ObservableObject
{
    private readonly RoleEditorDialog dialog;
    public PermissionTick(RoleEditorDialog dialog, AppAction action) { this.dialog = dialog; Action = action; }
    public AppAction Action { get; }
    public string Label { get => PermissionGroups.Label(Action); }
    public string Hint  { get => PermissionGroups.Hint(Action); }
    public bool IsChecked
    {
        get => dialog.IsSelected(Action);
        // Toggle calls back into the dialog's Refresh, which re-raises IsChecked on this tick and
        // on every other one.
        set => dialog.Toggle(Action, value);
    }

    internal void Refresh() => OnPropertyChanged(nameof(IsChecked));
}

/// <summary>One labelled group of rights — the "{n} of {m}" reading and the
///     Select-all toggle on its header.</summary>
public sealed partial class PermissionGroupBlock : ObservableObject
{
    private readonly RoleEditorDialog dialog;
    private readonly PermissionGroup group;

    public PermissionGroupBlock(RoleEditorDialog dialog, PermissionGroup group)
    {
        this.dialog = dialog; this.group = group;
        Ticks = group.Actions.Select(a => new PermissionTick(dialog, a)).ToList();
    }

    public string Title { get => group.Title.ToUpperInvariant(); }
    public IReadOnlyList<PermissionTick> Ticks { get; }
    /// <summary>
    /// For example, a group with 2 of its 5 actions selected reads "2/5".
    /// </summary>
    public string Count   => $"{group.Actions.Count(dialog.IsSelected)}/{group.Actions.Count}";
    /// <summary>
    /// All returns true for a group with no actions, so such a group reads as fully on and its
    /// button shows "Clear".
    /// </summary>
    public bool   AllOn   => group.Actions.All(dialog.IsSelected);
    public string ToggleLabel => AllOn ? "Clear" : "All";

    /// <summary>
    /// With 3 of 5 ticked, AllOn is false and the 2 missing actions are added; only a fully ticked
    /// group is cleared.
    /// </summary>
    [RelayCommand] private void ToggleAll() => dialog.SetGroup(group.Actions, !AllOn);

    internal void Refresh()
    {
        foreach (var t in Ticks) t.Refresh();
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(AllOn));
        OnPropertyChanged(nameof(ToggleLabel));
    }
}

/// <summary>One branch-switching right, ticked or not.</summary>
public sealed partial class BranchRightTick : ObservableObject
{
    public BranchRightTick(BranchAction action, bool isChecked)
    { Action = action; _isChecked = isChecked; }

    public BranchAction Action { get; }
    public string Label { get => BranchRights.Label(Action); }
    public string Hint  { get => BranchRights.Hint(Action); }

    [ObservableProperty] private bool _isChecked;
}
