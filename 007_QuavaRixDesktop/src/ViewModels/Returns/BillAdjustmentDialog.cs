using System.Windows.Input;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Adjustments;
using QuavaRix.Domain.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// Adjust Bill — a dated Debit Note (bill worth rises) or Credit Note (bill
/// worth falls) on a sold bill. The draft it raises is checked by
/// <see cref="BillAdjustmentRules.Refusal"/> as it is typed, so no refusal is
/// discovered on the save.
/// </summary>
public sealed partial class BillAdjustmentDialog : PosDialog<BillAdjustment>
{
    private readonly Func<BillAdjustmentDraft, BillAdjustment> _record;
    private readonly Func<string, string, BillAdjustment>? _cancel;

    public BillAdjustmentDialog(AdjustableBill bill,
                                Func<BillAdjustmentDraft, BillAdjustment> record,
                                Func<string, string, BillAdjustment>? cancel = null)
    {
        ArgumentNullException.ThrowIfNull(bill);
        Bill = bill;
        _record = record;
        _cancel = cancel;
        // The starting mode comes from the bill's figures, not from the cashier.
        _mode = BillAdjustmentRules.DefaultMode(bill.Figures);
        Lines = [.. bill.Bill.Items.Select(i => new AdjustLineRow(this, i))];
        // Each earlier row sees the full list of earlier notes, and the cancel flag depends only
        // on whether a cancel handler was supplied.
        Earlier = [.. bill.Earlier.Select(a => AdjustmentListRow.Of(a, bill.Earlier, cancel is not null))];
    }

    public AdjustableBill Bill { get; }

    public IReadOnlyList<AdjustLineRow> Lines { get; }

    public IReadOnlyList<AdjustmentListRow> Earlier { get; }

    public bool HasEarlier => Earlier.Count > 0;

    public override string Title => "Adjust Bill";

    public override string Subtitle =>
        IsWholesale
            ? $"Wholesale invoice {Bill.Bill.InvoiceNumber} · {PartyName} · billed " +
              $"{Fmt.Money(Bill.Bill.Total)}"
            : $"Invoice {Bill.Bill.InvoiceNumber} · {Bill.Bill.CustomerName ?? "Walk-in"} · billed " +
              $"{Fmt.Money(Bill.Bill.Total)}";

    /// <summary>
    /// A wholesale bill moves the shops' account, so each note is stamped
    /// retail/wholesale by the book being adjusted — decided from the bill,
    /// not the cashier, so a retail counter adjusting a wholesale row (or the
    /// other way round) still books the bill's own account.
    /// </summary>
    public bool IsWholesale => Bill.Bill.IsWholesale;

    /// <summary>
    /// An empty customer name counts as absent, the same as null.
    /// </summary>
    public string PartyName => Bill.Bill.CustomerName is { Length: > 0 } name
        ? name
        : IsWholesale ? "The shop" : "The customer";

    public override string Icon => "file-pen-line";

    public override string Tone => "warning";

    public override double Width => 760;

    public string WorthText => Fmt.Money(Bill.Figures.Worth);

    public string PaidText => Fmt.Money(Bill.Figures.Paid);

    // ------------------------------------------------------------- mode

    [ObservableProperty]
    private string _mode;

    partial void OnModeChanged(string value) => Recalculate();

    public bool IsKhata => Mode == "Khata";

    public bool IsCash => Mode == "Cash";

    /// <summary>The bill was made out to a customer, so there is a khata to adjust.</summary>
    public bool HasCustomer => Bill.Bill.CustomerId is not null;

    public bool KhataEnabled => HasCustomer;

    /// <summary>
    /// Cash is only offered while the draft lowers the bill: money can be handed back, never taken
    /// in through this dialog.
    /// </summary>
    public bool CashEnabled => Draft.Amount < 0;

    public string KhataSubtitle => HasCustomer
        ? $"{PartyName}'s khata goes up or down"
        : "A walk-in bill has no khata";

    public string CashSubtitle =>
        $"Hand the cash back today (paid on this bill: {PaidText})";

    [RelayCommand]
    public void SelectMode(string mode) => Mode =
        mode == "Cash" ? "Cash" : "Khata";

    [RelayCommand]
    public void SetExtraDirection(string direction) => ExtraDown = direction != "up";

    [ObservableProperty]
    private string _extraText = string.Empty;

    partial void OnExtraTextChanged(string value) => Recalculate();

    [ObservableProperty]
    private bool _extraDown = true;

    partial void OnExtraDownChanged(bool value) => Recalculate();

    [ObservableProperty]
    private string _reason = string.Empty;

    partial void OnReasonChanged(string value) => Recalculate();

    /// <summary>
    /// The amount typed for the whole bill, always positive; the down switch
    /// says which way it runs.
    /// </summary>
    public decimal ExtraAmount => Num.Parse(ExtraText) is { } e && e > 0
        ? ExtraDown ? -e : e
        : 0;

    /// <summary>
    /// A new draft is built on every read, and each readout below reads it again. Rows count only
    /// when IsChanged is set, so an untouched line adds nothing to the amount.
    /// </summary>
    public BillAdjustmentDraft Draft => new(
        Bill.Bill.Id,
        [.. Lines.Where(l => l.IsChanged).Select(l => l.ToLine())],
        ExtraAmount,
        Mode,
        Reason)
    {
        // Stamped from the bill being adjusted, never from the cashier's
        // counter: a retail desk adjusting a wholesale row must still raise
        // a wholesale note, and the other way round.
        Book = IsWholesale ? "wholesale" : "retail",
    };

    /// <summary>
    /// Zero is shown unsigned; any other amount is shown with its sign.
    /// </summary>
    public string TotalText => Draft.Amount == 0
        ? Fmt.Money(0m)
        : AdjustLineRow.Signed(Draft.Amount);

    /// <summary>
    /// Below zero the bill is worth less and the note is a Credit Note; above
    /// zero it is worth more and it is a Debit Note.
    /// </summary>
    public string SummaryHeading =>
        Draft.Amount < 0 ? "Credit Note — the bill goes down"
        : Draft.Amount > 0 ? "Debit Note — the bill goes up"
        : "Nothing changes yet";

    public string SummaryNote
    {
        get
        {
            decimal amount = Draft.Amount;
            if (amount == 0)
            {
                return "Change a rate, or enter an amount to take off or add to the whole bill.";
            }
            // The cash wording applies only to a lowered bill. In Cash mode with a raised bill,
            // the khata wording is shown.
            if (IsCash && amount < 0)
            {
                return $"Hand {Fmt.Money(-amount)} back to the customer today. " +
                       "Today's books show it as money out; the bill's own day stays as it was.";
            }
            return amount < 0
                ? $"{PartyName}'s khata goes down by {Fmt.Money(-amount)} today " +
                  "(below zero it is an advance)."
                : $"{PartyName}'s khata goes up by {Fmt.Money(amount)} today.";
        }
    }

    public string? Refusal => BillAdjustmentRules.Refusal(Draft, Bill.Figures);

    /// <summary>
    /// True while a save is in flight; Save shows its own label and is
    /// kept from a second press until it settles.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConfirmLabel), nameof(CanConfirm),
        nameof(CanConfirmCancel), nameof(CancelLabel))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand), nameof(ConfirmCancelCommand))]
    private bool _isSaving;

    /// <summary>
    /// Why the save failed, shown beside the button.
    /// </summary>
    [ObservableProperty]
    private string? _error;

    /// <summary>
    /// The earlier Debit/Credit Note picked for cancelling, held until the
    /// cancel is confirmed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCancelling), nameof(CancelTitle), nameof(CancelNote),
        nameof(CanConfirmCancel), nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCancelCommand), nameof(ConfirmCommand))]
    private AdjustmentListRow? _cancelling;

    /// <summary>
    /// Why the earlier note is cancelled; needed before the cancel can be
    /// confirmed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirmCancel))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCancelCommand))]
    private string _cancelReason = string.Empty;

    public bool IsCancelling => Cancelling is not null;

    public string CancelTitle => Cancelling is { } c ? $"Cancel {c.Number}?" : string.Empty;

    /// <summary>
    /// The reversing note runs against the one it cancels: cancelling a Credit Note of -200 saves a
    /// Debit Note of +200, and the other way round.
    /// </summary>
    public string CancelNote => Cancelling is not { } c
        ? string.Empty
        : $"A {(c.Adjustment.IsReduction ? "Debit" : "Credit")} Note of " +
          $"{AdjustLineRow.Signed(-c.Adjustment.Amount)} is saved today and printed. " +
          $"It puts {PartyName}'s khata and this bill back as they were before {c.Number}; " +
          "both notes stay on the bill.";

    public bool CanConfirmCancel => IsCancelling && !IsSaving && !string.IsNullOrWhiteSpace(CancelReason);

    public string CancelLabel => IsSaving ? "Cancelling…" : "Cancel Note";

    [RelayCommand]
    public void BeginCancel(AdjustmentListRow row)
    {
        // A row that does not offer cancelling is ignored even if the command is invoked. Rows
        // offer it only when a cancel handler was given.
        if (row is null || !row.ShowsCancel)
        {
            return;
        }
        // Each cancel starts from a blank reason and no error left from an earlier attempt.
        Error = null;
        CancelReason = string.Empty;
        Cancelling = row;
    }

    [RelayCommand]
    public void KeepNote()
    {
        // Leaving the cancel also clears its reason, so a later cancel cannot inherit it.
        Cancelling = null;
        CancelReason = string.Empty;
        Error = null;
    }

    [RelayCommand(CanExecute = nameof(CanConfirmCancel))]
    public void ConfirmCancel()
    {
        // IsSaving is checked again because Ctrl+Enter and direct calls go around the command's
        // CanExecute. Cancelling stays set after a failure so the cashier can retry with the same
        // reason.
        if (Cancelling is not { } row || _cancel is null || IsSaving)
        {
            return;
        }
        Error = null;
        IsSaving = true;
        try
        {
            // A DomainException is shown beside the button and the dialog stays open. Any other
            // exception is not caught here and reaches the caller.
            Complete(_cancel(row.Adjustment.Uuid, CancelReason));
        }
        catch (QuavaRix.Core.DomainException ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    public string Hint => "A note dated today · Ctrl+Enter: Save · Esc: close";

    /// <summary>
    /// Cash mode falls back to Khata once the bill no longer goes down;
    /// otherwise the readout is refreshed.
    /// </summary>
    internal void Recalculate()
    {
        // Once the draft stops lowering the bill, Cash mode is switched to Khata. The early return
        // relies on the Mode change calling Recalculate again, which then raises the
        // notifications. Without a customer the mode stays Cash, because Khata would not be
        // allowed either.
        if (IsCash && !CashEnabled && HasCustomer)
        {
            Mode = "Khata";
            return;
        }
        // Any edit clears a stale save error before the readouts are refreshed.
        Error = null;
        foreach (string name in new[]
        {
            nameof(TotalText), nameof(SummaryHeading), nameof(SummaryNote), nameof(CanConfirm),
            nameof(CashEnabled), nameof(IsCash), nameof(IsKhata), nameof(Refusal), nameof(ShownRefusal),
        })
        {
            OnPropertyChanged(name);
        }
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The refusal worth writing in red: only once an amount is set, and the
    /// missing-reason refusal only once something is typed in the reason.
    /// </summary>
    public string? ShownRefusal
    {
        get
        {
            string? refusal = Refusal;
            // The exact refusal text is matched here, so any change to the missing-reason wording
            // in BillAdjustmentRules must be made in both places, or the refusal will show before
            // anything is typed.
            return refusal is not null && Draft.Amount != 0
                && (refusal != "Write why the bill is adjusted (it is printed and kept in the audit)." || Reason.Length > 0)
                    ? refusal
                    : null;
        }
    }

    /// <summary>
    /// While a cancel is open, Save is blocked, so the two notes can never be raised from one
    /// confirm.
    /// </summary>
    public bool CanConfirm => !IsSaving && !IsCancelling && Refusal is null;

    public string ConfirmLabel => IsSaving ? "Saving…" : "Save Adjustment";

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    public void Confirm()
    {
        // Save may arrive from HandleKey as well as the command, so a second press while one is in
        // flight is ignored here.
        if (IsSaving)
        {
            return;
        }
        Error = null;
        IsSaving = true;
        try
        {
            // The draft is rebuilt at the moment of saving, so it matches what the readout showed
            // last.
            Complete(_record(Draft));
        }
        catch (QuavaRix.Core.DomainException ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// The one shortcut the dialogue owns: Ctrl+Enter saves, or confirms a
    /// cancel in progress.
    /// </summary>
    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Only Ctrl+Enter is handled. It is reported handled even when nothing can be confirmed,
        // so the key does not fall through to another action.
        if (key == Key.Enter && modifiers == ModifierKeys.Control)
        {
            // While a cancel is open, Ctrl+Enter never saves the adjustment, even if the draft
            // would pass.
            if (IsCancelling)
            {
                if (CanConfirmCancel)
                {
                    ConfirmCancel();
                }
            }
            else if (CanConfirm)
            {
                Confirm();
            }
            return true;
        }
        return false;
    }
}
