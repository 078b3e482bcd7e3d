using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Banking;

/// Whether a fund account is a bank account or a mobile wallet
/// (<c>shop_accounts.account_type</c>). Transfers are refused across the two
/// (<see cref="AccountTransferRepository"/>): build 7 keeps wallet
/// balances in their own tile and MONTH report row and never lets a bank
/// transfer blend them.
public enum AccountType
{
    /// <summary>
    /// Transfers are refused between a Bank and a Wallet account.
    /// </summary>
    Bank,
    Wallet,
}
