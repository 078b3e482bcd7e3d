/*
 * Runs a keyboard-driven picker for choosing a shop or supplier as the bill-to party, built over
 * two fixed lists passed to the constructor. Every change to Query or OnSuppliers runs Filter
 * through the generated change hooks. Filter rebuilds Rows from BillToPicker's matches, moves the
 * highlight to the first row and raises change notices for the derived hint and empty-state
 * properties. HandleKey moves the highlight with Up and Down and completes the dialog with the
 * highlighted row's party on Enter; Pick does the same for a row chosen directly.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Wholesale;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Wholesale
{
    /// <summary>
    /// The centered Bill-to picker: list and type to pick shops (standing or new) or
    /// suppliers (for a purchase invoice), switchable with Ctrl+Tab. Recomputes the
    /// view rows on every change.
    /// </summary>
    public sealed partial class BillToPickerDialog : PosDialog<WholesaleParty>
    {
        private readonly IReadOnlyList<Shop> _shops;
        private readonly IReadOnlyList<Supplier> _suppliers;
        /// <summary>
        /// Holds the Index of the highlighted row, or -1 when there is none; every rebuild of Rows
        /// resets it.
        /// </summary>
        private int _highlight = -1;

        [ObservableProperty]
        private string _query = string.Empty;

        [ObservableProperty]
        private bool _onSuppliers;

        [ObservableProperty]
        private IReadOnlyList<BillToRow> _rows = [];

        public BillToPickerDialog(
            IReadOnlyList<Shop> shops,
            IReadOnlyList<Supplier> suppliers,
            bool startOnSuppliers = false)
        {
            _shops = shops;
            _suppliers = suppliers;
            // Setting the field instead of OnSuppliers skips the generated change hook, so Filter
            // runs once, explicitly, on the next line.
            _onSuppliers = startOnSuppliers;
            Filter();
        }

        public override string Title => "Bill to";
        public override string Icon => "store";
        public override double Width => 520;

        /// <summary>Hint shown when the typed text matches nothing.</summary>
        public string SearchHint => BillToPicker.SearchHint(OnSuppliers);

        /// <summary>
        /// Ctrl+Tab (with or without Shift) swaps to the other tab.
        /// </summary>
        public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
        {
            if (key == Key.Tab
                && (modifiers == ModifierKeys.Control || modifiers == (ModifierKeys.Control | ModifierKeys.Shift)))
            {
                OnSuppliers = !OnSuppliers;
                return true;
            }

            // Any other modifier combination returns false so the caller can handle it, and
            // shortcuts with Ctrl or Alt reach the caller.
            if (modifiers != ModifierKeys.None)
            {
                return false;
            }

            if (key == Key.Down || key == Key.Up)
            {
                Highlight(PosDialog.Move(_highlight, Rows.Count, key));
                return true;
            }

            if (key == Key.Enter)
            {
                // Enter is consumed even when no row is highlighted, as with an empty list, and
                // then it completes nothing.
                if (_highlight >= 0 && _highlight < Rows.Count)
                {
                    Pick(Rows[_highlight]);
                }

                return true;
            }

            return false;
        }

        public bool IsEmpty => Rows.Count == 0;

        public string EmptyText => BillToPicker.EmptyText(OnSuppliers, Query);

        /// <summary>The keys strip's text.</summary>
        public string Hint => "↑ ↓ to move  ·  Enter to select  ·  Ctrl+Tab: shops / suppliers  ·  Esc to close";

        [RelayCommand]
        public void ShowShops() => OnSuppliers = false;

        [RelayCommand]
        public void ShowSuppliers() => OnSuppliers = true;

        partial void OnQueryChanged(string value) => Filter();

        partial void OnOnSuppliersChanged(bool value) => Filter();

        private void Filter()
        {
            IReadOnlyList<WholesaleParty> matched = OnSuppliers
                ? BillToPicker.Suppliers(_suppliers, Query)
                : BillToPicker.Shops(_shops, Query);

            // Each row stores its position in matched, so row indexes run 0 to Count-1 and line up
            // with the _highlight values that HandleKey and Highlight use.
            Rows = matched.Select((p, i) => new BillToRow(p, i)).ToList();
            Highlight(Rows.Count > 0 ? 0 : -1);
            // These properties are computed rather than stored, so they get no automatic notice
            // when Rows or OnSuppliers change and must be raised here.
            OnPropertyChanged(nameof(SearchHint));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(EmptyText));
        }

        [RelayCommand]
        public void Pick(BillToRow? row)
        {
            if (row != null)
            {
                Complete(row.Party);
            }
        }

        private void Highlight(int index)
        {
            _highlight = index;
            foreach (BillToRow row in Rows)
            {
                // When index is in range, exactly one row is flagged; an index of -1 clears every
                // flag.
                row.IsHighlighted = row.Index == index;
            }
        }
    }
}
