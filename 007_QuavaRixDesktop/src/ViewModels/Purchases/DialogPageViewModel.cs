using System.Windows.Input;
using QuavaRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>Whatever can put a dialog over its page and hand back the answer: the purchase
/// form asks its page for the supplier, shop and account pickers through this.</summary>
public interface IDialogHost
{
    Task<T?> ShowAsync<T>(PageDialog<T> dialog);
}

/// <summary>
/// A Purchases or Suppliers page that hosts one <see cref="PageDialog"/> at a time over itself.
/// Keys go to the dialog first while one is open, and leaving the page cancels it.
/// </summary>
public abstract partial class DialogPageViewModel : PageViewModel, IDialogHost
{
    [ObservableProperty] private PageDialog? _dialog;

    protected DialogPageViewModel(AppServices app) : base(app) { }

    /// <summary>Who is signed in.</summary>
    /// <exception cref="InvalidOperationException">Nobody is.</exception>
    protected SignedInUser User => App.Shell.User
        ?? throw new InvalidOperationException("Sign in to use this screen.");

    /// <summary>Shows the dialog, replacing (and cancelling) any open one, and returns its answer,
    /// the default when it was cancelled.</summary>
    public async Task<T?> ShowAsync<T>(PageDialog<T> dialog)
    {
        Dialog?.Cancel();
        Dialog = dialog;
        try
        {
            return await dialog.Answer;
        }
        finally
        {
            // A dialog that was replaced meanwhile leaves its successor on screen.
            if (ReferenceEquals(Dialog, dialog)) Dialog = null;
        }
    }

    /// <summary>A key for the open dialog; Escape cancels it unless the dialog takes Escape itself.</summary>
    public bool HandleDialogKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (Dialog is not { } open) return false;
        if (open.HandleKey(key, modifiers, inText)) return true;
        if (key != Key.Escape || modifiers != ModifierKeys.None) return false;
        open.Cancel();
        return true;
    }

    public override void OnLeave()
    {
        Dialog?.Cancel();
        base.OnLeave();
    }
}
