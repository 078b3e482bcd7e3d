using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Input;

using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Desktop.ViewModels.Recovery;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>The part every page that works a person's khata shares: asking the shop questions, and taking a payment.</summary>
public abstract partial class KhataPage : PageViewModel
{
    protected KhataPage(AppServices app, KhataBackend backend) : base(app) => Backend = backend;

    /// <summary>The backend, for the khata pages themselves.</summary>
    protected KhataBackend Backend { get; }

    /// <summary>
    ///  What is being asked right now — a collection, cheque details, a slip. While this is set the page's keys go to it first
    ///  (<see cref="HandleDialogKey" />).
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDialog))]
    public partial KhataDialog? Dialog { get; set; }

    /// <summary>Is a question on screen, so the page knows not to answer its own keyboard shortcuts.</summary>
    public bool HasDialog => Dialog is not null;

    protected SignedInUser User => App.Shell.User ?? throw new InvalidOperationException("Nobody is signed in.");

    protected bool Can(string action) => App.Shell.Can(action);

    /// <summary>
    ///  Take a payment from a customer: ask how much and how, check it against what is owed, post it, and offer the slip.
    ///  Whatever the backend refuses is shown in the same box again, so what was typed is not lost.
    /// </summary>
    protected async Task CollectPaymentAsync(Domain.Parties.Customer customer, Domain.Recovery.RecoveryEntryPoint via, PrintServices printing, Func<Task> saved)
    {
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(printing);
        ArgumentNullException.ThrowIfNull(saved);

        var settings = Backend.Settings();
        var dialog = new CollectDialog(customer, settings.ChequeEnabled, settings.AutoPostToAccounts,
            via == Domain.Recovery.RecoveryEntryPoint.Khata && Can("manageSettings"),
            Backend.Accounts(), Backend.DefaultAccountFor, Backend.OpenBills(customer.Id));

        CollectRequest? request;
        Domain.Recovery.CollectResult result;
        // Each refused or reconsidered attempt loops back to the same box; only a cancel, a taken
        // cheque or a posted collection leaves the loop.
        while (true)
        {
            request = await ShowAsync<CollectRequest>(dialog);
            if (request is null) return;

            if (Domain.Recovery.RecoveryRules.MoreThanOwed(customer.Balance, request.Amount)
                && !await App.Dialogs.ConfirmAsync("More than is owed",
                    Domain.Recovery.RecoveryRules.MoreThanOwedMessage(customer.Balance, request.Amount, Fmt.CurrencySymbol),
                    "Take payment", false, "Change amount"))
            {
                // Again(null) reopens the box with what was typed and no error, so only the amount
                // needs changing.
                dialog = dialog.Again(null);
                continue;
            }

            // A "Cheque" choice with cheques switched off falls through and is posted like any
            // other method.
            if (request.Method == "Cheque" && settings.ChequeEnabled)
            {
                var cheque = await ShowAsync<Domain.Cheques.ChequeDetailsInput>(new ChequeDetailsDialog(request.Amount, customer.Name, Backend.Now));
                if (cheque is null)
                {
                    dialog = dialog.Again(null);
                    continue;
                }

                try
                {
                    // A cheque is recorded, not collected: the balance is left alone, so there is
                    // no slip and the toast says so.
                    Backend.TakeRecoveryCheque(User, new Domain.Cheques.RecoveryChequeInput(customer.Id, request.Amount, request.Note, cheque), via);
                }
                catch (Core.DomainException ex)
                {
                    // The backend's refusal is shown inside the reopened box, keeping the amount,
                    // note and method the shop entered.
                    dialog = dialog.Again(ex.Message);
                    continue;
                }

                App.Toasts.Success($"Cheque for {Fmt.Money(request.Amount)} taken — the khata moves when it clears", "Cheque taken");
                await saved();
                return;
            }

            try
            {
                // The balance the shop saw is sent with the input, so the backend checks against
                // the figure the decision was made on.
                result = Backend.Collect(User, new Domain.Recovery.CollectInput(customer.Id, request.Amount, request.Note, request.Method,
                    request.AccountId, request.WriteOffRest, customer.Balance, null), via);
            }
            catch (Core.DomainException ex)
            {
                dialog = dialog.Again(ex.Message);
                continue;
            }
            break;
        }

        // Saved runs before the slip is shown, so the page has refreshed even if the slip box is
        // simply closed.
        await saved();

        if (result.Slip is { } slip)
        {
            // Cash and other methods with no account leave the slip's account line empty.
            var account = request.AccountId is { } accountId ? Backend.Account(accountId) : null;
            var receipt = ReceiptPrint.ForPayment(printing, App.Toasts, QuavaRix.Printing.Receipts.PaymentSlip.From(slip));
            var slipDialog = new RecoverySlipDialog(slip, receipt, account is null ? null : $"{account.BankName} — {account.AccountTitle}");
            // The print is started without waiting, so the slip box appears while the receipt is
            // still being prepared.
            receipt.OpenAsync();
            await ShowAsync<bool>(slipDialog);
        }
    }

    /// <summary>Ask the shop a question, and wait for the answer. Only one question can be open on a page at a time.</summary>
    public async Task<T> ShowAsync<T>(KhataDialog<T> dialog)
    {
        // Opening a question cancels the one already open, whose caller then sees the default
        // answer.
        Dialog?.Cancel();
        Dialog = dialog;
        // Dialog is cleared only if it is still this one; a newer question that replaced it stays
        // on screen.
        try { return await dialog.Answer; }
        finally { if (ReferenceEquals(Dialog, dialog)) Dialog = null; }
    }

    /// <summary>
    ///  Answer Enter, Escape and the question's own keys while a question is open — and answer for no one else. <paramref name="inText" /> says focus is in a
    ///  field, so the question can leave keys to what is being typed; <paramref name="multiLine" /> says Enter belongs to the field.
    /// </summary>
    public bool HandleDialogKey(Key key, ModifierKeys modifiers, bool inText, bool multiLine)
    {
        var dialog = Dialog;
        if (dialog is null) return false;
        // The dialog's own keys win over Escape and Enter, so a dialog can give either a meaning
        // of its own.
        if (dialog.HandleKey(key, modifiers, inText)) return true;

        // Escape always cancels, whether or not focus is in a field.
        if (key == Key.Escape && modifiers == ModifierKeys.None) { dialog.Cancel(); return true; }

        // Enter answers for the dialog's default — except in a multi-line box, where Enter is how a line is ended.
        if (key == Key.Enter && modifiers == ModifierKeys.None && !multiLine && dialog.Primary is { } save && save.CanExecute(null))
        {
            save.Execute(null);
            return true;
        }

        // False lets the key reach the focused control, and the page's own shortcuts stay off
        // while HasDialog is true.
        return false;
    }

    /// <summary>
    ///  Run an action against the khata and put a failure on the screen — the backend's own words, or the database's.
    ///  Either way the page stays open, so what the shop typed is not lost.
    /// </summary>
    protected bool Try(Action work, string failTitle)
    {
        try
        {
            work();
            return true;
        }
        catch (Core.DomainException ex)
        {
            // Only these three kinds of failure become a toast; any other exception still
            // propagates to the caller.
            App.Toasts.Error(ex.Message, failTitle);
            return false;
        }
        catch (InvalidOperationException ex)
        {
            App.Toasts.Error(ex.Message, failTitle);
            return false;
        }
        catch (System.Data.Common.DbException ex)
        {
            // A database error is reported as leaving no change behind, on the assumption the
            // failed write was not kept.
            App.Toasts.Error($"Nothing was changed: {ex.Message}", failTitle);
            return false;
        }
    }

    public override void OnLeave()
    {
        // Leaving the page cancels any open question, so the awaiting code finishes with the
        // default instead of hanging.
        Dialog?.Cancel();
        base.OnLeave();
    }
}

/// <summary>
///  One question the khata has for the shop: collect some money, enter cheque details, show a slip. It is answered once — with what the shop decided,
///  or with the default if they did not.
/// </summary>
public abstract partial class KhataDialog : ObservableObject
{
    public abstract string Title { get; }
    public virtual string? Subtitle => null;

    /// <summary>An icon name the icon set can draw, in the tone it should be drawn in.</summary>
    public virtual string? Icon => "info";
    public virtual string Tone => "brand";

    /// <summary>How wide the box is, in design units.</summary>
    public virtual double Width => 480;

    /// <summary>What Enter does, when the box has one thing to do. <c>null</c> when it has nothing to do with one.</summary>
    public virtual ICommand? Primary => null;

    /// <summary>Has the question been answered.</summary>
    public abstract bool IsDone { get; }

    /// <summary>Lets the shop change their mind, the same as pressing Escape.</summary>
    [RelayCommand]
    private void Dismiss() => Cancel();

    /// <summary>Take back what was asked. Always possible.</summary>
    public abstract void Cancel();

    /// <summary>
    ///  The box's own keys. <paramref name="inText" /> says focus is in a field at the time, so the box can leave a key to whatever is being typed.
    ///  <c>true</c> takes the key.
    /// </summary>
    public virtual bool HandleKey(Key key, ModifierKeys modifiers, bool inText) => false;
}

/// <summary>A question that comes back with an answer — what to collect, which account to post to.</summary>
public abstract class KhataDialog<T> : KhataDialog
{
    /// <summary>
    /// Continuations run asynchronously so that code waiting on the answer does not run inside the
    /// key or click handler that completed it.
    /// </summary>
    private readonly TaskCompletionSource<T?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>What the shop answered, or the default when the question was cancelled.</summary>
    public Task<T?> Answer => _answer.Task;

    public override bool IsDone => _answer.Task.IsCompleted;

    /// <summary>
    /// TrySetResult ignores a second answer, so cancelling after an answer, or answering after a
    /// cancel, changes nothing.
    /// </summary>
    public override void Cancel() => _answer.TrySetResult(default);

    /// <summary>Give the answer, once.</summary>
    protected void Complete(T value) => _answer.TrySetResult(value);
}

/// <summary>A question that is answered by filling in a form, with what could not be saved shown beside it.</summary>
public abstract partial class KhataFormDialog<T> : KhataDialog<T>
{
    /// <summary>What could not be saved, by field.</summary>
    public ErrorBag Errors { get; } = new();

    /// <summary>What could not be saved that belongs to the form as a whole, not to any one field.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; set; }
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>Is the staff member's answer being saved right now, so the box does not offer it twice.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle))]
    public partial bool IsSaving { get; set; }
    public bool IsIdle => !IsSaving;

    /// <summary>
    ///  Run the save. Whatever the backend says is wrong is shown here — and the box, and everything the shop had typed into it, is still there.
    /// </summary>
    public bool Save(Action work)
    {
        // Old errors are cleared first so that only what this attempt found is shown.
        Error = null;
        Errors.Clear();
        IsSaving = true;
        try
        {
            work();
            return true;
        }
        catch (Core.DomainException ex)
        {
            // An error tied to a field shows beside that field; one without a field goes to the
            // form-level message.
            if (ex.Field is { } field) Errors.Set(field, ex.Message);
            else Error = ex.Message;
            return false;
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
            return false;
        }
        catch (System.Data.Common.DbException ex)
        {
            // Every database error is worded as a reference still pointing at the record, whatever
            // its actual cause.
            Error = $"Nothing was changed: another record still refers to this one ({ex.Message}).";
            return false;
        }
        finally { IsSaving = false; }
    }

    /// <summary>Put the backend's exact answer up, without taking anything back off the screen.</summary>
    public void Show(Core.DomainException ex)
    {
        ArgumentNullException.ThrowIfNull(ex);
        if (ex.Field is { } field) Errors.Set(field, ex.Message);
        else Error = ex.Message;
    }
}
