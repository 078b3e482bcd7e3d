/*
 * Lists the given bookings as numbered rows and resolves the dialog's Answer with the one the
 * cashier picks, either through the Pick command or from the keyboard. HandleKey moves a single
 * highlight with Up and Down through the base Move helper, picks the highlighted row on Enter, and
 * maps digit keys 1–9 straight to rows 0–8. Esc or Dismiss goes to the base Cancel, which resolves
 * with null. _highlight is the state HandleKey and Highlight share, and each row's IsHighlighted
 * mirrors it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Bookings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>One open booking the counter could pay into.</summary>
public sealed partial class BookingChoiceRow(Booking booking, int index, string symbol) : ObservableObject
{
    public Booking Booking { get; } = booking;
    public int Index { get; } = index;
    public string Number => Booking.BookingNumber;
    /// <summary>
    /// The booking date is appended only when the booking has one, so a dateless booking shows just
    /// the chooser line.
    /// </summary>
    public string Line => BookingRules.ChooserLine(Booking, symbol) + (Booking.BookingDateValue is { } d ? " · " + Fmt.Date(d) : string.Empty);
    /// <summary>
    /// One-based label: the row at index 0 shows "1", which matches Digit turning key 1 into index
    /// 0.
    /// </summary>
    public string Key => (Index + 1).ToString(CultureInfo.InvariantCulture);
    [ObservableProperty] public partial bool IsHighlighted { get; set; }
}

/// <summary>
/// The chooser shown when a customer has more than one booking and the cashier
/// has not been told which one this sale is for.
/// </summary>
public sealed partial class BookingChooserDialog : PosDialog<Booking>
{
    private int _highlight;

    public BookingChooserDialog(IReadOnlyList<Booking> bookings, string symbol = "Rs.")
    {
        ArgumentNullException.ThrowIfNull(bookings);
        Rows = bookings.Select((b, i) => new BookingChoiceRow(b, i, symbol)).ToList();
        // With no bookings no row lights up, and the Enter and digit checks in HandleKey stop
        // anything from being picked.
        Highlight(0);
    }

    public IReadOnlyList<BookingChoiceRow> Rows { get; }
    public override string Title => "Which booking?";
    public override string Icon => "package-open";
    public override double Width => 460;
    public string Hint => "↑ ↓ to move  ·  Enter or 1–9 to pick  ·  Esc to cancel";

    [RelayCommand]
    public void Pick(BookingChoiceRow row)
    {
        if (row is null)
        {
            return;
        }
        // Complete only sets the result if none is set yet, so a second pick after the first is
        // ignored.
        Complete(row.Booking);
    }

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        if (modifiers != ModifierKeys.None)
        {
            // Modified keys are left unhandled so that other handlers can act on them.
            return false;
        }
        if (key is Key.Up or Key.Down)
        {
            Highlight(Move(_highlight, Rows.Count, key));
            return true;
        }
        // The bounds check matters because Move returns -1 when there are no rows.
        if (key == Key.Enter && _highlight >= 0 && _highlight < Rows.Count)
        {
            Pick(Rows[_highlight]);
            return true;
        }
        // Only the first nine rows can be reached by digit. For example, with three rows key 4
        // gives digit 3, which fails the check and falls through to false.
        if (Digit(key) is { } digit && digit < Rows.Count)
        {
            Pick(Rows[digit]);
            return true;
        }

        return false;
    }

    private void Highlight(int index)
    {
        _highlight = index;
        foreach (var row in Rows)
        {
            row.IsHighlighted = row.Index == index;
        }
    }
}
