using QuavaRix.Domain.Sales;

namespace QuavaRix.Domain.Wholesale;

/// <summary>The answer to "are we ready to charge this bill?"</summary>
public abstract record WholesaleDecision
{
    /// <summary>
    /// The private constructor means only the nested records can be decisions, so callers can match
    /// on a closed set.
    /// </summary>
    private WholesaleDecision() { }

    /// <summary>Nothing to charge; the till should do nothing at all.</summary>
    public sealed record Ignored : WholesaleDecision;

    /// <summary>
    /// The bill comes to <see cref="GrandTotal"/> but <see cref="Paid"/> is
    /// larger. Only an answer — the till asks before charging.
    /// </summary>
    public sealed record ConfirmAdvance(decimal GrandTotal, decimal Paid, decimal Overpaid,
        string Title, string Body, string Extra, string Note) : WholesaleDecision;

    /// <summary>
    /// The wholesale cheque module is on, the bill is paid by cheque, and the
    /// cheque's details are needed before the bill can be charged.
    /// </summary>
    public sealed record AskCheque(decimal Amount, string PartyName) : WholesaleDecision;

    /// <summary>Ready to charge; <see cref="Bill"/> is what would become the write.</summary>
    public sealed record Ready(WholesaleBillDraft Bill, decimal ChequeAmount = 0m,
        ChequeDetails? Cheque = null) : WholesaleDecision;
}
