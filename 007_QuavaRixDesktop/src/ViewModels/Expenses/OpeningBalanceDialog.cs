/*
 * Records everything spent before a cut-off date as one lump-sum expense and passes it to the
 * caller's save callback. The cut-off defaults to the day before today, the date picker reaches
 * back to January 1 ten years earlier, and the amount label shows the given currency symbol.
 * Validate accepts only an amount that parses to more than zero. Save parses it again and turns
 * the cut-off into a DateOnly.
 */
using System;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Expenses;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Expenses;

/// <summary>Record, as one number, what the shop spent before this began being kept.</summary>
public sealed partial class OpeningBalanceDialog : FormDialog
{
    private readonly Action<OpeningBalanceExpenseInput> _save;

    public OpeningBalanceDialog(DateTime today, string symbol, Action<OpeningBalanceExpenseInput> save)
    {
        Today = today.Date;
        // This defaults the cut-off to yesterday. For example, a dialog opened on the 10th starts
        // at the 9th.
        _upTo = Today.AddDays(-1);
        AmountLabel = $"Total spent up to that date ({symbol})";
        _save = save;
    }

    public override string Title => "Opening Balance";
    public override string Icon => "history";
    public override double Width => 500;
    public override string SubmitLabel => "Save Opening Balance";
    public string Intro => "Enter everything the shop spent before it started using QuavaRix as "
                           + "one total, rather than one entry at a time.";
    public string Warning => "Add this once. If you also enter those old expenses one by one, "
                             + "they will be counted twice.";
    public string AmountLabel { get; }
    public DateTime Today { get; }
    /// <summary>
    /// If Today falls in year Y, the earliest date that can be picked is January 1 of Y minus 10.
    /// </summary>
    public DateTime FirstDate => new(Today.Year - 10, 1, 1);

    [ObservableProperty]
    private DateTime? _upTo;

    [ObservableProperty]
    private string _amountText = string.Empty;

    [ObservableProperty]
    private string _description = "Expenses before QuavaRix";

    protected override bool Validate()
    {
        // The `is not > 0` pattern matches both an unparseable amount (null) and a zero or
        // negative one, so all three get the same message.
        if (Num.Parse(AmountText) is not > 0)
        {
            Errors.Set("amount", "Enter the total amount");
            return false;
        }
        return true;
    }

    protected override void Save()
    {
        _save(new OpeningBalanceExpenseInput(
            Num.Parse(AmountText)!.Value,
            DateOnly.FromDateTime(UpTo ?? Today.AddDays(-1)),
            Description));
    }

    /// <summary>
    /// Only the amount and the cut-off date are listed here. The description key is not included.
    /// </summary>
    protected override bool FieldShown(string field) =>
        field is "amount" or "upTo";
}
