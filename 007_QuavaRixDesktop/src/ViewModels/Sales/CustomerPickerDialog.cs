/*
 * Lets the user search customers as they type and pick one, completing the dialog with that
 * Customer. Each Query edit starts a delayed search tagged with a sequence number, and only the
 * search whose number is still current calls Load. Load fills Rows from the backend, or sets Error
 * on failure, and then highlights the first row. Arrow keys and Enter then move through and pick
 * from that same highlight index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>The find-as-you-type customer picker; at most one row is
/// highlighted at a time.</summary>
public sealed partial class CustomerPickerDialog : PosDialog<Customer>
{
    private readonly PosBackend _backend;

    /// <summary>Why the picker is open; may be null.</summary>
    public string? Reason { get; }

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty] private IReadOnlyList<PosCustomerRow> _rows = Array.Empty<PosCustomerRow>();
    [ObservableProperty] private string? _error;

    /// <summary>Raised to ask for a new customer, carrying the current
    /// search text.</summary>
    public event EventHandler<string?>? NewCustomerRequested;

    public override string Title => "Select Customer";
    public override string Icon => "users";
    public override double Width => 540;

    /// <summary>
    /// An all-whitespace query counts as empty, so the headings and labels switch to their
    /// recent-customer wording.
    /// </summary>
    public bool IsRecent => Query.Trim().Length == 0;
    public string ListHeading => IsRecent ? "RECENT CUSTOMERS" : $"{Rows.Count} found";
    public bool IsEmpty => Error is null && Rows.Count == 0;
    public string EmptyTitle => IsRecent ? "No customers yet" : "No customer matches “" + Query.Trim() + "”";
    public string AddLabel => IsRecent ? "Add New Customer" : "Add “" + Query.Trim() + "”";

    /// <summary>
    /// A value of -1 means no row is highlighted; otherwise it indexes Rows, and Load resets it
    /// whenever Rows is replaced.
    /// </summary>
    private int _highlight = -1;
    /// <summary>
    /// Bumped on every query change, and a delayed search loads only if its captured number still
    /// matches; typing "a" then "b" quickly makes search 1 stale, so only search 2 loads.
    /// </summary>
    private int _sequence;

    public CustomerPickerDialog(PosBackend backend, string? reason = null)
    {
        _backend = backend;
        Reason = reason;
        // Fills the list at once with the empty query, because construction does not go through
        // the debounce.
        Load(string.Empty);
    }

    public string Hint => "↑ ↓ to move  ·  Enter to select  ·  Ctrl+N new customer  ·  Esc to close";

    /// <summary>Debounce: only the latest input searches, after a short
    /// pause.</summary>
    partial void OnQueryChanged(string value)
    {
        int mine = ++_sequence;
        _ = QueryAfterDebounceAsync(value, mine);
    }

    private async Task QueryAfterDebounceAsync(string value, int sequence)
    {
        await Task.Delay(180);
        // Also skips the load once the dialog has completed, so a late search does not refill a
        // finished picker.
        if (sequence != _sequence || IsDone) return;
        Load(value);
    }

    public void Load(string query)
    {
        try
        {
            Error = null;
            // Each row carries its position in the result, which Highlight matches against.
            Rows = _backend.SearchCustomers(query)
                .Select((c, i) => new PosCustomerRow(c, i)).ToList();
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            Rows = Array.Empty<PosCustomerRow>();
            Error = "Could not load customers. " + ex.Message;
        }
        Highlight(Rows.Count > 0 ? 0 : -1);
        // These properties are computed from Query and Rows and get no generated notification, so
        // the view is told to re-read them after every load.
        OnPropertyChanged(nameof(IsRecent));
        OnPropertyChanged(nameof(ListHeading));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(AddLabel));
    }

    [RelayCommand] private void Retry() => Load(Query);

    [RelayCommand]
    public void Pick(PosCustomerRow? row)
    {
        if (row is not null) Complete(row.Customer);
    }

    [RelayCommand]
    public void NewCustomer() => NewCustomerRequested?.Invoke(this, Query.Trim());

    /// <summary>
    /// Loads at once instead of waiting for the debounce that the Query change may start.
    /// </summary>
    [RelayCommand] private void ClearQuery() { Query = string.Empty; Load(string.Empty); }

    public override bool HandleKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers, bool inText)
    {
        if (key == System.Windows.Input.Key.N
            && modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            NewCustomer();
            return true;
        }
        // Any other modifier combination is left for other handlers, so Shift+Down is not taken as
        // a move.
        if (modifiers != System.Windows.Input.ModifierKeys.None) return false;

        if (key is System.Windows.Input.Key.Down or System.Windows.Input.Key.Up)
        {
            Highlight(PosDialog.Move(_highlight, Rows.Count, key));
            return true;
        }
        if (key == System.Windows.Input.Key.Enter)
        {
            // Enter is consumed even when nothing is highlighted, such as on an empty list.
            if (_highlight >= 0 && _highlight < Rows.Count) Pick(Rows[_highlight]);
            return true;
        }
        return false;
    }

    private void Highlight(int index)
    {
        _highlight = index;
        // Indexes are unique within Rows, so at most one row is flagged; passing -1 clears them
        // all.
        foreach (var row in Rows) row.IsHighlighted = row.Index == index;
    }
}
