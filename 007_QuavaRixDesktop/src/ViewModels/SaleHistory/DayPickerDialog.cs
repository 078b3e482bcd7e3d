using System;
using QuavaRix.Desktop.ViewModels.Sales;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels.SaleHistory;

/// <summary>
/// Every past day's sales — the day picker.  The value is nullable because the
/// operator may type one the box cannot parse, which disables the confirm rather than
/// matching nothing.  The day comes back at local midnight.
/// </summary>
public sealed partial class DayPickerDialog : PosDialog<DateTime?>
{
    public DayPickerDialog(DateTime initial, DateTime today)
    {
        // Midnight, the calendar's unit — a time of day would poison equality.
        _day = initial.Date;
        Last = today.Date;
    }

    /// <summary>The legacy picker's open lower bound — 2020.</summary>
    public DateTime First { get; } = new(2020, 1, 1);

    /// <summary>Today, the picker's upper bound.</summary>
    public DateTime Last { get; }

    public override string Title => "Show sales from one day";
    public override string Icon => "calendar-days";
    public override double Width => 400;

    [ObservableProperty]
    private DateTime? _day;

    [RelayCommand]
    public void Show()
    {
        // A null Day means the typed text did not parse. The dialog stays open without a result.
        if (Day is { } d)
        {
            Complete(d.Date);
        }
    }

    /// <summary>
    /// Enter counts as handled even when Show did nothing, so an unparsable day never passes Enter
    /// on to another handler.
    /// </summary>
    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText) =>
        key == Key.Enter && modifiers == ModifierKeys.None && Confirm();

    private bool Confirm()
    {
        Show();
        return true;
    }
}
