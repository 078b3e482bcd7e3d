using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuavaRix.Data.Branches;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Access;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Users;

/// <summary>
/// The "Add User" / "Edit User" dialog — a dialog's only place to live, the
/// same footer and toasts as the branch and register editors beside it.
/// </summary>
public sealed partial class UserFormDialog : SystemDialog<bool>
{
    private readonly UsersViewModel _page;
    private readonly UserAccount? _existing;

    public UserFormDialog(
        UsersViewModel page,
        UserAccount? existing,
        IReadOnlyList<string> roles,
        IReadOnlyList<BranchInfo>? branches = null,
        IReadOnlyList<long>? allowed = null)
    {
        _page = page;
        _existing = existing;
        _name = existing?.Name ?? string.Empty;
        _username = existing?.Username ?? string.Empty;
        _role = existing?.Role ?? "Cashier";
        Roles = roles;

        // A missing list means no restriction: no allowed ids is read as "every branch", so an
        // account saved with none starts with the first radio on.
        allowed ??= [];
        _everyBranch = allowed.Count == 0;
        // Each row's tick starts from the allowed ids; branches not offered drop out of the list.
        BranchAccess = (branches ?? []).Select(b => new BranchAccessItem(b, allowed.Contains(b.Id))).ToList();
    }

    /// <summary>Which branches this person may work in — empty on a single-outlet install, where there is nothing to choose between.</summary>
    public IReadOnlyList<BranchAccessItem> BranchAccess { get; }
    public bool ShowsBranches => BranchAccess.Count > 0;

    /// <summary>The same decision with the question the other way up, bound to the second radio.</summary>
    public bool OnlySome
    {
        get => !EveryBranch;
        set => EveryBranch = !value;
    }

    public override string Title => _existing is null ? "Add User" : "Edit User";
    public override string Icon => _existing is null ? "user-plus" : "pencil";
    public override double Width => 440;

    public bool IsNew => _existing is null;

    /// <summary>Usernames are the sign-in — to change one is to lose access, and the row is already open, so it's a new login.</summary>
    public bool CanEditUsername => IsNew;

    public IReadOnlyList<string> Roles { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _username;

    /// <summary>The one field a reopened form never fills — there is no reading a hash, only replacing it.</summary>
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _role;

    [ObservableProperty] private string? _nameError;
    [ObservableProperty] private string? _usernameError;
    [ObservableProperty] private string? _passwordError;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(SaveLabel))]
    private bool _isSaving;

    [ObservableProperty] private bool _everyBranch = true;

    /// <summary>All or some of them — the second radio is told whenever the first one moves.</summary>
    partial void OnEveryBranchChanged(bool value) => OnPropertyChanged(nameof(OnlySome));

    public string SaveLabel => IsSaving ? "Saving…" : IsNew ? "Add User" : "Save";

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        NameError = string.IsNullOrWhiteSpace(Name) ? "Name is required" : null;
        // On edit the username cannot change, so it is not checked.
        UsernameError = IsNew && string.IsNullOrWhiteSpace(Username) ? "Username is required" : null;
        // Only a new account needs a password here; editing leaves it blank and changing it is the
        // other dialog's job. Four characters is the floor, so "abc" fails and "abcd" passes.
        PasswordError = !IsNew ? null
            : string.IsNullOrEmpty(Password) ? "Password is required"
            : Password.Length < 4 ? "Password must be at least 4 characters"
            : null;
        if (NameError is not null || UsernameError is not null || PasswordError is not null) return;

        // Set before the branch check so the save command stays disabled for the whole attempt;
        // the finally clears it on every exit, including the early return.
        IsSaving = true;
        try
        {
            // Checked here, after the field errors, so a form with empty fields shows those first
            // and the toast only when they are clear.
            if (ShowsBranches && !EveryBranch && !BranchAccess.Any(b => b.IsChecked))
            {
                _page.Toasts.Error("Tick the branches this person works in, or choose every branch.");
                return;
            }

            // Three answers: null when there are no branches to offer, an empty array for every
            // branch, otherwise the ticked ids. An empty array is never sent for "some", because
            // the check above returns first.
            var branches = !ShowsBranches ? null : EveryBranch ? [] : BranchAccess.Where(b => b.IsChecked).Select(b => b.Branch.Id).ToArray();
            // The password goes through untrimmed, while name and username are trimmed; a non-null
            // string back is an error message and keeps the dialog open.
            if (await _page.SaveAsync(_existing, Name.Trim(), Username.Trim(), Password, Role, branches) is { } error)
                _page.Toasts.Error(error);
            else
                Complete(true);
        }
        finally { IsSaving = false; }
    }
    private bool CanSave() => !IsSaving;
    [RelayCommand] private void Close() => Cancel();
}

/// <summary>
/// One of the branches on offer, carrying its own tick — the rows are views, so the switch is asked of each one rather than handed up in a string list.
/// </summary>
public sealed partial class BranchAccessItem(BranchInfo branch, bool isChecked) : ObservableObject
{
    [ObservableProperty] private bool _isChecked = isChecked;
    public BranchInfo Branch { get; } = branch;
    /// <summary>
    /// A closed branch stays on offer, marked, so an existing tick on it can still be seen and
    /// removed.
    /// </summary>
    public string Label => Branch.IsActive ? Branch.Display : Branch.Display + " (closed)";
}
