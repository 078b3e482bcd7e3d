namespace QuavaRix.Domain.Sales;

/// <summary>The details of a cheque taken at checkout.</summary>
public sealed record ChequeDetails(string Number, string Bank, DateOnly ChequeDate, string Notes);

/// <summary>What the cashier answered when a checkout asked again.</summary>
public sealed record CheckoutAnswers(bool KeepAsAdvance = false, ChequeDetails Cheque = null)
{
    /// <summary>
    /// The shared instance for a checkout with no answers yet: no advance kept and no cheque.
    /// </summary>
    public static readonly CheckoutAnswers None = new(false, null);
}
