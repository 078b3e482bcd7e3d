/*
 * Handles keyboard and focus for the wholesale billing screen, turning keystrokes into view-model
 * actions and carrying out the focus moves the view model requests. Each PreviewKeyDown is
 * classified by the focused element's zone, resolved through PosKeyMap against the view model's
 * key context, and passed to ExecuteAsync with a flag saying whether a search submit looked like a
 * barcode scanner burst, judged from gaps between search keystrokes. Attach keeps a single view
 * model subscribed across DataContext changes, Loaded and Unloaded. Line text boxes commit their
 * values when they lose focus, and focusing or clicking a line makes it the selected line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using QuavaRix.Desktop.Controls;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Desktop.ViewModels.Wholesale;

namespace QuavaRix.Desktop.Views.Wholesale;

public partial class WholesaleBillingView : UserControl
{
    // A pistol scans keycharacters far closer together than a person types
    // the same characters, and it always ends the burst with Enter. That
    // timing, not where the focus happens to be, is what separates a scan
    // from a cashier pressing Enter on a highlighted ledger result.
    public static readonly TimeSpan ScannerGap = TimeSpan.FromMilliseconds(35);
    /// <summary>
    /// Milliseconds between consecutive characters typed into the search box since it was last
    /// empty or fully selected; cleared after every resolved accelerator so each burst is measured
    /// on its own.
    /// </summary>
    private readonly List<int> _typingGaps = [];
    /// <summary>
    /// Environment.TickCount of the last search keystroke; zero means none recorded yet, so the
    /// first character adds no gap.
    /// </summary>
    private int _lastKeyAt;
    /// <summary>
    /// The view model currently subscribed to; only Attach assigns it.
    /// </summary>
    private WholesaleBillingViewModel? _vm;

    public WholesaleBillingView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) => Attach(e.NewValue as WholesaleBillingViewModel);
        PreviewKeyDown += OnPreviewKeyDown;
        // Views narrower than 1140 get a 320-wide summary column, others 352; for example 1100
        // gives 320 and 1280 gives 352.
        SizeChanged += (_, e) => SummaryColumn.Width =
            new GridLength(e.NewSize.Width < 1140 ? 320 : 352);
        SearchBox.PreviewTextInput += OnSearchTyping;
        SearchBox.LostKeyboardFocus += OnSearchLostFocus;
        // Registered on the view itself so text input from any descendant passes through, and
        // OnKgTyping picks out kg boxes by their Tag.
        AddHandler(PreviewTextInputEvent, new TextCompositionEventHandler(OnKgTyping));
        // The true argument makes these handlers run even after a child has marked the event
        // handled, so commits and line selection are not skipped.
        AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnLostFocus), true);
        AddHandler(GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(OnGotFocus), true);

        Loaded += (_, _) =>
        {
            // Attaching again here matters because Unloaded detaches, and a reload with the same
            // DataContext raises no DataContextChanged.
            Attach(DataContext as WholesaleBillingViewModel);
            Dispatcher.BeginInvoke(() => Focus(PosFocusTarget.Search), DispatcherPriority.Input);
        };
        Unloaded += (_, _) => Attach(null);
    }

    private void Attach(WholesaleBillingViewModel? vm)
    {
        // The same instance returns early so handlers are never subscribed twice, e.g. when Loaded
        // follows a DataContextChanged with that view model.
        if (ReferenceEquals(vm, _vm))
        {
            return;
        }

        if (_vm is not null)
        {
            _vm.FocusRequested -= OnFocusRequested;
            _vm.DialogClosed -= OnDialogClosed;
        }

        _vm = vm;
        if (_vm is not null)
        {
            _vm.FocusRequested += OnFocusRequested;
            _vm.DialogClosed += OnDialogClosed;
        }
    }

    private void OnDialogClosed(object? sender, EventArgs e)
    {
        // Returns the cashier to search; Focus itself does nothing if Dialog is still set when
        // this queued call runs.
        Dispatcher.BeginInvoke(() => Focus(PosFocusTarget.Search), DispatcherPriority.Input);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null || _vm.Dialog is not null)
        {
            return;
        }

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var focused = Keyboard.FocusedElement as DependencyObject;
        var zone = ZoneOf(focused);
        var action = PosKeyMap.Resolve(key, Keyboard.Modifiers, _vm.KeyContext(zone));
        if (action == PosKeyAction.None)
        {
            return;
        }

        // Marked handled before running, so the key never reaches the focused control even though
        // the action's task is discarded.
        e.Handled = true;
        // Only a search submit can count as a scan, and the gap history restarts after every
        // resolved action.
        var fromScanner = action == PosKeyAction.SubmitSearch && IsScannerBurst();
        _typingGaps.Clear();
        _ = _vm.ExecuteAsync(action, zone, fromScanner);
    }

    private void OnSearchTyping(object sender, TextCompositionEventArgs e)
    {
        var now = Environment.TickCount;
        // An empty or fully selected box is about to be replaced by this character, so the history
        // restarts and no gap is recorded for it.
        if (SearchBox.Text.Length == 0 || SearchBox.SelectionLength == SearchBox.Text.Length)
        {
            _typingGaps.Clear();
        }
        else if (_lastKeyAt != 0)
        {
            _typingGaps.Add(now - _lastKeyAt);
        }

        _lastKeyAt = now;
    }

    private static void OnKgTyping(object sender, TextCompositionEventArgs e)
    {
        if (e.OriginalSource is not TextBox { Tag: "kg" } box)
        {
            return;
        }

        // Builds the text the box would hold if this input were accepted: "12.5" with the "5"
        // selected and "7" typed gives "12." then "12.7".
        var candidate = box.Text.Remove(box.SelectionStart, box.SelectionLength)
            .Insert(box.SelectionStart, e.Text);
        if (!KgEntryDialog.KgPattern.IsMatch(candidate))
        {
            // A candidate failing KgPattern is swallowed by marking the event handled.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Needs at least three gaps averaging under 35 ms and the Enter within 200 ms of the last
    /// character; gaps 10, 12 and 9 average about 10.3 and pass, while a person's 120, 90 and 150
    /// fail.
    /// </summary>
    private bool IsScannerBurst() =>
        _typingGaps.Count >= 3
        && _typingGaps.Average() < ScannerGap.TotalMilliseconds
        && Environment.TickCount - _lastKeyAt < 200;

    /// <summary>
    /// The search box is checked first, then line text boxes by Tag, the bill fields, anything
    /// inside the date picker and chips tagged "method"; anything else, or no focus, is Other.
    /// </summary>
    private PosFocusZone ZoneOf(DependencyObject? focused)
    {
        if (focused is null)
        {
            return PosFocusZone.Other;
        }

        if (ReferenceEquals(focused, SearchBox))
        {
            return PosFocusZone.Search;
        }

        if (focused is TextBox { Tag: string tag })
        {
            switch (tag)
            {
                case "qty":
                    return PosFocusZone.LineQty;
                case "price":
                    return PosFocusZone.LinePrice;
                case "disc":
                    return PosFocusZone.LineDiscount;
            }
        }

        if (ReferenceEquals(focused, PaidBox))
        {
            return PosFocusZone.Paid;
        }

        if (ReferenceEquals(focused, DiscountBox))
        {
            return PosFocusZone.BillDiscount;
        }

        if (ReferenceEquals(focused, ReceivedBox))
        {
            return PosFocusZone.ReceivedBy;
        }

        // Focus may sit on a part inside the picker, such as the text field TakeDate focuses, so
        // ancestry is checked rather than identity.
        if (IsInside(focused, SaleDatePicker))
        {
            return PosFocusZone.SaleDate;
        }

        if (focused is Button { Tag: "method" })
        {
            return PosFocusZone.PaymentChip;
        }

        return PosFocusZone.Other;
    }

    private static bool IsInside(DependencyObject element, DependencyObject container)
    {
        // Walks up from the element itself through UiTree.Parent until the container is met or the
        // chain ends.
        for (var current = (DependencyObject?)element; current is not null; current = UiTree.Parent(current))
        {
            if (ReferenceEquals(current, container))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Deferred through the dispatcher at Input priority instead of moving focus inside the event.
    /// </summary>
    private void OnFocusRequested(object? sender, PosFocusTarget target) =>
        Dispatcher.BeginInvoke(() => Focus(target), DispatcherPriority.Input);

    private void Focus(PosFocusTarget target)
    {
        // Requests are dropped while a dialog is open.
        if (_vm is null || _vm.Dialog is not null)
        {
            return;
        }

        switch (target)
        {
            case PosFocusTarget.Search:
                Take(SearchBox);
                break;
            case PosFocusTarget.LineQty:
                FocusLineBox("qty");
                break;
            case PosFocusTarget.LinePrice:
                FocusLineBox("price");
                break;
            case PosFocusTarget.LineDiscount:
                FocusLineBox("disc");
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
                // A layout pass first, so the picker's template and the chip buttons exist before
                // they are searched.
                UpdateLayout();
                TakeDate(SaleDatePicker);
                break;
            case PosFocusTarget.PaymentMethod:
                UpdateLayout();
                // Focuses the chip Ui.GetSelected reports as selected, else the first; with no
                // chips nothing is focused.
                var buttons = Controls.ArrowKeys.Buttons(MethodChips);
                (buttons.FirstOrDefault(Ui.GetSelected) ?? buttons.FirstOrDefault())?.Focus();
                break;
        }
    }

    private void Take(Control control)
    {
        // A control that is not visible cannot take focus, so a layout pass is run first in case
        // it becomes visible.
        if (!control.IsVisible)
        {
            UpdateLayout();
        }

        control.Focus();
        control.BringIntoView();
    }

    private static void TakeDate(DatePicker picker)
    {
        // Focus the picker's own text field rather than the picker itself.
        picker.ApplyTemplate();
        // ApplyTemplate above makes the inner DatePickerTextBox findable; when none is found the
        // picker itself is focused.
        var field = Table.Descendants<DatePickerTextBox>(picker).FirstOrDefault();
        if (field is not null)
        {
            field.Focus();
            field.SelectAll();
        }
        else
        {
            picker.Focus();
        }

        picker.BringIntoView();
    }

    private void FocusLineBox(string tag)
    {
        var line = _vm?.SelectedLine;
        if (line is null)
        {
            return;
        }

        // Updates layout so a newly added line's row can exist; if ContainerFromItem still returns
        // no element, nothing is focused.
        LinesList.UpdateLayout();
        if (LinesList.ItemContainerGenerator.ContainerFromItem(line) is not FrameworkElement container)
        {
            return;
        }

        // The first text box in the row whose Tag equals the requested tag.
        var box = Table.Descendants<TextBox>(container).FirstOrDefault(b => Equals(b.Tag, tag));
        if (box is not null)
        {
            container.BringIntoView();
            box.Focus();
            box.SelectAll();
        }
    }

    private void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Only text boxes bound to a line; the Tag picks which value is committed, and other tags
        // commit nothing.
        if (e.OriginalSource is not TextBox { DataContext: WholesaleLineViewModel line } box)
        {
            return;
        }

        switch (box.Tag as string)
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

    private void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Tabbing or clicking into any line text box makes its line the selected one.
        if (_vm is null || e.NewFocus is not TextBox { DataContext: WholesaleLineViewModel line })
        {
            return;
        }

        _vm.SelectedLine = line;
    }

    private void Row_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Sets the selected line in the preview pass of a mouse press on a row.
        if (_vm is not null && sender is FrameworkElement { DataContext: WholesaleLineViewModel line })
        {
            _vm.SelectedLine = line;
        }
    }

    private void OnSearchLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus wandering to a totals chip or the complete button must not
        // leave the ledger hovering over the money column.
        if (_vm is not null && e.NewFocus is not null)
        {
            _vm.ResultsOpen = false;
        }
    }
}
