using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Domain.OpenReturns;
using QuavaRix.Desktop.ViewModels.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// The returns-without-bill list + cancel-a-return dialog ([SC-075]) — one class for all three
/// hosts (Retail Sale, Wholesale Bill, the Returns tab): the same dialog, the same cancel
/// call, only the heading differs by host. A warning-toned <see cref="PosDialog{T}"/>:
/// rows each offering Cancel where the host allows it, and a Reprint on every row.
/// <see cref="Changed"/> records that a return was cancelled, so the host refreshes.
/// </summary>
public sealed partial class OpenReturnsListDialog : PosDialog<bool>
{
    private readonly Func<IReadOnlyList<OpenReturn>> _load;
    private readonly bool _mayCancel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private IReadOnlyList<OpenReturnListItem> _rows = Array.Empty<OpenReturnListItem>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private string? _error;

    /// <summary>True while a cancel or a reprint is running — the rows' own buttons bind the
    /// same flag per row; the dialog keeps it for the list-level guard.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <param name="load">The host's own read of the open-returns feed ([CROSS-124]).</param>
    /// <param name="mayCancel">False on hosts that offer reprint alone, never cancellation.</param>
    public OpenReturnsListDialog(
        Func<IReadOnlyList<OpenReturn>> load, bool mayCancel, bool wholesale = false)
    {
        _load = load;
        _mayCancel = mayCancel;
        IsWholesale = wholesale;
        // Loads at once, so the dialog opens already filled or already showing the error.
        Reload();
    }

    /// <summary>True on the Wholesale Bill host: the heading then names the wholesale feed.</summary>
    public bool IsWholesale { get; }

    /// <summary>True once a return was cancelled — the host refreshes with it.</summary>
    public bool Changed { get; set; }

    public override string Title =>
        IsWholesale ? "Wholesale returns without bill" : "Returns without bill";

    public override string Subtitle => "The newest first · each dated the day it was made";

    public override string Icon => "undo-2";

    public override string Tone => "warning";

    public override double Width => 680;

    /// <summary>True when nothing is open — and not because the read failed (the banner says so).</summary>
    public bool IsEmpty => Error is null && Rows.Count == 0;

    public string EmptyText => IsWholesale
        ? "No wholesale returns without a bill yet"
        : "No returns without a bill yet";

    /// <summary>Re-reads the host's feed.</summary>
    public void Reload()
    {
        try
        {
            Error = null;
            // Error is cleared before the read so a successful reload drops an earlier failure
            // banner; IsEmpty is raised by both setters.
            Rows = _load().Select(r => new OpenReturnListItem(r, _mayCancel)).ToList();
        }
        catch (Exception ex) when (
            ex is DomainException or InvalidOperationException or SqliteException)
        {
            // Rows are emptied on failure so a stale list never sits under the error banner, and
            // IsEmpty stays false because Error is set.
            Rows = Array.Empty<OpenReturnListItem>();
            Error = "Could not load the returns: " + ex.Message;
        }
    }

    /// <summary>Raised when a row's Cancel fires — the host reads what the dialog would
    /// cancel and records it ([CROSS-119]).</summary>
    public event EventHandler<OpenReturnListItem>? CancelRequested;

    /// <summary>Raised when a row's Reprint fires — the host rebuilds the receipt from its
    /// own print view ([CROSS-121]).</summary>
    public event EventHandler<OpenReturnListItem>? ReprintRequested;

    [RelayCommand]
    private void CancelReturn(OpenReturnListItem? item)
    {
        // Cancel is refused on rows without permission and while any cancel or reprint runs,
        // keeping at most one cancellation in flight.
        if (item is not null && item.ShowsCancel && !IsBusy)
        {
            CancelRequested?.Invoke(this, item);
        }
    }

    [RelayCommand]
    private void Reprint(OpenReturnListItem? item)
    {
        // Reprint ignores the busy flag; only a null item is skipped.
        if (item is not null)
        {
            ReprintRequested?.Invoke(this, item);
        }
    }

    [RelayCommand]
    private void Close() => Complete(Changed);

    /// <summary>
    /// Esc closes the same way as the Close button, never discarding the cancelled flag.
    /// </summary>
    public override void Cancel() => Complete(Changed);
}
