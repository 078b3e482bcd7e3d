namespace QuavaRix.Domain.Sales;

/// <summary>
/// What is still owed on a counter sale, with the day it is promised.
/// </summary>
public sealed record PromiseRequest(
    long CustomerId,
    DateOnly DueDate,
    decimal Amount,
    string Note,
    long? UserId);

/// <summary>
/// A cheque the customer wrote for a sale, ready to be filed.
/// </summary>
public sealed record ChequeToFile(
    string ChequeNumber,
    string BankName,
    DateOnly ChequeDate,
    decimal Amount,
    long CustomerId,
    string PartyName,
    long SaleId,
    string Notes,
    long? UserId)
{
    /// <summary>
    /// Fixed filing values shared by every cheque taken at the till; they are not per-instance
    /// data, so they stay out of the record's equality.
    /// </summary>
    public const string PartyType = "customer";
    public const string SourceType = "sale";
    public const string Status = "in_hand";
}

/// <summary>
/// What a checkout did: the gate's decision and, when it posted, the sale
/// and what the caller still has to file.
/// </summary>
public sealed record CheckoutResult(
    CheckoutDecision Decision,
    Sale? Sale,
    PromiseRequest? Promise,
    ChequeToFile? Cheque)
{
    /// <summary>Whether a sale was posted.</summary>
    public bool Completed => Sale is not null;
}
