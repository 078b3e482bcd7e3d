using QuavaRix.Core;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Expenses;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Expenses;

/// <summary>
/// Expenses: a date filter, a few period tiles, and one table — date, category,
/// description, mode, amount.
///
/// <para>Expenses and opening balances are added from here. Deleting an expense
/// needs the close-day permission as well, because it changes the day's cash.</para>
/// </summary>
[Page("expenses")]
public sealed partial class ExpensesViewModel : BackOfficePage
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFilters))]
    public partial DateTime? From { set; get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFilters))]
    public partial DateTime? To { set; get; }

    /// <summary>True while a period is set.</summary>
    public bool HasFilters => From is not null || To is not null;

    /// <summary>The expenses on screen — or, with a period set, those in that period.</summary>
    [ObservableProperty] public partial IReadOnlyList<ExpenseRow> Rows { set; get; } = [];
    /// <summary>The period tiles: the total, then each category.</summary>
    [ObservableProperty] public partial IReadOnlyList<ExpenseStat> Stats { set; get; } = [];
    [ObservableProperty] public partial ExpenseRow? Selected { set; get; }

    private string _symbol = "Rs.";

    public ExpensesViewModel(AppServices app, BackOfficeData data) : base(app, data) { }

    public override string Title => "Expenses";
    public override string Subtitle => "Track and manage business expenses";
    public override string Icon => "receipt-text";

    public bool IsEmpty => IsLoaded && Rows.Count == 0;
    public string EmptyTitle => HasFilters ? "No expenses in this period" : "No expenses recorded";

    /// <summary>The calendar's first date.</summary>
    public DateTime FirstPickable => ExpenseService.FirstPickableDate.ToDateTime(TimeOnly.MinValue);

    /// <summary>The calendar's last date — the open day, otherwise today.</summary>
    public DateTime LastPickable => Data.IsOpen ? Data.Now.Date : DateTime.Today;

    protected override Task OnLoadAsync()
    {
        // The filter and dates are copied before the load starts, so the read and the period title
        // describe the same filter even if the user edits the pickers while it runs.
        var filtered = HasFilters;
        var from = From; var to = To;
        return LoadDataAsync(() =>
        {
            var repo = new ExpenseRepository(Data.Db);
            IReadOnlyList<Expense> list = filtered
                ? repo.GetAll(from?.Date, to?.Date.AddDays(1).AddMilliseconds(-1), null)
                : repo.ScreenList();
            // The clock travels with the rows so each date is shown as the model date of that same
            // read.
            return (Data.Settings().CurrencySymbol, list, Data.Db.Clock);
        }, read => Present(read.CurrencySymbol, read.list, read.Clock, filtered ? PeriodOf(from, to) : null),
            MainSlot);
    }

    private void Present(string symbol, IReadOnlyList<Expense> list, IClock clock, string? period)
    {
        // The symbol is kept for the opening-balance dialog, which is opened after a load.
        _symbol = symbol;
        Rows = list.Select(e => new ExpenseRow(
            e.Id, Fmt.Date(e.ModelDate(clock)), e.Category, e.Description, e.PaymentMode,
            Fmt.Money(e.Amount), e)).ToList();

        var summary = ExpenseSummary.Of(list);
        // Without a period the total covers the unfiltered screen list, which the tile labels as
        // the last 30 days.
        var lead = period is not null ? $"Total ({period})" : "Total (30 days)";
        List<ExpenseStat> stats = [new(lead, Fmt.Money(summary.Total), "danger")];
        stats.AddRange(summary.Categories.Select(c => new ExpenseStat(c.Category, Fmt.Money(c.Total), "warning")));
        Stats = stats;
        // IsEmpty and EmptyTitle depend on Rows and HasFilters, which do not notify for them, so
        // they are raised here by hand.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyTitle));
    }

    /// <summary>The period named in the total tile; open ends read 'start' and 'today'.</summary>
    private static string PeriodOf(DateTime? from, DateTime? to)
        => $"{(from.HasValue ? Fmt.Date(from.Value) : "start")} – {(to.HasValue ? Fmt.Date(to.Value) : "today")}";

    /// <summary>
    /// Concurrent runs are allowed so that applying or clearing a filter again while a load is
    /// running is not blocked by the command.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ApplyFilter() => LoadAsync();

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ClearFilter()
    {
        // Both ends are cleared before loading, so OnLoadAsync sees no filter and falls back to
        // the screen list.
        From = null;
        To = null;
        return LoadAsync();
    }

    [RelayCommand]
    public async Task Add()
    {
        var (account, permissions) = DomainUser;
        var db = Data.Db;
        // Which account the expense leaves through — cash unless another is picked.
        var banking = new QuavaRix.Domain.Banking.BankRepository(db);
        var choice = new AccountChoice(banking.GetAccounts(true),
            db.Read(QuavaRix.Domain.Banking.AccountPosting.IsEnabled),
            "Cash",
            null,
            false,
            method => db.Read(s => QuavaRix.Domain.Banking.AccountPosting.DefaultAccountFor(s, method)));
        // The dialog runs the save itself, so the list reloads only when it reports that an
        // expense was recorded.
        if (await AskAsync(new AddExpenseDialog(Data.Now, choice, input =>
                new ExpenseService(Data.Db).Record(account, permissions, input, ExpenseEntryPoint.PageAdd))))
        {
            App.Toasts.Success("Expense saved.", "Saved");
            await LoadAsync();
        }
    }

    [RelayCommand]
    public async Task OpeningBalance()
    {
        var (account, permissions) = DomainUser;
        if (await AskAsync(new OpeningBalanceDialog(Data.Now, _symbol, input =>
                new ExpenseService(Data.Db).RecordOpeningBalance(account, permissions, input))))
            await LoadAsync();
    }

    // ------------------------------------------------------------------
    // Delete
    // ------------------------------------------------------------------

    /// <summary>"manageExpenses" to see the page at all; the delete also wants the
    /// close-day permission, because it changes the day's cash.</summary>
    public bool CanDelete => Can("manageExpenses") && Can("closeDay");

    [RelayCommand]
    public async Task Delete(ExpenseRow? row)
    {
        // A row passed with the command wins; otherwise the table's selection is used, and with
        // neither nothing happens.
        row ??= Selected;
        if (row is null)
            return;
        // The permission is checked before confirming, so a user who may not delete is never asked
        // to confirm.
        if (!CanDelete)
        {
            App.Toasts.Warning("Only someone who may close the day (a Store Manager or Admin) can delete an expense, " +
                               "because it changes the day's cash.", "Heads up");
            return;
        }
        if (!await App.Dialogs.ConfirmAsync("Delete Expense", $"Delete \"{row.Description}\"?",
                "Delete", true, "Cancel"))
            return;
        var (account, permissions) = DomainUser;
        try
        {
            // A refusal from the domain is shown as a toast and the list is left as it is; other
            // exceptions are not caught here.
            new ExpenseService(Data.Db).Delete(account, permissions, row.Id);
        }
        catch (DomainException ex)
        {
            App.Toasts.Error($"Expense could not be deleted: {ex.Message}", "Something went wrong");
            return;
        }
        await LoadAsync();
    }
}
