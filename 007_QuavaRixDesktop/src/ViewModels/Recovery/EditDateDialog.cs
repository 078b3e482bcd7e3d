/*
 * A dialog view model for moving an existing promise to a new payment date. It starts on the
 * current date and note, and the user picks a date directly or through quick-pick chips.
 * OnDateChanged keeps the chips' selection in step with Date, and Save returns the chosen date and
 * trimmed note as a NewDate.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using QuavaRix.Domain.Recovery;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Recovery;

/// <summary>The replacement date a <see cref="EditDateDialog"/> records, with its note.</summary>
public sealed record NewDate(DateOnly Date, string Note);

/// <summary>Records a replacement payment date for a promise already taken — and why.</summary>
public sealed partial class EditDateDialog : KhataDialog<NewDate>
{
    public EditDateDialog(string customerName, DateOnly current, string? note, DateOnly today)
    {
        CustomerName = customerName;
        Today = today;
        // Assigns the backing field, not the property, so OnDateChanged does not fire here; the
        // explicit SyncChips call below marks the matching chip instead.
        _date = current.ToDateTime(TimeOnly.MinValue);
        // A null note becomes empty so Save can always trim it.
        _note = note ?? string.Empty;
        Chips =
        [
            new("Today", 0), new("Tomorrow", 1), new("In 3 days", 3), new("Next week", 7), new("In 15 days", 15),
        ];
        SyncChips();
    }

    public string CustomerName { get; }
    public DateOnly Today { get; }

    public override string Title => "Change payment date";
    public override string Subtitle => CustomerName;
    public override string Icon => "calendar-sync";
    public override double Width => 440;

    public IReadOnlyList<DateChip> Chips { get; }
    /// <summary>
    /// Unlike PromiseDialog, the window reaches a year into the past as well as ahead.
    /// </summary>
    public DateTime First => Today.AddDays(-365).ToDateTime(TimeOnly.MinValue);
    public DateTime Last => Today.AddDays(365).ToDateTime(TimeOnly.MinValue);

    [ObservableProperty]
    private DateTime? _date;

    [ObservableProperty] private string _note;

    [RelayCommand]
    private void Pick(DateChip? chip)
    {
        if (chip is not null)
        {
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
        // With no date chosen, Save does nothing and no result is produced.
        if (Date is not { } d)
        {
            return;
        }
        Complete(new NewDate(DateOnly.FromDateTime(d), Note.Trim()));
    }

    partial void OnDateChanged(DateTime? value) => SyncChips();
}
