using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// Every keyboard shortcut the sale screen answers to, in one place: which key, which shift,
/// what it does, and which part of the app it applies to. It is the single source for the
/// shortcut list on the screen and for the <c>F1</c> help, so the two cannot say different
/// things.
/// </summary>
public static class PosKeyMap
{
    /// <summary>The shortcuts that go beside the Confirm button, within the width the window allows.</summary>
    public static IReadOnlyList<PosShortcut> Strip(int mainKeys)
    {
        // Main shortcuts are picked by Rank, lowest first, so Rank 1 (sale type) survives the
        // narrowest window. A negative count is treated as zero, which leaves only the Always
        // keys.
        var main = Help.Where(s => s.Shown == PosKeyShown.Main)
            .OrderBy(s => s.Rank)
            .Take(Math.Max(0, mainKeys))
            .ToHashSet();
        // The result keeps the table's order, not rank order, so the strip reads in the same
        // groups as the help. Always keys are kept at every width.
        return Help.Where(s => s.Shown == PosKeyShown.Always || main.Contains(s)).ToList();
    }

    /// <summary>
    /// The strip as the screen shows it: the keys, with their group name written above the first
    /// key of each group.
    /// </summary>
    public static IReadOnlyList<object> StripItems(int mainKeys, bool headings = true)
    {
        var items = new List<object>();
        // GroupBy keeps groups in order of first appearance. Because Help lists each group's keys
        // together, every group appears once, in table order.
        foreach (var group in Strip(mainKeys).GroupBy(s => s.Group))
        {
            // With headings off, the keys still come out grouped and in the same order, just
            // without titles between them.
            if (headings)
                items.Add(new PosStripHeading(GroupTitle(group.Key), items.Count == 0));
            items.AddRange(group);
        }
        return items;
    }

    /// <summary>
    /// Payment and any other group value fall to the last arm.
    /// </summary>
    public static string GroupTitle(PosKeyGroup group) => group switch
    {
        PosKeyGroup.Search => "Search",
        PosKeyGroup.Lines => "Lines",
        PosKeyGroup.Bill => "Bill",
        _ => "Payment",
    };

    /// <summary>
    /// The action a key means, if any. <paramref name="context"/> says where keyboard focus is,
    /// so the same key can mean different things in different boxes.
    /// </summary>
    public static PosKeyAction Resolve(Key key, ModifierKeys modifiers, PosKeyContext context)
    {
        // A dialog has its own keys: nothing here should fire under it.
        if (context.DialogOpen)
            return PosKeyAction.None;

        // These compare for exact equality. A combination such as Ctrl+Shift matches none of the
        // three, so it skips every modifier rule below and reaches only the zone rules that ignore
        // modifiers.
        var plain = modifiers == ModifierKeys.None;
        var shift = modifiers == ModifierKeys.Shift;
        var control = modifiers == ModifierKeys.Control;

        // The function keys on their own work from anywhere on the screen.
        if (plain)
        {
            // Plain function keys are resolved before the focus zone is looked at. They win over
            // any box, including the line boxes and the date boxes. F11 has no action here.
            switch (key)
            {
                case Key.F1: return PosKeyAction.Help;
                case Key.F2: return PosKeyAction.FocusSearch;
                case Key.F3: return PosKeyAction.Customer;
                case Key.F4: return PosKeyAction.BillDiscount;
                case Key.F5: return PosKeyAction.LineQty;
                case Key.F6: return PosKeyAction.LinePrice;
                case Key.F7: return PosKeyAction.LineDiscount;
                case Key.F8: return PosKeyAction.Hold;
                case Key.F9: return PosKeyAction.HeldBills;
                case Key.F10: return PosKeyAction.Paid;
                case Key.F12: return PosKeyAction.Confirm;
            }
        }
        // Shift+F3 is the only shifted function key. It is checked before the Ctrl block and works
        // from any zone.
        if (shift && key == Key.F3)
            return PosKeyAction.WalkIn;

        // Ctrl+Home/Ctrl+End reach the lines from the search box, a line box or outside any box.
        var inASum = context.Zone == PosFocusZone.LineQty || context.Zone == PosFocusZone.LinePrice ||
                     context.Zone == PosFocusZone.LineDiscount;
        // The line jumps need at least one line. They are off while focus is in the bill, payment
        // or date boxes.
        var lines = context.HasLines && (inASum || context.Zone == PosFocusZone.Search || context.Zone == PosFocusZone.Other);
        // Every Ctrl combination ends in this block. One not listed returns None, so Ctrl never
        // reaches the zone rules, and Ctrl+Add, for example, is never a quantity step.
        if (control)
        {
            switch (key)
            {
                case Key.Home when lines: return PosKeyAction.LineFirst;
                case Key.End when lines: return PosKeyAction.LineLast;
                // && binds tighter than ||. Undo fires from an empty search box, or from outside
                // any box whatever the search holds. In a line or payment box Ctrl+Z resolves to
                // None.
                case Key.Z when context.Zone == PosFocusZone.Search && !context.SearchHasText ||
                                context.Zone == PosFocusZone.Other: return PosKeyAction.Undo;
                // Top-row and numpad digits map alike, so either keyboard row sets the sale type.
                case Key.D1:
                case Key.NumPad1: return PosKeyAction.Credit;
                case Key.D2:
                case Key.NumPad2: return PosKeyAction.Partial;
                case Key.D3:
                case Key.NumPad3: return PosKeyAction.Cash;
                case Key.P: return PosKeyAction.PaymentMethod;
                case Key.D: return PosKeyAction.SaleDate;
                case Key.E: return PosKeyAction.DueDate;
                case Key.R: return PosKeyAction.ReceivedBy;
                case Key.N: return PosKeyAction.QuickAddCustomer;
                case Key.B: return PosKeyAction.LiftFromBooking;
                // Without a selected line, Ctrl+Del resolves to None.
                case Key.Delete when context.HasSelectedLine: return PosKeyAction.RemoveLine;
            }
            return PosKeyAction.None;
        }
        // In the search box, Esc works in steps: first it closes the results, then it clears the
        // text, and only with both done does it clear the bill. In the sale date it returns to
        // today. Everywhere else it just leaves the box.
        if (plain && key == Key.Escape)
        {
            return context.Zone switch
            {
                PosFocusZone.Search => context.ResultsOpen ? PosKeyAction.CloseResults
                    : context.SearchHasText ? PosKeyAction.ClearSearch
                    : PosKeyAction.ClearBill,
                PosFocusZone.SaleDate => PosKeyAction.BackToToday,
                _ => PosKeyAction.LeaveField,
            };
        }

        // && binds tighter than ||. The numpad Add key counts with any modifier, but the main-row
        // key counts only with Shift, which is where it gives '+'. Unshifted, that key stays '='
        // and does nothing here.
        var plus = key == Key.Add || key == Key.OemPlus && shift;
        // Minus counts only with no modifier, unlike plus, so Shift+minus is never a quantity
        // step.
        var minus = (key == Key.OemMinus || key == Key.Subtract) && plain;
        // '%' is taken as Shift with the 5 key on the top row. The numpad 5 never toggles.
        var percent = key == Key.D5 && shift;
        // The first matching arm wins, so arm order matters. The DueDate week arm must stay above
        // the day arm, because Shift+Add is also in plus and would otherwise add a day.
        return context.Zone switch
        {
            PosFocusZone.Search when plain && (key == Key.Up || key == Key.Down) =>
                context.ResultsOpen ? (key == Key.Up ? PosKeyAction.ResultUp : PosKeyAction.ResultDown)
                : context.HasLines ? (key == Key.Up ? PosKeyAction.LineUp : PosKeyAction.LineDown)
                : PosKeyAction.None,
            // PgUp/PgDn move the lines a page at a time while the results are closed.
            PosFocusZone.Search when plain && !context.ResultsOpen &&
                (key == Key.PageUp || key == Key.PageDown) =>
                context.HasLines ? (key == Key.PageUp ? PosKeyAction.LinePageUp : PosKeyAction.LinePageDown)
                : PosKeyAction.None,
            // Home/End do the same as Ctrl+Home/Ctrl+End while the search box is empty.
            PosFocusZone.Search when plain && !context.SearchHasText &&
                (key == Key.Home || key == Key.End) =>
                context.HasLines ? (key == Key.Home ? PosKeyAction.LineFirst : PosKeyAction.LineLast)
                : PosKeyAction.None,
            // Enter adds the scanned or highlighted product.
            PosFocusZone.Search when plain && key == Key.Enter => PosKeyAction.SubmitSearch,
            PosFocusZone.Search when !context.SearchHasText && context.HasSelectedLine &&
                (plus || key == Key.Add && plain) => PosKeyAction.QtyPlus,
            PosFocusZone.Search when plain && !context.SearchHasText && context.HasSelectedLine && minus =>
                PosKeyAction.QtyMinus,

            // Enter in a line box keeps the value and goes back to the search box.
            PosFocusZone.LineQty or PosFocusZone.LinePrice or PosFocusZone.LineDiscount when
                plain && key == Key.Enter => PosKeyAction.LeaveField,
            PosFocusZone.LineQty or PosFocusZone.LinePrice or PosFocusZone.LineDiscount when plain &&
                (key == Key.Up || key == Key.Down) =>
                key == Key.Up ? PosKeyAction.LineUp : PosKeyAction.LineDown,
            // PgUp and PgDn move a page of lines at a time from a line box too.
            PosFocusZone.LineQty or PosFocusZone.LinePrice or PosFocusZone.LineDiscount when plain &&
                (key == Key.PageUp || key == Key.PageDown) =>
                key == Key.PageUp ? PosKeyAction.LinePageUp : PosKeyAction.LinePageDown,
            PosFocusZone.LineQty when plus || key == Key.Add && plain => PosKeyAction.QtyPlus,
            PosFocusZone.LineQty when minus => PosKeyAction.QtyMinus,
            PosFocusZone.LineDiscount when percent => PosKeyAction.ToggleDiscountMode,

            PosFocusZone.Paid when plain && key == Key.Enter => PosKeyAction.Confirm,
            PosFocusZone.BillDiscount when percent => PosKeyAction.ToggleDiscountMode,
            PosFocusZone.BillDiscount or PosFocusZone.ReceivedBy or PosFocusZone.SaleDate when
                plain && key == Key.Enter => PosKeyAction.LeaveField,
            PosFocusZone.DueDate when key == Key.Add && shift || key == Key.PageUp && plain => PosKeyAction.DuePlusWeek,
            PosFocusZone.DueDate when plus || key == Key.Add && plain => PosKeyAction.DuePlusDay,
            PosFocusZone.DueDate when plain && key == Key.Enter => PosKeyAction.LeaveField,
            PosFocusZone.PaymentChip when plain => key switch
            {
                Key.D1 or Key.NumPad1 => PosKeyAction.PickMethod1,
                Key.D2 or Key.NumPad2 => PosKeyAction.PickMethod2,
                Key.D3 or Key.NumPad3 => PosKeyAction.PickMethod3,
                Key.D4 or Key.NumPad4 => PosKeyAction.PickMethod4,
                Key.D5 or Key.NumPad5 => PosKeyAction.PickMethod5,
                Key.D6 or Key.NumPad6 => PosKeyAction.PickMethod6,
                _ => PosKeyAction.None,
            },
            _ => PosKeyAction.None,
        };
    }

    /// <summary>
    /// Everything the screen answers to. The help window groups these by type and the strip
    /// beside Confirm is taken from them, so nothing is written down twice.
    /// </summary>
    public static IReadOnlyList<PosShortcut> Help { get; } =
    [
        new(PosKeyGroup.Search, "F1", "All keys",
            "This list of keys", PosKeyShown.Always, [PosKeyAction.Help]),
        new(PosKeyGroup.Search, "F2", "Search", "Scan or search a product", PosKeyShown.Always,
            [PosKeyAction.FocusSearch], "Legacy key"),
        new(PosKeyGroup.Search, "Enter", "Add", "Add the scanned or highlighted product",
            PosKeyShown.HelpOnly, [PosKeyAction.SubmitSearch], "Also written over the results"),
        new(PosKeyGroup.Search, "Esc", "Clear", "Close the list → clear the search → clear the bill",
            PosKeyShown.Always, [PosKeyAction.CloseResults, PosKeyAction.ClearSearch, PosKeyAction.ClearBill],
            "Clearing the bill can be undone"),
        new(PosKeyGroup.Search, "Ctrl+Z", "Undo", "Undo: bring back the removed line or the cleared bill",
            PosKeyShown.Main, [PosKeyAction.Undo], "While its note is on screen", 7),
        new(PosKeyGroup.Search, "Enter / Esc", "Done",
            "In a box: keep what is typed and go back to the search", PosKeyShown.HelpOnly,
            [PosKeyAction.LeaveField]),

        new(PosKeyGroup.Lines, "↑ ↓", "Lines",
            "Move through the bill lines (or the results while they are open)", PosKeyShown.Always,
            [PosKeyAction.LineUp, PosKeyAction.LineDown, PosKeyAction.ResultUp, PosKeyAction.ResultDown],
            "In a line box: the same box on the next line"),
        new(PosKeyGroup.Lines, "PgUp PgDn", "Page", "A page of lines up / down", PosKeyShown.Main,
            [PosKeyAction.LinePageUp, PosKeyAction.LinePageDown], null, 3),
        new(PosKeyGroup.Lines, "Ctrl+Home End", "First/last", "The first / the last line", PosKeyShown.Main,
            [PosKeyAction.LineFirst, PosKeyAction.LineLast], "Home / End too while the search box is empty", 13),
        new(PosKeyGroup.Lines, "F5", "Qty", "Quantity of the selected line", PosKeyShown.Always,
            [PosKeyAction.LineQty], "Enter goes back to the search"),
        new(PosKeyGroup.Lines, "F6", "Price", "Price of the selected line", PosKeyShown.Main,
            [PosKeyAction.LinePrice], "Needs the discount permission", 4),
        new(PosKeyGroup.Lines, "F7", "Line disc.", "Discount of the selected line", PosKeyShown.Main,
            [PosKeyAction.LineDiscount], "% switches Rs / %", 5),
        new(PosKeyGroup.Lines, "+ −", "Qty ±1", "One more / one less of the selected line",
            PosKeyShown.Main, [PosKeyAction.QtyPlus, PosKeyAction.QtyMinus], "One kilo on a loose line", 6),
        new(PosKeyGroup.Lines, "Ctrl+Del", "Remove", "Remove the selected line", PosKeyShown.Always,
            [PosKeyAction.RemoveLine], "Ctrl+Z brings it back"),
        new(PosKeyGroup.Lines, "%", "Rs / %", "In a discount box: switch Rs / %", PosKeyShown.HelpOnly,
            [PosKeyAction.ToggleDiscountMode]),

        new(PosKeyGroup.Bill, "F3", "Customer", "Choose the customer", PosKeyShown.Always,
            [PosKeyAction.Customer]),
        new(PosKeyGroup.Bill, "Shift+F3", "Walk-in", "Walk-in: take the customer off the bill",
            PosKeyShown.Main, [PosKeyAction.WalkIn], null, 14),
        new(PosKeyGroup.Bill, "Ctrl+N", "New customer", "Add a new customer", PosKeyShown.Main,
            [PosKeyAction.QuickAddCustomer], null, 9),
        new(PosKeyGroup.Bill, "F4", "Discount", "Bill discount", PosKeyShown.Always,
            [PosKeyAction.BillDiscount], "Legacy key · needs the discount permission"),
        new(PosKeyGroup.Bill, "F8", "Hold", "Hold this bill", PosKeyShown.Always, [PosKeyAction.Hold]),
        new(PosKeyGroup.Bill, "F9", "Held bills", "Held bills", PosKeyShown.Main, [PosKeyAction.HeldBills],
            "Only while the bill is empty", 2),
        new(PosKeyGroup.Bill, "Ctrl+D", "Date", "Sale date (old sale)", PosKeyShown.Main,
            [PosKeyAction.SaleDate, PosKeyAction.BackToToday], "Esc in the date: back to today", 12),
        new(PosKeyGroup.Bill, "Ctrl+B", "Booking", "Lift from booking", PosKeyShown.Main,
            [PosKeyAction.LiftFromBooking], "When the customer has a booking", 15),

        new(PosKeyGroup.Payment, "Ctrl+1 2 3", "Sale type", "Sale type: Credit / Partial / Cash",
            PosKeyShown.Main, [PosKeyAction.Credit, PosKeyAction.Partial, PosKeyAction.Cash], null, 1),
        new(PosKeyGroup.Payment, "F10", "Paid", "Paid amount", PosKeyShown.Always, [PosKeyAction.Paid],
            "Enter in it confirms the sale"),
        new(PosKeyGroup.Payment, "Ctrl+P", "Method", "Payment method", PosKeyShown.Main,
            [PosKeyAction.PaymentMethod, PosKeyAction.PickMethod1, PosKeyAction.PickMethod2,
            PosKeyAction.PickMethod3, PosKeyAction.PickMethod4, PosKeyAction.PickMethod5, PosKeyAction.PickMethod6],
            "← → or 1–6 pick a method", 8),
        new(PosKeyGroup.Payment, "Ctrl+E", "Pay date", "Payment date", PosKeyShown.Main,
            [PosKeyAction.DueDate, PosKeyAction.DuePlusDay, PosKeyAction.DuePlusWeek],
            "+ adds a day · PageUp adds a week", 10),
        new(PosKeyGroup.Payment, "Ctrl+R", "Received by", "Received by", PosKeyShown.Main,
            [PosKeyAction.ReceivedBy], null, 11),
        new(PosKeyGroup.Payment, "F12", "Confirm", "Confirm the sale", PosKeyShown.Always,
            [PosKeyAction.Confirm]),
    ];

    /// <summary>The help window's tabs: one per type, in the order the shortcut list already uses.</summary>
    public static IReadOnlyList<PosShortcutGroup> HelpGroups { get; } = Help.GroupBy(s => s.Group)
        .Select(g => new PosShortcutGroup(g.Key, GroupTitle(g.Key), g.ToList())).ToList();

    /// <summary>How many shortcuts can be shown beside Confirm when there is room for all of them.</summary>
    public static int MainKeyCount { get; } = Help.Count(s => s.Shown == PosKeyShown.Main);
}
