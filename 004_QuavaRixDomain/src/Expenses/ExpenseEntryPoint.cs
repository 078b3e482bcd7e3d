namespace QuavaRix.Domain.Expenses;

/// <summary>Which screen records an expense: the Expenses page, or the Payments screen.</summary>
public enum ExpenseEntryPoint
{
    ExpensesScreen,
    PageAdd = ExpensesScreen,
    PaymentsScreen,
}
