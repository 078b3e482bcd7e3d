/*
 * Wraps a customer for a picker list, exposing name, a village-and-balance subtitle and a bindable
 * highlight flag.
 */
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Wholesale;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;

namespace QuavaRix.Desktop.ViewModels.Wholesale;

/// <summary>One customer rendered in the convert-to-shop picker — name, village and
/// khata balance.</summary>
public sealed partial class ConvertCustomerRow(Customer customer, int index) : ObservableObject
{
    public Customer Customer { get; } = customer;
    public int Index { get; } = index;

    public string Name => Customer.Name;
    /// <summary>
    /// Near-zero balances (under 0.005 either way) are left out and blank parts dropped, so no
    /// village and balance 0.003 gives an empty subtitle.
    /// </summary>
    public string Subtitle => string.Join("  ·  ", new[]
    {
        Customer.Village,
        Math.Abs(Customer.Balance) < 0.005m ? null : WholesaleTill.BalanceLabel(Customer.Balance, "Khata clear"),
    }.Where(part => !string.IsNullOrWhiteSpace(part)));

    [ObservableProperty] private bool _isHighlighted;
}
