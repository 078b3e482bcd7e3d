using System;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Desktop.ViewModels.Admin;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Users;

/// <summary>
/// The "Change Password" dialog — the first place that needs the branch shell's
/// real chrome. An empty overlay can't carry a field to type into, and a native
/// one-line <c>Window</c> looks nothing like the rest of the app.
/// </summary>
public sealed partial class ChangePasswordDialog : SystemDialog<bool>
{
    private readonly UsersViewModel _page;
    private readonly Domain.Access.UserAccount _account;
    [ObservableProperty] private string _password;
    [ObservableProperty] private string? _error;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ChangeCommand))] private bool _isSaving;

    public ChangePasswordDialog(UsersViewModel page, Domain.Access.UserAccount account)
    {
        _page = page;
        _account = account;
        _password = string.Empty;
    }

    public override string Title => "Change Password — " + _account.Name;
    public override string Icon => "key-round";
    public override string Tone => "warning";
    public override double Width => 420;
    [RelayCommand(CanExecute = nameof(CanChange))]
    private async Task Change()
    {
        // Same four-character floor as the user form. The check runs before IsSaving is set, so a
        // short password never disables the button.
        if (Password.Length < 4) { Error = "Password must be at least 4 characters"; return; }
        IsSaving = true;
        // The dialog only completes when the change returns without throwing.
        try { await _page.ChangeAsync(_account, Password); Complete(true); }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or DomainException) { Error = ex.Message; }
        finally { IsSaving = false; }
    }
    private bool CanChange() => !IsSaving;
    [RelayCommand] private void Close() => Cancel();
}
