/*
 * Loads parked sales through the injected delegate and wraps each one in a row that keeps its list
 * position and a timestamp shared by the whole load. The dialog tracks one highlighted row by
 * index, and key handling moves that index. Enter resumes the highlighted bill by completing the
 * dialog with it, and Delete raises DiscardRequested without closing the dialog. Reload is public,
 * so the list can be refreshed, and it keeps the highlight inside the new list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Domain.Sales;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// One row of the held-bills list. The age is measured from the moment the
/// list was loaded.
/// </summary>
public sealed partial class HeldBillRow : ObservableObject
{
    /// <summary>
    /// Fixed when the row is built, so ages stay frozen until the list is reloaded.
    /// </summary>
    private readonly DateTime _now;

    public HeldBillRow(ParkedSale bill, DateTime now, int index)
    {
        _now = now;
        Bill = bill;
        // Position in the loaded list, which Highlight compares with the dialog's highlight index.
        Index = index;
    }

    public ParkedSale Bill { get; }
    public int Index { get; }

    public string Name => Bill.DisplayName;
    public string SaleType => Bill.SaleType;
    /// <summary>
    /// Any sale type other than "Cash" or "Partial", including unexpected text, gets "warning".
    /// </summary>
    public string TypeTone => Bill.SaleType switch
    {
        "Cash" => "success",
        "Partial" => "info",
        _ => "warning",
    };

    public bool IsReadable => Bill.IsReadable;

    /// <summary>
    /// An ItemCount of 1 gives "1 item", while 0 or 3 give "0 items" and "3 items".
    /// </summary>
    public string Summary =>
        $"{Bill.ItemCount} item{(Bill.ItemCount == 1 ? "" : "s")}  ·  {Fmt.Money(Bill.Total)}  ·  {Bill.AgeLabel(_now)}";

    [ObservableProperty]
    private bool _isHighlighted;
}

/// <summary>
/// The bills that have been put aside. Resume hands the bill back for
/// editing (<see cref="PosDialog{T}"/> returns the chosen bill); a discard
/// is raised as an event for the caller to handle.
/// </summary>
public sealed partial class HeldBillsDialog : PosDialog<ParkedSale>
{
    private readonly Func<IReadOnlyList<ParkedSale>> _load;
    private readonly Func<DateTime> _now;
    /// <summary>
    /// A value of -1 means no row is highlighted; the value survives reloads and is clamped there.
    /// </summary>
    private int _highlight = -1;

    [ObservableProperty]
    private IReadOnlyList<HeldBillRow> _rows = Array.Empty<HeldBillRow>();

    [ObservableProperty]
    private string? _error;

    public HeldBillsDialog(Func<IReadOnlyList<ParkedSale>> load, Func<DateTime> now)
    {
        _load = load;
        _now = now;
        Reload();
    }

    /// <summary>The user chose to discard a bill.</summary>
    public event EventHandler<ParkedSale>? DiscardRequested;

    public override string Title => "Held bills";
    public override string Icon => "list-checks";
    public override string Tone => "info";
    public override double Width => 580;

    /// <summary>
    /// A load error takes precedence: a failed load leaves no rows but IsEmpty stays false.
    /// </summary>
    public bool IsEmpty => Error is null && Rows.Count == 0;

    public string Hint => "↑ ↓ to move  ·  Enter to resume  ·  Delete to discard  ·  Esc to close";

    public void Reload()
    {
        try
        {
            Error = null;
            // One clock reading is shared by every row in this load.
            var now = _now();
            Rows = _load()
                .Select((b, i) => new HeldBillRow(b, now, i))
                .ToList();
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            // Only SQLite and InvalidOperation failures are turned into Error; any other exception
            // leaves Reload, and also the constructor.
            Rows = Array.Empty<HeldBillRow>();
            Error = "Could not load held bills: " + ex.Message;
        }
        // With 3 rows, a highlight of 5 clamps to 2 and the initial -1 becomes 0; with no rows the
        // highlight is -1.
        Highlight(Rows.Count > 0 ? Math.Clamp(_highlight, 0, Rows.Count - 1) : -1);
        // IsEmpty is computed, so the generated Rows and Error setters do not notify it.
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    public void Resume(HeldBillRow? row)
    {
        // A null or unreadable row is ignored, and the dialog stays open.
        if (row is { IsReadable: true })
            Complete(row.Bill);
    }

    [RelayCommand]
    public void Discard(HeldBillRow? row)
    {
        if (row is not null)
            DiscardRequested?.Invoke(this, row.Bill);
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Only plain keys are handled here.
        if (modifiers != ModifierKeys.None)
            return false;

        // This is null when nothing is highlighted; Resume and Discard both ignore null.
        var row = _highlight >= 0 && _highlight < Rows.Count ? Rows[_highlight] : null;

        switch (key)
        {
            case Key.Up or Key.Down:
                Highlight(PosDialog.Move(_highlight, Rows.Count, key));
                return true;
            case Key.Enter:
                // Enter is reported as handled even when no bill could be resumed.
                Resume(row);
                return true;
            case Key.Delete:
                Discard(row);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Every row's flag is rewritten, so at most one row is highlighted and -1 clears them all.
    /// </summary>
    private void Highlight(int index)
    {
        _highlight = index;
        foreach (var row in Rows)
            row.IsHighlighted = row.Index == index;
    }
}
