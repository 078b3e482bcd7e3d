/*
 * Carries the money settings a wholesale dialog reads: whether the cheque module and auto-posting
 * are on, the bank accounts, a function from a string to an optional number, and today's date.
 */
using QuavaRix.Domain.Banking;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

public sealed record ShopMoneyOptions(bool ChequeModule,
                                      bool AutoPost,
                                      IReadOnlyList<BankAccount> Accounts,
                                      Func<string, long?> DefaultFor,
                                      DateOnly Today)
{
    /// <summary>The till without money: cash and everything a sale already does.</summary>
    public static ShopMoneyOptions CashOnly(DateOnly today)
        => new(ChequeModule: false, AutoPost: false, Accounts: [], DefaultFor: _ => null, Today: today);
}
