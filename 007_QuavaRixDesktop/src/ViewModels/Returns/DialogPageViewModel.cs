using System.Runtime.CompilerServices;
using System.Windows.Input;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Sales;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// A page that takes a short detour through a modal to gather one thing and
/// then carries on. The page hosts the dialog, screen keys go to it while one
/// is open, and <see cref="CancelDialogs"/> escapes out of it.
/// </summary>
public abstract partial class DialogPageViewModel : PageViewModel
{
    [ObservableProperty]
    private PosDialog? _dialog;

    /// <summary>Raised whenever a modal closes for any reason (answered or
    /// cancelled), so the page can put the caret back where it belongs.</summary>
    public event EventHandler? DialogClosed;

    protected DialogPageViewModel(AppServices app) : base(app)
    {
    }

    /// <summary>Runs a modal without losing the one that might be underneath.</summary>
    /// <returns>Null exactly when the person walked away.</returns>
    public async Task<T?> ShowAsync<T>(PosDialog<T> dialog)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        // Kept so a modal opened from inside another hands control back to its parent once it is
        // spent.
        var previous = Dialog;
        Dialog = dialog;
        try
        {
            return await dialog.Answer;
        }
        finally
        {
            // The one it answered, or one of its own children that closed with
            // it. Either way it is spent.
            if (ReferenceEquals(Dialog, dialog) || Dialog?.IsDone == true)
            {
                // A parent that finished while its child was up is dropped too, rather than shown
                // again.
                Dialog = previous is { IsDone: false } ? previous : null;
                // Raised only when nothing is left open, so a child closing back onto its parent
                // does not move the caret.
                if (Dialog is null) DialogClosed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>A built-in screen key goes to the modal first.</summary>
    /// <returns>True when something took it.</returns>
    public bool HandleDialogKey(Key key, ModifierKeys modifiers, bool inText)
    {
        var dialog = Dialog;
        if (dialog is null)
        {
            return false;
        }

        // The dialog gets first refusal, so a modal that uses Escape itself keeps it.
        if (dialog.HandleKey(key, modifiers, inText))
        {
            return true;
        }

        if (key == Key.Escape && modifiers == ModifierKeys.None)
        {
            dialog.Cancel();
            return true;
        }

        return false;
    }

    /// <summary>Escape out of whatever is open here. The loop allows for the
    /// one modal that can open another without ever piling up.</summary>
    public void CancelDialogs()
    {
        // Capped at four rounds so a dialog that refuses to close cannot spin this forever.
        for (var depth = 0; depth < 4 && Dialog is { } dialog; depth++)
        {
            dialog.Cancel();
            // Clears the slot only when the cancel did not already replace it, so a parent
            // restored by ShowAsync gets its own turn.
            if (ReferenceEquals(Dialog, dialog)) Dialog = null;
        }
    }

    public override void OnLeave()
    {
        // Leaving with a modal open would leave its awaited answer hanging, so it is cancelled
        // first.
        CancelDialogs();
        base.OnLeave();
    }
}
