using System.Diagnostics.CodeAnalysis;
using QuavaRix.Domain.Parties;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// What checkout does next: ask the cashier to confirm an advance, ask for a cheque's details, or go ahead.
/// </summary>
public abstract record CheckoutDecision
{
    /// <summary>
    /// The private constructor means only the nested records can be decisions, so a switch on them
    /// covers every case.
    /// </summary>
    private CheckoutDecision()
    {
    }

    /// <summary>
    /// A named customer paid more than the bill, and the extra may be kept as advance.
    /// </summary>
    public sealed record ConfirmAdvance(decimal GrandTotal, decimal Paid, decimal Overpaid,
        string Title, string Body, string Extra, string Note) : CheckoutDecision;

    /// <summary>
    /// A cheque pays <c>Amount</c>, and its details are needed before the bill is saved.
    /// </summary>
    public sealed record AskCheque(decimal Amount, string? PartyName) : CheckoutDecision;

    /// <summary>
    /// Go ahead. <c>ChequeAmount</c> is what the cheque pays, if there is one.
    /// </summary>
    public sealed record Ready(decimal ChequeAmount, ChequeDetails? Cheque) : CheckoutDecision;
}
