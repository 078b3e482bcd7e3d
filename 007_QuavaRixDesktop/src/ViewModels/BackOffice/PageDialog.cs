using System.Threading.Tasks;
using System.Windows.Input;
using QuavaRix.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.BackOffice;

/// <summary>
/// What every dialog displayed in the Back Office page's own frame has, independent of
/// the answer it produces — so <see cref="BackOfficePage.Dialog"/> can hold any of them.
/// </summary>
public abstract partial class PageDialog : ObservableObject
{
    /// <summary>
    /// <c>true</c> once it has been answered or cancelled.
    /// </summary>
    public abstract bool IsDone { get; }

    /// <summary>
    /// The dialog's heading.
    /// </summary>
    public abstract string Title { get; }

    /// <summary>
    /// Null shows no line under the title.
    /// </summary>
    public virtual string? Subtitle => null;

    /// <summary>
    /// The Lucide name drawn into the tinted circle beside the title.
    /// </summary>
    public virtual string Icon => "info";

    /// <summary>
    /// How dangerous it is, named in the words the product's tints use — never a colour.
    /// </summary>
    public virtual string Tone => "brand";

    /// <summary>
    /// How wide the column asks to be, in device-independent pixels.
    /// </summary>
    public virtual double Width => 520.0;

    /// <summary>
    /// The button that carries the dialog out, or <c>null</c> when closing it is the
    /// whole of the answer.
    /// </summary>
    public virtual string? SubmitLabel => null;

    /// <summary>
    /// Also the only button when SubmitLabel is null.
    /// </summary>
    public virtual string CancelLabel => "Cancel";

    /// <summary>
    /// Whether the submit button is the destructive one, so it wears the danger tint.
    /// </summary>
    public virtual bool SubmitIsDanger => false;

    /// <summary>
    /// Whether submitting would do anything. The submit stays greyed until it is.
    /// </summary>
    public virtual bool CanSubmit => true;

    /// <summary>
    /// Empty by default, for dialogs whose only answer is closing them.
    /// </summary>
    public virtual void Submit() { }
    public abstract void Cancel();

    /// <summary>
    /// Both commands go through the virtual methods so a subclass's override handles buttons and
    /// keys alike.
    /// </summary>
    [RelayCommand] private void Dismiss() => Cancel();
    [RelayCommand] private void Run() => Submit();

    /// <summary>
    /// Lets a field claim a key before the host's own handling. Returns <c>true</c> when the
    /// key was used.
    /// </summary>
    public virtual bool HandleKey(Key key, ModifierKeys modifiers, bool inText) => false;

    /// <summary>
    /// Tells the host that <see cref="CanSubmit"/> may have changed, when a figure the
    /// dialog computes live changes.
    /// </summary>
    protected void Changed() => OnPropertyChanged(nameof(CanSubmit));

    /// <summary>
    /// <c>true</c> while a submit is working.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// The error that belongs to no single box, or <c>null</c>.
    /// </summary>
    [ObservableProperty]
    private string? _formError;

    /// <summary>
    /// The errors shown beside the form's boxes.
    /// </summary>
    public ErrorBag Errors { get; } = new();
}

/// <summary>
/// A dialog that answers something.
/// </summary>
/// <typeparam name="T">The answer the dialog produces.</typeparam>
public abstract class PageDialog<T> : PageDialog
{
    /// <summary>
    /// The dialog's way back: completed once with the answer, or with the default when
    /// cancelled.
    /// </summary>
    private readonly TaskCompletionSource<T> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Completes with the answer once the cashier submits, and with the default once they
    /// cancel.
    /// </summary>
    public Task<T> Answer => _answer.Task;

    /// <inheritdoc />
    public override bool IsDone => _answer.Task.IsCompleted;

    /// <inheritdoc />
    public override void Cancel() => _answer.TrySetResult(default!);

    /// <summary>
    /// TrySetResult keeps only the first answer; a later Complete or Cancel does nothing, and
    /// Answer never faults.
    /// </summary>
    protected void Complete(T value) => _answer.TrySetResult(value);
}

/// <summary>
/// A <see cref="PageDialog{T}"/> whose answer is simply <c>true</c> once the change is
/// saved: <c>Submit</c> never re-enters while it works, nothing is saved once the answer
/// exists, and a <see cref="DomainException"/> goes to its own <c>Field</c>'s box when the
/// form shows one and to the form error otherwise. A subclass supplies only its
/// <see cref="Save"/>.
/// </summary>
public abstract class FormDialog : PageDialog<bool>
{
    /// <inheritdoc />
    public override string SubmitLabel => "Save";

    /// <inheritdoc />
    public override void Submit()
    {
        // Busy stops a second click during a save, done stops a save after the answer exists, and
        // CanSubmit repeats the button's own greying for keys.
        if (IsBusy || IsDone || !CanSubmit)
        {
            return;
        }

        // Cleared before Validate, so errors from an earlier try never linger beside a form that
        // is now correct.
        Errors.Clear();
        FormError = null;
        if (!Validate())
        {
            return;
        }

        // Save runs synchronously, so IsBusy mainly guards against re-entry from within Save
        // itself.
        IsBusy = true;
        try
        {
            Save();
            // Reached only when Save returned without throwing, so a failed save leaves the dialog
            // open for another try.
            Complete(true);
        }
        catch (DomainException exception)
        {
            // A field the form does not show would leave the error invisible, so it goes to the
            // form error instead.
            if (exception.Field is { } field && FieldShown(field))
            {
                Errors.Set(field, exception.Message);
            }
            else
            {
                FormError = exception.Message;
            }
        }
        finally
        {
            // Runs after both success and failure; an exception other than DomainException still
            // clears IsBusy before it leaves Submit.
            IsBusy = false;
        }
    }

    /// <summary>
    /// The form's own shape checks (empty, range); <c>false</c> stops the save. Runs
    /// after <see cref="PageDialog.Errors"/> and <see cref="PageDialog.FormError"/> are cleared.
    /// </summary>
    protected virtual bool Validate() => true;

    /// <summary>
    /// Whether a <see cref="DomainException.Field"/> names a box in this form — so a
    /// failure naming a box the form does not show is never invisible.
    /// </summary>
    protected virtual bool FieldShown(string field) => true;

    /// <summary>
    /// Writes; throws <see cref="DomainException"/> on a bad change.
    /// </summary>
    protected abstract void Save();
}
