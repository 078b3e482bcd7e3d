using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Returns;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// The returns already recorded against a bill, each of which can be cancelled.
/// One dialog serves every transaction screen; its rows are the shared <see cref="ReturnsListRow"/>.
/// </summary>
public sealed partial class ReturnsListDialog : PosDialog<bool>
{
    /// <summary>
    /// Called on every reload, so the list always reflects the store after a cancel rather than a
    /// cached copy.
    /// </summary>
    private readonly Func<IReadOnlyList<ReturnsListRow>> _load;

    public ReturnsListDialog(string invoiceNumber, Func<IReadOnlyList<ReturnsListRow>> load)
    {
        InvoiceNumber = invoiceNumber;
        _load = load;
        // Loads in the constructor, so a failure shows as Error text in the dialog instead of
        // throwing out of construction.
        Reload();
    }

    public string InvoiceNumber { get; }

    /// <summary>Set after a row has been cancelled; the dialog completes with this value.</summary>
    public bool Changed { get; set; }
    public event EventHandler<ReturnsListItem>? CancelRequested;

    public override string Title => "Returns";
    public override string Subtitle => ReturnService.ParentLabel(InvoiceNumber);
    public override string Icon => "undo-2";
    public override string Tone => "warning";
    public override double Width => 580;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string? _error;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>The bill's recorded returns.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IReadOnlyList<ReturnsListItem> _rows = [];

    public string EmptyText => "No returns recorded against this record";
    /// <summary>
    /// A failed load leaves Rows empty too; checking Error keeps the empty message from showing
    /// over the error.
    /// </summary>
    public bool IsEmpty => Error is null && Rows.Count == 0;

    public void Reload()
    {
        try
        {
            Error = null;
            // Error is cleared first so a successful retry after a failed load drops the old
            // message.
            Rows = _load().Select(r => new ReturnsListItem(r)).ToList();
        }
        catch (Exception ex) when (ex is DomainException or InvalidOperationException or SqliteException)
        {
            Rows = [];
            Error = $"Could not load the returns: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CancelReturn(ReturnsListItem item)
    {
        // The dialog only raises the request; the owner confirms, cancels and reloads. Ignored
        // while busy so one return is not cancelled twice.
        if (item is not null && !IsBusy) CancelRequested?.Invoke(this, item);
    }

    /// <summary>
    /// Completes with Changed so the caller knows to refresh even when the operator just closes.
    /// </summary>
    [RelayCommand]
    private void Close() => Complete(Changed);

    /// <summary>Esc / the modal's X — closing is not cancelling a return.</summary>
    public override void Cancel() => Complete(Changed);
}
