/*
 * A search picker for suppliers. The constructor loads results for an empty query, and each change
 * to Query reruns the given load function, rebuilding Rows as SupplierOption items numbered by
 * position. Each reload clears or sets Error, raises IsEmpty, and highlights the first row, or
 * none (-1) when nothing came back. HandleKey moves the highlight with Up/Down through
 * PageDialog.Move, and Enter completes the dialog with the highlighted supplier. Any modifier key
 * leaves the key unhandled.
 */
using System.Windows.Input;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Purchases;

/// <summary>
/// Pick a supplier by search.
/// 
/// This is a search list, not a scan box: type to search, Up/Down to move, Enter to pick.
/// </summary>
public sealed partial class SupplierPickerDialog : PageDialog<Supplier>
{
    /// <summary>
    /// Called with the current search text; an InvalidOperationException from it becomes Error and
    /// an empty list instead of escaping.
    /// </summary>
    private readonly Func<string, IReadOnlyList<Supplier>> _load;
    private int _highlight;

    public SupplierPickerDialog(Func<string, IReadOnlyList<Supplier>> load)
    {
        _load = load;
        Reload(string.Empty);
    }

    public override string   Title => "Select Supplier";
    public override string   Icon  => "truck";
    public override double   Width => 480;
    /// <summary>
    /// Computed from Rows, so Reload raises its change notice by hand after replacing Rows.
    /// </summary>
    public          bool     IsEmpty => Rows.Count == 0;
    public          string   EmptyText => "No suppliers found";
    public          string   Hint  => "↑ ↓ to move  ·  Enter to pick  ·  Esc to close";

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<SupplierOption> _rows = Array.Empty<SupplierOption>();

    [RelayCommand]
    public void Pick(SupplierOption row)
    {
        if (row is not null)
        {
            Complete(row.Supplier);
        }
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (modifiers != ModifierKeys.None)
        {
            return false;
        }

        if (key is Key.Down or Key.Up)
        {
            Highlight(PageDialog.Move(_highlight, Rows.Count, key));
            return true;
        }

        // The bounds check makes Enter do nothing when the list is empty and the highlight is -1.
        if (key == Key.Enter && _highlight >= 0 && _highlight < Rows.Count)
        {
            Pick(Rows[_highlight]);
            return true;
        }

        return false;
    }

    private void Reload(string query)
    {
        try
        {
            Error = null;
            // Each row's Index is its position in this result, which Highlight compares with
            // _highlight.
            Rows  = _load(query).Select((supplier, index) => new SupplierOption(supplier, index)).ToList();
        }
        catch (InvalidOperationException ex)
        {
            Error = ex.Message;
            Rows  = Array.Empty<SupplierOption>();
        }

        OnPropertyChanged(nameof(IsEmpty));
        Highlight(Rows.Count > 0 ? 0 : -1);
    }

    private void Highlight(int index)
    {
        _highlight = index;

        foreach (SupplierOption row in Rows)
        {
            row.IsHighlighted = row.Index == index;
        }
    }

    /// <summary>
    /// The toolkit calls this when Query's setter stores a new value, so every edit of the search
    /// text reloads the list.
    /// </summary>
    partial void OnQueryChanged(string value) => Reload(value);
}

/// <summary>One supplier row in the picker.</summary>
public sealed partial class SupplierOption(Supplier supplier, int index) : ObservableObject
{
    public Supplier Supplier { get; } = supplier;
    public int      Index    { get; } = index;

    /// <summary>
    /// An empty company name shows "?"; otherwise "acme" gives "A".
    /// </summary>
    public string Initial => Supplier.CompanyName.Length > 0
        ? char.ToUpperInvariant(Supplier.CompanyName[0]).ToString()
        : "?";

    public string  Name        => Supplier.CompanyName;
    public string? Phone       => Supplier.Phone;
    /// <summary>
    /// A zero or negative balance yields null, so no balance text is shown.
    /// </summary>
    public string? BalanceText => Supplier.Balance > 0 ? $"Balance: {Rs.Tight(Supplier.Balance)}" : null;

    [ObservableProperty]
    private bool _isHighlighted;
}
