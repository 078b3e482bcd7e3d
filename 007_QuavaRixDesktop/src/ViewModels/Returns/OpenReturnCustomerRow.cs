using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>One row in the search results: a customer, presented only.</summary>
public sealed record OpenReturnCustomerRow(OpenReturnParty Party)
{
    public OpenReturnCustomerRow(Customer customer) : this(OpenReturnParty.From(customer))
    {
    }

    public string Name => Party.Name;
    /// <summary>
    /// An empty name shows "?" so the badge is never blank.
    /// </summary>
    public string Initial => Party.Name.Length > 0 ? Party.Name[..1].ToUpperInvariant() : "?";
    /// <summary>Place and phone, whichever are on file.</summary>
    public string? Details =>
        string.Join(" · ", new[] { Party.Place, Party.Phone }.Where(p => !string.IsNullOrWhiteSpace(p)))
        is { Length: > 0 } details ? details : null;

    /// <summary>An advance when the balance is below zero, otherwise what is due.</summary>
    public string BalanceText => Party.Balance < 0 ? "Advance " + Fmt.Money(-Party.Balance) : "Due " + Fmt.Money(Party.Balance);
}
