using System;
using System.Threading.Tasks;
using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Domain.Access;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.BackOffice;

/// <summary>
/// What every Back Office screen knows that <see cref="PageViewModel"/> does not.
/// </summary>
public abstract partial class BackOfficePage : PageViewModel
{
    /// <summary>
    /// The shared BackOfficeData is held, not a database, so the page never keeps a shop that has
    /// since been closed.
    /// </summary>
    protected BackOfficePage(AppServices app, BackOfficeData data)
        : base(app) => Data = data;

    protected BackOfficeData Data { get; }

    /// <summary>
    /// Who is signed in.
    /// </summary>
    /// <exception cref="InvalidOperationException">Nobody is.</exception>
    protected SignedInUser User => App.Shell.User
        ?? throw new InvalidOperationException("Sign in to use this screen.");

    /// <summary>
    /// The identity every service guard takes.
    /// </summary>
    protected (UserAccount Who, Permissions Rights) DomainUser => BackOfficeData.Domain(User);

    /// <summary>
    /// Whether the signed-in user may, by the shell's decision. Views call this rather
    /// than guessing a role; the service enforces again regardless.
    /// </summary>
    public bool Can(string action) => App.Shell.Can(action);

    /// <summary>
    /// Whether a feature switch is on, as the shell reads the setting.
    /// </summary>
    public bool FeatureOn(string settingKey) => App.Shell.IsFeatureEnabled(settingKey);

    /// <summary>
    /// The standing answer to a right. Empty when permitted.
    /// </summary>
    public static string? Denial(AppAction action) => Permissions.DenialReason(action);

    /// <summary>
    /// Asks the cashier something in the page's own frame and waits for the answer.
    /// Any dialog already open is cancelled first.
    /// </summary>
    protected async Task<T> AskAsync<T>(PageDialog<T> dialog)
    {
        // Only one dialog shows at a time; the one replaced completes with its default answer, so
        // its own AskAsync returns and does not hang.
        Dialog?.Cancel();
        Dialog = dialog;
        try
        {
            return await dialog.Answer;
        }
        finally
        {
            // A newer dialog may have replaced this one while it waited; clearing unconditionally
            // would hide that newer one.
            if (ReferenceEquals(Dialog, dialog))
            {
                Dialog = null;
            }
        }
    }

    /// <summary>
    /// Reloads the page.
    /// </summary>
    [RelayCommand]
    private Task Refresh() => LoadAsync();

    /// <summary>
    /// A dialog opened by <see cref="AskAsync{T}"/>, or <c>null</c>. The page keeps
    /// its own list, filters and scroll behind it — nothing is pushed and re-bound.
    /// </summary>
    [ObservableProperty]
    private PageDialog? _dialog;

    /// <inheritdoc />
    public override void OnLeave()
    {
        // A dialog that outlives its page would answer into one that is gone.
        Dialog?.Cancel();
        // The dialog is cancelled before the base leaves, so anything awaiting it resumes with its
        // default first.
        base.OnLeave();
    }
}
