/*
 * Collects one expense (category, payment method, description, amount and date) and hands it to
 * the save callback the caller supplies. The constructor fixes the moment the dialog opened and
 * defaults the date to that day. Picking a payment method writes it onto the shared account
 * choice, whose reported value goes out with the expense. Validate requires a description and a
 * positive amount. Save reads the parsed amount with a null-forgiving access, so it depends on
 * Validate having accepted the text first.
 */
using System;
using System.Collections.Generic;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Expenses;
using QuavaRix.Domain.Payments;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Expenses;

/// <summary>Record one spend.</summary>
public sealed partial class AddExpenseDialog : FormDialog
{
    private readonly Action<ExpenseInput> _save;
    /// <summary>
    /// Keeps the full opening time, not just the day, so an expense dated today can carry the time
    /// of day.
    /// </summary>
    private readonly DateTime _opened;

    public AddExpenseDialog(DateTime now, AccountChoice account, Action<ExpenseInput> save)
    {
        _opened = now;
        _date = now.Date;
        Today = now.Date;
        Account = account;
        _save = save;
    }

    public override string Title => "Add Expense";
    public override string Icon => "receipt-text";
    public override string Tone => "warning";
    public override double Width => 520;
    public override string SubmitLabel => "Save Expense";

    public IReadOnlyList<string> Categories => ExpenseCategories.Manual;
    public IReadOnlyList<string> Methods => PaymentMethods.All;
    public AccountChoice Account { get; }
    public DateTime Today { get; }
    public DateTime FirstDate => ExpenseService.FirstPickableDate.ToDateTime(TimeOnly.MinValue);

    [ObservableProperty]
    private string _category = "Miscellaneous";

    [ObservableProperty]
    private string _paymentMode = "Cash";

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _amountText = string.Empty;

    // Choosing a payment method is what chooses the account the amount
    // is reported against.
    partial void OnPaymentModeChanged(string value)
    {
        Account.Method = value;
    }

    [ObservableProperty]
    private DateTime? _date;

    protected override bool Validate()
    {
        // Both checks always run, so the description and amount errors can be shown together.
        var valid = true;
        if (string.IsNullOrEmpty(Description))
        {
            Errors.Add("description", "Required");
            valid = false;
        }

        // A null result means the text did not parse. Zero and negative values parse but are
        // rejected in the next branch.
        var amount = Num.Parse(AmountText);
        if (amount is null)
        {
            Errors.Add("amount", "Enter valid amount");
            valid = false;
        }
        else if (amount <= 0)
        {
            Errors.Add("amount", "Amount must be greater than 0");
            valid = false;
        }

        return valid;
    }

    protected override void Save()
    {
        // A cleared date falls back to today, and .Date drops any time that came from the picker.
        var day = (Date ?? Today).Date;
        // Opened at 14:30 on the 5th and left on the 5th, the expense is stamped 14:30 on the 5th.
        // If the 3rd is picked, it is stamped midnight of the 3rd.
        var when = day == _opened.Date ? _opened : day;
        _save(new ExpenseInput(Category, Description, Num.Parse(AmountText)!.Value,
            PaymentMode, when, Account.Reported));
    }

    /// <summary>
    /// The "description" and "amount" keys match the ones Validate uses for its errors.
    /// </summary>
    protected override bool FieldShown(string field) =>
        field is "description" or "amount" or "category" or "paymentMode" or "expenseDate";
}
