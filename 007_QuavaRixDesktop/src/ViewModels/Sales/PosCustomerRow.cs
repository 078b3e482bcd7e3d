using System;
using System.Linq;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// A row of the customer list in the picker - the picker's words (pending, advance,
/// village, phone) rather than the customer ledger's.
/// </summary>
public sealed partial class PosCustomerRow(Customer customer, int index) : ObservableObject
{
    public Customer Customer { get; } = customer;

    public int Index { get; } = index;

    public string Name => Customer.Name;

    /// <summary>The coin on the left - first letter of the name.</summary>
    public string Initial => Customer.Name.Length > 0 ? Customer.Name[..1].ToUpperInvariant() : "?";

    /// <summary>Village and a pretty phone number, dot-separated; blanks left out rather than shown as dashes.</summary>
    public string Details => string.Join("  ·  ", new[] { Customer.Village, Customer.Phone is { } phone ? Fmt.Phone(phone) : null }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>"₹1,420.00 pending" for what they owe, "₹300.00 advance" for what is theirs, otherwise null.</summary>
    public string? BalanceText =>
        Customer.Balance > 0 ? Fmt.Money(Customer.Balance) + " pending"
        : Customer.Balance < 0 ? Fmt.Money(Math.Abs(Customer.Balance)) + " advance"
        : null;

    /// <summary>Amber for "near limit", the money colour for "due", otherwise neutral.</summary>
    public string BalanceTone =>
        Customer.Balance <= 0 ? "info" : Customer.IsHighRisk ? "warning" : "danger";

    public bool NearLimit => Customer.IsHighRisk;

    [ObservableProperty]
    private bool _isHighlighted;
}
