using System;
using QuavaRix.Domain.Parties;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Parties;

namespace QuavaRix.Desktop.ViewModels.Ledger;

/// <summary>One row of the party ledger screen: a customer with their balance already shaped for display.</summary>
public sealed class LedgerCustomerRow
{
    public LedgerCustomerRow(Customer customer) => Customer = customer;

    public Customer Customer { get; }

    public string Name => Customer.Name;
    public string Initial => KhataText.Initial(Customer.Name);
    /// <summary>
    /// Missing village or phone become empty, so the separator always appears.
    /// </summary>
    public string Details => $"{Customer.Village ?? string.Empty} | {Customer.Phone ?? string.Empty}";
    public string BalanceText => Fmt.Money(Math.Abs(Customer.Balance));
    /// <summary>
    /// A positive balance is money owed and shows as danger; zero or an advance shows as success.
    /// </summary>
    public string BalanceTone => Customer.Balance > 0 ? "danger" : "success";
    public string Caption => Customer.BalanceCaption;
}
