using QuavaRix.Printing.Layout;

namespace QuavaRix.Printing.Documents;

/// <summary>
/// The data for a customer's payment receipt: it answers two questions,
/// "what did you pay" and "what do you still owe", and nothing else.
/// </summary>
public sealed record PaymentCardData(
    string CustomerName,
    string? CustomerPhone,
    decimal Amount,
    decimal? BalanceAfter,
    string Method,
    DateTime ReceivedOn,
    string? Reference = null);
