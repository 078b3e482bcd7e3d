/*
 * Lists a purchase's returns and lets each one be cancelled through a host-supplied async
 * function. Rows come from the load function at construction and again after every successful
 * cancel. Closing or dismissing completes with whether any cancel succeeded.
 */
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Purchases;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// One row of <see cref="ReturnsListDialog"/>: the return's identity and value.
/// </summary>
public sealed record ReturnRow(PurchaseReturn Return)
{
    public string Number => Return.ReturnNumber;

    /// <summary>
    /// ReturnDate is stored as text. When it does not parse, the raw string is shown unchanged.
    /// </summary>
    public string DateText => LegacyDates.TryParse(Return.ReturnDate) is { } d
        ? Fmt.Date(d)
        : Return.ReturnDate;

    public string Details => DartText.IsBlank(Return.Reason) ? "Returned to supplier" : Return.Reason;

    public string TotalText => Fmt.Money(Return.Total);
}

/// <summary>
/// The purchase's return history, with each return cancellable and the list
/// refreshing after each cancel.
/// </summary>
public sealed partial class ReturnsListDialog : PageDialog<bool>
{
    private readonly Func<IReadOnlyList<PurchaseReturn>> _load;
    private readonly Func<PurchaseReturn, Task<bool>> _cancel;
    /// <summary>
    /// Set once any cancel succeeds and never cleared. It becomes the dialog result.
    /// </summary>
    private bool _changed;

    [ObservableProperty]
    private IReadOnlyList<ReturnRow> _rows = Array.Empty<ReturnRow>();

    public ReturnsListDialog(
        Purchase purchase,
        Func<IReadOnlyList<PurchaseReturn>> load,
        Func<PurchaseReturn, Task<bool>> cancel)
    {
        Purchase = purchase;
        _load = load;
        _cancel = cancel;
        Reload();
    }

    public Purchase Purchase { get; }

    public override string Title => "Returns";

    public override string Subtitle => "Purchase " + Purchase.InvoiceNumber;

    public override string Icon => "undo-2";

    public override string Tone => "warning";

    public override double Width => 560;

    /// <summary>
    /// Computed from Rows, so Reload raises it by hand.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0;

    public string EmptyText => "No returns recorded against this record";

    /// <summary>
    /// Dismissal reports the same flag as Close, so a cancel made before dismissing is not lost.
    /// </summary>
    public override void Cancel() => Complete(_changed);

    [RelayCommand]
    private void Close() => Complete(_changed);

    [RelayCommand]
    private async Task CancelReturn(ReturnRow? row)
    {
        // Ignores a missing row and any second cancel while one is still running.
        if (row is null || IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            if (await _cancel(row.Return))
            {
                // Only a true result from the host marks a change and reloads the list.
                _changed = true;
                Reload();
            }
        }
        finally
        {
            // The busy flag is reset even when the cancel function throws.
            IsBusy = false;
        }
    }

    private void Reload()
    {
        Rows = _load().Select(r => new ReturnRow(r)).ToList();
        OnPropertyChanged(nameof(IsEmpty));
    }
}
