using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.ViewModels.Sales;

namespace QuavaRix.Desktop.Views.Sales;

public partial class PosView : UserControl
{
    /// <summary>
    /// Average gap between keys below which the typed search text counts as a scanner burst.
    /// </summary>
    public static readonly TimeSpan ScannerGap = TimeSpan.FromMilliseconds(35);

    private int _lastKeyAt;
    private PosViewModel? _vm;
    private double _stripWidth;

    /// <summary>
    /// Width from which the totals strip lays out in a single row.
    /// </summary>
    internal const double TotalsOneRowWidth = 1060;

    /// <summary>Number of rows the shortcut strip may take.</summary>
    internal const int StripRows = 2;

    internal int StripMainKeys { get; private set; } = PosKeyMap.MainKeyCount;

    internal bool StripHeadings { get; private set; } = true;

    private readonly Dictionary<string, double> _stripWidths = new(StringComparer.Ordinal);

    public PosView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        PreviewKeyDown += OnPreviewKeyDown;
        SizeChanged += (_, e) =>
        {
            // The summary column tightens to 320 on narrow windows so the lines list keeps
            // its room; 352 otherwise.
            SummaryColumn.Width = new GridLength(e.NewSize.Width < 1140 ? 320 : 352);
        };
        DialogLayer.SizeChanged += (_, e) =>
        {
            // The card's ceiling is the space the dialog layer actually has.
            DialogCard.MaxHeight = Math.Max(240, e.NewSize.Height - 48);
        };
        // The totals strip lays out against its own width rather than the window.
        TotalsBar.SizeChanged += (_, e) => LayTotals(e.NewSize.Width);
        // The shortcut band lays out against the width it actually has inside the root.
        Root.SizeChanged += (_, e) => LayStrip(e.NewSize.Width - KeyStrip.Margin.Left - KeyStrip.Margin.Right);
        LinesScroll.ScrollChanged += (_, e) =>
        {
            // Recount the lines per page whenever the viewport or the content height changes.
            if (e.ViewportHeightChange != 0 || e.ExtentHeightChange != 0) SetLinesPerPage();
        };
        KeyStripItems.ItemsSource = PosKeyMap.StripItems(PosKeyMap.MainKeyCount, true);
        KeyStripItems.Loaded += (_, _) =>
            Dispatcher.BeginInvoke(new Action(OnStripLaidOut), System.Windows.Threading.DispatcherPriority.Loaded);
        SearchBox.PreviewTextInput += OnSearchTyping;
        // Closing the suggestions once focus moves on keeps the list from lingering.
        SearchBox.LostKeyboardFocus += (_, e) =>
        {
            if (_vm != null && e.NewFocus != null) _vm.ResultsOpen = false;
        };
        // Kg entry is checked keystroke by keystroke: text that would no longer match the kg
        // pattern is held at the keyboard rather than corrected afterwards.
        AddHandler(PreviewTextInputEvent, new TextCompositionEventHandler(OnKgTyping));
        // Registered with handledEventsToo so a line edit still commits and the line is still
        // selected when a cell control has already handled the focus event.
        AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnLostFocus), handledEventsToo: true);
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotFocus), handledEventsToo: true);

        Loaded += (_, _) =>
        {
            // This attaches again after an earlier unload, since DataContextChanged does not fire
            // when the context stays the same.
            Attach(DataContext as PosViewModel);
            // Search is the screen's home, so land there once the tab has rendered.
            Dispatcher.BeginInvoke(
                new Action(() => Focus(PosFocusTarget.Search)),
                System.Windows.Threading.DispatcherPriority.Input);
        };
        // Detaching on unload drops the event handlers from the view model, so a view model that
        // outlives the view does not keep it alive or keep driving it.
        Unloaded += (_, _) => Attach(null);
    }

    /// <summary>
    /// Lays the totals strip out against a known width: in one row when it is wide enough,
    /// otherwise with the figures and the grand total moved to a second row.
    /// </summary>
    internal void LayTotals(double width)
    {
        var oneRow = width >= TotalsOneRowWidth;
        var c = TotalsGrid.ColumnDefinitions;
        // Column indices 0, 2, 5 and 7 must match the column layout of TotalsGrid. The 5 and 7
        // spacer columns collapse to zero width in the two-row layout.
        c[0].Width = oneRow ? GridLength.Auto : new GridLength(3, GridUnitType.Star);
        c[2].Width = oneRow ? GridLength.Auto : new GridLength(2, GridUnitType.Star);
        c[5].Width = oneRow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        c[5].MinWidth = oneRow ? 14 : 0;
        c[7].Width = new GridLength(oneRow ? 18 : 0);
        DiscountPart.Width = oneRow ? 236 : double.NaN;
        PaidPart.Width = oneRow ? 168 : double.NaN;
        GrandPart.MinWidth = oneRow ? 200 : 0;
        Place(FiguresPart, oneRow ? 0 : 1, oneRow ? 6 : 0, 1);
        // In two rows, the grand total starts at column 2 and spans 7 columns, so it takes the
        // rest of the second row.
        Place(GrandPart, oneRow ? 0 : 1, oneRow ? 8 : 2, oneRow ? 1 : 7);
        FiguresPart.Margin = new Thickness(0, oneRow ? 0 : 10, 0, 0);
        GrandPart.Margin = new Thickness(oneRow ? 0 : 14, oneRow ? 0 : 10, 0, 0);
        GrandPart.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>Puts a part into a grid cell with the given column span.</summary>
    internal static void Place(UIElement part, int row, int column, int span)
    {
        Grid.SetRow(part, row);
        Grid.SetColumn(part, column);
        Grid.SetColumnSpan(part, span);
    }

    /// <summary>
    /// Stable identity for a strip item so the measured widths survive a rebuild.
    /// </summary>
    private static string StripKey(object item) => item switch
    {
        PosStripHeading h => "heading:" + h.Title + (h.IsFirst ? ":first" : string.Empty),
        PosShortcut s => "key:" + s.Keys,
        _ => item.ToString() ?? string.Empty,
    };

    /// <summary>Greedy row count for widths in order against a row that is <paramref name="available"/> wide.</summary>
    internal static int RowsFor(IEnumerable<double> widths, double available)
    {
        // Rows start at one even for no widths, so an empty strip counts as one row. A row breaks
        // only once it already holds something, so one item wider than the row still takes a
        // single row rather than adding an empty one.
        var rows = 1;
        var line = 0.0;
        foreach (var w in widths)
        {
            // The half-pixel allowance keeps rounding in measured widths from pushing a fitting
            // item to the next row. Widths 300, 300, 300 against 640 give rows of 600 and 300, so
            // two rows.
            if (line > 0 && line + w > available + 0.5)
            {
                rows++;
                line = 0;
            }
            line += w;
        }
        return rows;
    }

    /// <summary>
    /// Shows as many main keys as still fit in <see cref="StripRows"/> rows of the given width,
    /// and drops the headings when not even the strip without main keys fits with them.
    /// Nothing is laid out until the strip items have been measured.
    /// </summary>
    internal void LayStrip(double width)
    {
        bool Fits(int mainKeys, bool headings) => RowsFor(StripWidths(mainKeys, headings), width) <= StripRows;

        if (width <= 0) return;
        _stripWidth = width;
        // The width is kept even when nothing can be laid out yet, so the first pass after
        // measuring can use it.
        if (_stripWidths.Count == 0) return;

        var mainKeys = PosKeyMap.MainKeyCount;
        var headings = true;
        // Main keys are dropped one at a time from the full count until the strip fits. Headings
        // are given up only once no main keys remain and it still does not fit.
        while (mainKeys > 0 && !Fits(mainKeys, true))
            mainKeys--;
        if (mainKeys == 0 && !Fits(0, true))
            headings = false;

        // Rebuilding the items is skipped when nothing changed, since a new ItemsSource
        // regenerates every container.
        if (mainKeys == StripMainKeys && headings == StripHeadings && KeyStripItems.ItemsSource != null)
            return;
        StripMainKeys = mainKeys;
        StripHeadings = headings;
        KeyStripItems.ItemsSource = PosKeyMap.StripItems(mainKeys, headings);
    }

    /// <summary>Measured widths of the strip items for the given number of main keys.</summary>
    internal IReadOnlyList<double> StripWidths(int mainKeys, bool headings = true)
    {
        // An item that was never measured counts as zero width, so it never forces a new row.
        return PosKeyMap.StripItems(mainKeys, headings).Select(i => _stripWidths.GetValueOrDefault(StripKey(i))).ToList();
    }

    private void OnStripLaidOut()
    {
        // Widths are measured once, from the first full strip, and reused from then on. Later
        // rebuilds show fewer items, so measuring again would lose the widths of the keys left
        // out.
        if (_stripWidths.Count > 0) return;
        foreach (var item in KeyStripItems.Items)
        {
            // Items whose container is not yet generated or measured are skipped rather than
            // stored as zero.
            if (KeyStripItems.ItemContainerGenerator.ContainerFromItem(item) is UIElement c && c.DesiredSize.Width > 0)
                _stripWidths[StripKey(item)] = c.DesiredSize.Width;
        }
        if (_stripWidths.Count > 0)
            LayStrip(_stripWidth > 0 ? _stripWidth : KeyStrip.ActualWidth);
    }

    private void SetLinesPerPage()
    {
        if (_vm == null || LinesList.Items.Count == 0 ||
            LinesScroll.ViewportHeight <= 0 || LinesScroll.ExtentHeight <= 0)
            return;

        // Row height is the average over the whole list, which assumes rows of roughly equal
        // height. With an extent of 600 over 20 lines, rows are 30 high.
        var rowHeight = LinesScroll.ExtentHeight / LinesList.Items.Count;
        // One row is held back so the last row counted is never one only partly in view. A
        // viewport of 250 with 30-high rows gives floor(8.33) - 1 = 7. The result never drops
        // below 1.
        _vm.LinesPerPage = Math.Max(1, (int)Math.Floor(LinesScroll.ViewportHeight / rowHeight) - 1);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        Attach(e.NewValue as PosViewModel);
    }

    private void Attach(PosViewModel? vm)
    {
        if (_vm != null)
        {
            _vm.FocusRequested -= OnFocusRequested;
            _vm.PropertyChanged -= OnVmChanged;
        }
        _vm = vm;
        if (_vm != null)
        {
            _vm.FocusRequested += OnFocusRequested;
            _vm.PropertyChanged += OnVmChanged;
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm == null) return;
        // Alt combinations arrive as a system key; the real key is in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var focused = Keyboard.FocusedElement as DependencyObject;

        if (_vm.Dialog != null)
        {
            // A dialog owns the whole surface, but space and enter on a focused button are
            // that button's own command, so those two are yielded and everything else goes
            // to the dialog.
            if ((key == Key.Space || key == Key.Enter) && focused is ButtonBase) return;
            if (_vm.HandleDialogKey(key, modifiers, focused is TextBoxBase)) e.Handled = true;
            return;
        }
        var zone = ZoneOf(focused);
        var action = PosKeyMap.Resolve(key, modifiers, _vm.KeyContext(zone));
        if (action == PosKeyAction.None) return;
        e.Handled = true;
        // Only a submitted search can be a scanner burst; the typing gaps start over after
        // every handled key.
        var isScannerBurst = action == PosKeyAction.SubmitSearch && IsScannerBurst();
        // Any handled key resets the gaps, so typing that carries on after a shortcut starts a new
        // burst measurement.
        _typingGaps.Clear();
        _vm.ExecuteAsync(action, zone, isScannerBurst);
    }

    private readonly List<int> _typingGaps = new();

    private void OnSearchTyping(object sender, TextCompositionEventArgs e)
    {
        var now = Environment.TickCount;
        // An empty box or a fully selected text means this key starts fresh input, so earlier gaps
        // are cleared and a burst is measured only within one entry.
        if (SearchBox.Text.Length == 0 || SearchBox.SelectionLength == SearchBox.Text.Length)
            _typingGaps.Clear();
        else if (_lastKeyAt != 0)
            _typingGaps.Add(now - _lastKeyAt);
        _lastKeyAt = now;
    }

    private static void OnKgTyping(object sender, TextCompositionEventArgs e)
    {
        if (e.OriginalSource is not TextBox { Tag: "kg" } box) return;
        // The check runs on the text as it would be after the keystroke, with the selected text
        // replaced, rather than on the current text.
        var proposed = box.Text.Remove(box.SelectionStart, box.SelectionLength)
            .Insert(box.SelectionStart, e.Text);
        if (!KgEntryDialog.KgPattern.IsMatch(proposed)) e.Handled = true;
    }

    /// <summary>
    /// Whether the search text came in as a scanner burst: at least three key gaps, an average
    /// gap below <see cref="ScannerGap"/> and the last key only just before the submit.
    /// </summary>
    private bool IsScannerBurst() =>
        _typingGaps.Count >= 3 &&
        _typingGaps.Average() < ScannerGap.TotalMilliseconds &&
        Environment.TickCount - _lastKeyAt < 200;

    /// <summary>The focus zone the focused element belongs to.</summary>
    private PosFocusZone ZoneOf(DependencyObject? focused)
    {
        if (focused == null) return PosFocusZone.Other;

        // Tagged line cells first, since the row edit boxes are plain text boxes too.
        if (focused == SearchBox) return PosFocusZone.Search;
        if (focused is TextBox { Tag: string tag })
        {
            switch (tag)
            {
                case "qty": return PosFocusZone.LineQty;
                case "price": return PosFocusZone.LinePrice;
                case "disc": return PosFocusZone.LineDiscount;
            }
        }
        if (focused == PaidBox) return PosFocusZone.Paid;
        if (focused == DiscountBox) return PosFocusZone.BillDiscount;
        if (focused == ReceivedBox || focused == WalkInBox) return PosFocusZone.ReceivedBy;
        if (IsInside(focused, SaleDatePicker)) return PosFocusZone.SaleDate;
        if (IsInside(focused, DuePicker)) return PosFocusZone.DueDate;
        if (focused is Button { Tag: "method" }) return PosFocusZone.PaymentChip;
        return PosFocusZone.Other;
    }

    private static bool IsInside(DependencyObject element, DependencyObject container)
    {
        // The walk goes through UiTree.Parent, so focus in a picker's inner text box or its popup
        // still counts as inside that picker.
        for (DependencyObject? node = element; node != null; node = UiTree.Parent(node))
            if (node == container) return true;
        return false;
    }

    private void OnFocusRequested(object? sender, PosFocusTarget target)
    {
        // Focus waits one priority beat so it is not set on a control that is still changing
        // its visibility.
        Dispatcher.BeginInvoke(new Action(() => Focus(target)), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Focus(PosFocusTarget target)
    {
        // Focus requests are dropped while a dialog is open, so the screen never takes focus away
        // from the dialog.
        if (_vm == null || _vm.Dialog != null) return;
        switch (target)
        {
            case PosFocusTarget.Search:
                Take(SearchBox);
                break;
            case PosFocusTarget.Paid:
                Take(PaidBox);
                break;
            case PosFocusTarget.BillDiscount:
                Take(DiscountBox);
                break;
            case PosFocusTarget.ReceivedBy:
                Take(ReceivedBox);
                break;
            case PosFocusTarget.SaleDate:
                // Layout is forced first so the picker's template and its inner text box exist
                // before the search for them.
                UpdateLayout();
                TakeDate(SaleDatePicker);
                break;
            case PosFocusTarget.DueDate:
                UpdateLayout();
                TakeDate(DuePicker);
                break;
            case PosFocusTarget.PaymentMethod:
                UpdateLayout();
                // The selected chip gets focus, otherwise the first one. With no chips, nothing
                // happens.
                var chips = ArrowKeys.Buttons(MethodChips);
                var chip = chips.FirstOrDefault(Ui.GetSelected) ??
                           chips.FirstOrDefault();
                chip?.Focus();
                break;
            case PosFocusTarget.LineQty:
            case PosFocusTarget.LinePrice:
            case PosFocusTarget.LineDiscount:
                var boxTag = target == PosFocusTarget.LineQty ? "qty"
                    : target == PosFocusTarget.LinePrice ? "price" : "disc";
                FocusLineBox(boxTag);
                break;
        }
    }

    private void Take(Control control)
    {
        // A control that has just been made visible may not be laid out yet, and Focus on it would
        // fail.
        if (!control.IsVisible) UpdateLayout();
        control.Focus();
        control.BringIntoView();
    }

    private static void TakeDate(DatePicker picker)
    {
        // The editable part is the picker's inner text box, the DatePicker itself is not an
        // input control and Focus() on it has no effect.
        picker.ApplyTemplate();
        var box = Table.Descendants<DatePickerTextBox>(picker).FirstOrDefault();
        if (box != null)
        {
            box.Focus();
            box.SelectAll();
        }
        else
        {
            picker.Focus();
        }
        picker.BringIntoView();
    }

    private void FocusLineBox(string tag)
    {
        if (_vm?.SelectedLine is not { } line) return;
        // Layout is forced so a newly selected line has a generated container before it is looked
        // up.
        LinesList.UpdateLayout();
        // A line scrolled out of a virtualised list may have no container, and then focus stays
        // where it is.
        if (LinesList.ItemContainerGenerator.ContainerFromItem(line) is not FrameworkElement container) return;
        var box = Table.Descendants<TextBox>(container).FirstOrDefault(b => Equals(b.Tag, tag));
        if (box == null) return;
        container.BringIntoView();
        box.Focus();
        box.SelectAll();
    }

    private void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Each cell's value is committed when it loses focus, so leaving a cell by any route saves
        // the edit.
        if (e.OriginalSource is TextBox { DataContext: PosLineViewModel line } box)
        {
            switch (box.Tag)
            {
                case "qty":
                    line.CommitQty();
                    break;
                case "price":
                    line.CommitPrice();
                    break;
                case "disc":
                    line.CommitDiscount();
                    break;
            }
        }
    }

    private void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (_vm == null) return;
        if (e.NewFocus is TextBox { DataContext: PosLineViewModel line })
            _vm.SelectedLine = line;
    }

    private void Row_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_vm == null) return;
        if (sender is FrameworkElement { DataContext: PosLineViewModel line })
            _vm.SelectedLine = line;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means all properties changed, so the dialog may have too.
        if (e.PropertyName is not (nameof(PosViewModel.Dialog) or "" or null)) return;
        if (_vm == null) return;
        if (_vm.Dialog != null)
        {
            // Land focus inside the dialog, but never steal it from a dialog field that
            // already has it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // This is checked again when the callback runs, because the dialog may have
                // closed, or a dialog field may have taken focus, in the meantime.
                if (_vm?.Dialog != null && !DialogLayer.IsKeyboardFocusWithin)
                    DialogCard.Focus();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        else if (DialogLayer.IsKeyboardFocusWithin)
        {
            // Only when a dialog control still held focus, so the cashier is never dragged
            // back out of a field they moved to.
            Dispatcher.BeginInvoke(new Action(() => Focus(PosFocusTarget.Search)),
                System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
