using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Expenses;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Expenses;

/// <summary>One summary figure about the recorded expenses.</summary>
public sealed record ExpenseStat(string Label, string Value, string Tone);

/// <summary>One recorded spend as the table shows it.</summary>
public sealed record ExpenseRow(long Id, string Date, string Category,
    string Description, string Payment, string Amount, Expense Expense);
