/*
 * Lets the user pick one customer from a fixed list by typing part of a name, then completes the
 * dialog with that Customer. Each change to Query reruns Filter, which rebuilds Rows and puts the
 * highlight back on the first row. HandleKey and Pick then act on that current Rows list.
 */
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Parties;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

public sealed partial class ConvertCustomerDialog : PosDialog<Customer>
{
    private readonly IReadOnlyList<Customer> _customers;

    private int _highlight = -1;

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<ConvertCustomerRow> _rows = Array.Empty<ConvertCustomerRow>();

    public ConvertCustomerDialog(IReadOnlyList<Customer> customers)
    {
        _customers = customers;
        // Runs once with an empty query, which matches every name, so all customers are listed
        // before anything is typed.
        Filter();
    }

    public override string Title => "Which customer is this shop?";
    public override string Icon => "user-check";
    public override double Width => 480;

    public bool IsEmpty => Rows.Count == 0;

    public string Hint => "↑ ↓ to move  ·  Enter to select  ·  Esc to close";

    partial void OnQueryChanged(string value) => Filter();

    private void Filter()
    {
        var q = Query.Trim().ToLowerInvariant();
        // Index is taken after Where, so it is the position in the filtered list. With Ann, Bob
        // and Anna and the query "an", Ann gets 0 and Anna 1, which is what makes Rows[_highlight]
        // the highlighted row.
        Rows = _customers.Where(c => q.Length == 0 || c.Name.ToLowerInvariant().Contains(q, StringComparison.Ordinal))
                         .Select((c, i) => new ConvertCustomerRow(c, i))
                         .ToList();
        _highlight = Rows.Count > 0 ? 0 : -1;
        foreach (var r in Rows) r.IsHighlighted = r.Index == _highlight;
        // IsEmpty is computed from Rows, so its change has to be raised by hand.
        OnPropertyChanged(nameof(IsEmpty));
    }

    [RelayCommand]
    public void Pick(ConvertCustomerRow? row)
    {
        if (row != null) Complete(row.Customer);
    }

    /// <summary>
    /// inText is not consulted, so the arrows and Enter work while the user is still typing the
    /// search.
    /// </summary>
    public override bool HandleKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers, bool inText)
    {
        if (modifiers != System.Windows.Input.ModifierKeys.None) return false;

        if (key is System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
        {
            _highlight = PosDialog.Move(_highlight, Rows.Count, key);
            foreach (var r in Rows) r.IsHighlighted = r.Index == _highlight;
            return true;
        }
        // The bounds check covers an empty list, where _highlight is -1.
        if (key == System.Windows.Input.Key.Enter && _highlight >= 0 && _highlight < Rows.Count)
        {
            Pick(Rows[_highlight]);
            return true;
        }

        return false;
    }
}
