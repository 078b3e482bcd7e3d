/*
 * Shows one supplier's statement and lets the user cancel notes from it or print it. The
 * constructor stores four delegates and loads at once. Reload asks `_load` for the statement, asks
 * `_notes` for a set of ids, and flags each row whose entry's reference id is in that set. It then
 * raises change notifications for every derived display property. A successful note cancel sets
 * `_changed` and reloads, and both ways of closing (Cancel and Close) complete the dialog with
 * that flag.
 */
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Purchases;
using QuavaRix.Domain.Ledger;
using QuavaRix.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace QuavaRix.Desktop.ViewModels.Suppliers;

/// <summary>
/// One supplier's statement. The close result says whether anything
/// changed, such as a note that was cancelled here.
/// </summary>
public sealed partial class SupplierLedgerDialog : PageDialog<bool>
{
    private readonly Func<SupplierStatement?> _load;
    private readonly Func<SupplierStatement, IReadOnlySet<long>> _notes;
    private readonly Func<LedgerRowItem, Task<bool>> _cancelNote;
    private readonly Func<SupplierStatement, Task> _printPdf;
    /// <summary>
    /// Set only after a successful cancel and never cleared, so one success makes the dialog return
    /// true even if later cancels fail.
    /// </summary>
    private bool _changed;

    public SupplierLedgerDialog(
        string name,
        Func<SupplierStatement?> load,
        Func<SupplierStatement, IReadOnlySet<long>> notes,
        Func<LedgerRowItem, Task<bool>> cancelNote,
        Func<SupplierStatement, Task> printPdf)
    {
        Name = name;
        _load = load;
        _notes = notes;
        _cancelNote = cancelNote;
        _printPdf = printPdf;
        // Loading here means the display properties are filled before the view binds. A load
        // failure leaves Statement null and sets Error instead of throwing out of the constructor.
        Reload();
    }

    public string Name { get; }

    public override string Title => "Ledger — " + Name;

    /// <summary>
    /// Joins only the non-blank parts. With the contact person blank, it reads "phone  |  city".
    /// </summary>
    public override string? Subtitle => Statement is not { } statement ? null : string.Join("  |  ",
        new[] { statement.Supplier.ContactPerson, statement.Supplier.Phone, statement.Supplier.City }
            .Where(p => !DartText.IsBlank(p)));

    public override string Icon => "book-open";
    public override double Width => 720;

    [ObservableProperty] private SupplierStatement? _statement;

    [ObservableProperty]
    private IReadOnlyList<LedgerRowItem> _rows = Array.Empty<LedgerRowItem>();

    public string BalancePill
    {
        get
        {
            var balance = Statement?.Supplier.Balance ?? 0m;
            var advance = balance < 0 ? -balance : 0m;
            // A negative balance is shown as an advance. For example, -250 gives "250 advance". A
            // negative amount of 0.01 or less in size is not treated as an advance and is
            // formatted as the raw signed balance.
            return advance > 0.01m
                ? Fmt.Money(advance) + " advance"
                : Fmt.Money(balance);
        }
    }

    public string PurchasedText => Fmt.Money(Statement?.Totals.Business ?? 0m);
    public string PaidText => Fmt.Money(Statement?.Totals.Paid ?? 0m);

    /// <summary>
    /// Only when the statement carries sale totals.
    /// </summary>
    public bool ShowsSold => Statement?.SaleTotals is not null;
    public string SoldText => Fmt.Money(Statement?.SaleTotals?.Sold ?? 0m);

    public string PayableLabel => Statement?.PayableLabel ?? "Payable";
    /// <summary>
    /// The sign of Payable is dropped here. PayableTone carries it instead, with negative shown as
    /// danger and anything else as warning.
    /// </summary>
    public string PayableText => Fmt.Money(Math.Abs(Statement?.Payable ?? 0m));
    public string PayableTone => (Statement?.Payable ?? 0m) < 0 ? "danger" : "warning";
    public string ConsignmentsText => $"{Statement?.Totals.Consignments ?? 0} consignments";
    public bool IsEmpty => Rows.Count == 0;

    public override void Cancel() => Complete(_changed);

    [RelayCommand]
    public Task PrintPdf()
    {
        var statement = Statement;
        return statement is null ? Task.CompletedTask : _printPdf(statement);
    }

    [RelayCommand]
    private void Close() => Complete(_changed);

    /// <summary>
    /// Cancel a note from the statement. Reloads so the row's
    /// new state appears at once.
    /// </summary>
    [RelayCommand]
    private async Task CancelNote(LedgerRowItem? row)
    {
        // A null row is ignored, and the IsBusy check stops a second cancel from starting while
        // one is still awaited.
        if (row is null || IsBusy) return;
        IsBusy = true;
        try
        {
            if (await _cancelNote(row))
            {
                _changed = true;
                // The statement is reloaded only when the cancel reports success. Otherwise the
                // rows stay as they were.
                Reload();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Reload()
    {
        try
        {
            Statement = _load();
            // With no statement the set is empty, so no row is flagged.
            var notes = Statement is { } s ? _notes(s) : new HashSet<long>();
            Rows = Statement?.Lines.Select(l => new LedgerRowItem(l,
                    l.Entry.ReferenceId is { } ref_ && notes.Contains(ref_))).ToList()
                   ?? new List<LedgerRowItem>();
        }
        catch (InvalidOperationException e)
        {
            // Only InvalidOperationException is caught, which is what the backend throws when no
            // database is open. Because the assignment never happens, Statement and Rows keep
            // their previous values.
            Error = e.Message;
        }

        // These properties are computed and not observable, so they must be raised by hand. A new
        // derived property also has to be added to this list.
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(BalancePill));
        OnPropertyChanged(nameof(PurchasedText));
        OnPropertyChanged(nameof(PaidText));
        OnPropertyChanged(nameof(ShowsSold));
        OnPropertyChanged(nameof(SoldText));
        OnPropertyChanged(nameof(PayableLabel));
        OnPropertyChanged(nameof(PayableText));
        OnPropertyChanged(nameof(PayableTone));
        OnPropertyChanged(nameof(ConsignmentsText));
        OnPropertyChanged(nameof(IsEmpty));
    }
}
