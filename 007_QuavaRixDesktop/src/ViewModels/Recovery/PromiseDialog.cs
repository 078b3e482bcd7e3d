/*
 * A dialog view model for setting or replacing a customer's payment promise. It opens on tomorrow,
 * offers chips for common offsets and shows how far off the chosen date is. On Save it packages
 * customer id, date, amount and note into a PromiseInput. Date changes flow through OnDateChanged
 * to SyncChips and, via the notify attribute, refresh Relative.
 */
using System.Windows.Input;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>Sets a customer's next payment date, or edits one already set.</summary>
public sealed partial class PromiseDialog : KhataDialog<PromiseInput>
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Relative))]
    private DateTime? _date;

    [ObservableProperty] private string _amountText = string.Empty;
    [ObservableProperty] private string _note = string.Empty;

    public PromiseDialog(Customer customer, RecoveryPromise? current, DateOnly today)
    {
        Customer = customer;
        Current = current;
        Today = today;
        // Setting the property raises OnDateChanged before Chips exists, which is why SyncChips
        // returns early on null; the call after the chips are built does the real marking.
        Date = today.AddDays(1).ToDateTime(TimeOnly.MinValue);
        Chips =
        [
            new("Tomorrow", 1), new("In 3 days", 3), new("Next week", 7), new("In 15 days", 15),
        ];
        SyncChips();
    }

    public Customer Customer { get; }
    public RecoveryPromise? Current { get; }
    public DateOnly Today { get; }

    public override string Title => Current is null ? "Payment date" : "New payment date";
    public override string Subtitle => Customer.Name;
    public override string Icon => "calendar-clock";
    public override double Width => 440;

    /// <summary>The note carried over from the date being replaced, shown as a hint.</summary>
    public string? PreviousNote => Current is null
        ? null
        : RecoveryRules.PreviousPromiseNote(Current, Today, Fmt.Date(Current.DueDate));

    public string OwesText => Fmt.Money(Customer.Balance);
    public string Symbol => Fmt.CurrencySymbol;

    public IReadOnlyList<DateChip> Chips { get; }

    public DateTime First => Today.ToDateTime(TimeOnly.MinValue);
    public DateTime Last => Today.AddDays(365).ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// Counts whole days from Today: a date three days ahead gives "in 3 days", and one day ahead
    /// gives "tomorrow".
    /// </summary>
    public string Relative => Date is { } d
        ? (DateOnly.FromDateTime(d).DayNumber - Today.DayNumber) switch
        {
            0 => "today",
            1 => "tomorrow",
            var n => $"in {n} days",
        }
        : string.Empty;

    [RelayCommand]
    private void Pick(DateChip? chip)
    {
        if (chip is not null)
        {
            // Choosing "Next week" on the 10th sets the 17th, and the resulting SyncChips marks
            // only that chip.
            Date = Today.AddDays(chip.Days).ToDateTime(TimeOnly.MinValue);
        }
    }

    private void SyncChips()
    {
        if (Chips is null)
        {
            return;
        }
        foreach (var chip in Chips)
        {
            chip.IsSelected = Date is { } d && DateOnly.FromDateTime(d) == Today.AddDays(chip.Days);
        }
    }

    public override ICommand? Primary => SaveCommand;

    [RelayCommand]
    public void Save()
    {
        if (Date is not { } d)
        {
            return;
        }
        // A blank or unparsable amount becomes 0, which the history list shows as "no amount
        // said".
        Complete(new PromiseInput(Customer.Id, DateOnly.FromDateTime(d), Num.Parse(AmountText) ?? 0m, Num.Blank(Note)));
    }

    partial void OnDateChanged(DateTime? value) => SyncChips();
}

/// <summary>One single-select choice on the payment-date dialog.</summary>
public sealed partial class DateChip : ObservableObject
{
    public DateChip(string label, int days)
    {
        Label = label;
        Days = days;
    }

    public string Label { get; }
    public int Days { get; }

    /// <summary>
    /// Observable so a chip's highlight updates when SyncChips flips it after a pick or a manual
    /// date change.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
