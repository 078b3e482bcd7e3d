using System.Threading.Tasks;
using System.Windows.Input;
using QuavaRix.Domain.Access;
using QuavaRix.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Catalog;

public abstract partial class PageDialog : ObservableObject
{
    // ── Screen ──

    public abstract string Title { get; }
    public virtual string? Subtitle => null;

    // An icon name, not a character.
    public virtual string Icon => "info";

    public virtual string Tone => "brand";

    public virtual double Width => 560;

    // Small wordmark beside the title. Null unless a dialog sets one.
    public virtual string? HeaderBadge => null;

    // ── Answering ──

    public abstract bool IsDone { get; }

    public abstract void Cancel();

    [RelayCommand] private void Dismiss() => Cancel();

    // Lets a dialog take a key before the page beneath does.
    public virtual bool HandleKey(Key key, ModifierKeys modifiers, bool inText) => false;

    // ── Composition ──

    // Field focus is the page's job; a dialog only points.
    public event System.EventHandler<string>? FocusRequested;
    protected void RequestFocus(string field) => FocusRequested?.Invoke(this, field);

    /// <summary>
    /// Call after any state that Title, Subtitle or HeaderBadge depend on changes, since they are
    /// computed and raise no notifications themselves.
    /// </summary>
    protected void HeaderChanged()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(HeaderBadge));
    }
}

// Resolves an Answer task; Cancel resolves it to default.
public abstract class PageDialog<T> : PageDialog
{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Answer never runs inside the Complete or
    /// Cancel call that settled it.
    /// </summary>
    private readonly TaskCompletionSource<T?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<T?> Answer => _answer.Task;

    public override bool IsDone => _answer.Task.IsCompleted;

    /// <summary>
    /// TrySetResult makes Cancel and Complete idempotent: the first one wins and later calls do
    /// nothing.
    /// </summary>
    public override void Cancel() => _answer.TrySetResult(default);

    protected void Complete(T value) => _answer.TrySetResult(value);
}

public abstract partial class DialogPageViewModel : PageViewModel
{
    [ObservableProperty] private PageDialog? _dialog;

    protected DialogPageViewModel(AppServices app) : base(app) { }

    public event System.EventHandler? DialogClosed;

    // Full bleed over the workspace.
    public override bool FullBleed => true;

    // Opens a dialog and returns its answer. Assigning a new dialog over an open
    // one cancels that one first. Clears the dialog when it settles.
    public async System.Threading.Tasks.Task<T?> ShowAsync<T>(PageDialog<T> dialog)
    {
        // The previous dialog's ShowAsync resumes later and sees Dialog is no longer its own, so
        // it neither clears the new dialog nor raises DialogClosed.
        Dialog?.Cancel();
        Dialog = dialog;
        try
        {
            return await dialog.Answer;
        }
        finally
        {
            // The reference check stops a superseded dialog from closing the one that replaced it.
            if (ReferenceEquals(Dialog, dialog)) { Dialog = null; DialogClosed?.Invoke(this, System.EventArgs.Empty); }
        }
    }

    public bool HandleDialogKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Keys go to the open dialog before the page beneath; Escape cancels it.
        var dialog = Dialog;
        if (dialog is null) return false;
        // The dialog sees Escape first, so it can take it (for example to leave a text field)
        // before it cancels the dialog.
        if (dialog.HandleKey(key, modifiers, inText)) return true;
        if (key == Key.Escape && modifiers == ModifierKeys.None) { dialog.Cancel(); return true; }
        return false;
    }

    // Leaving the page cancels any open dialog.
    public override void OnLeave()
    {
        // Cancelling settles Answer with default, so any caller awaiting ShowAsync resumes instead
        // of waiting forever.
        Dialog?.Cancel();
        base.OnLeave();
    }

    protected bool Guard(string action, AppAction domainAction)
    {
        // When the check fails, a warning toast explains the denial and the caller should skip the
        // action.
        if (App.Shell.Can(action)) return true;
        App.Toasts.Warning(Permissions.DenialReason(domainAction), "Not allowed");
        return false;
    }
}
