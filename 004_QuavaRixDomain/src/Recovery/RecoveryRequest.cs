namespace QuavaRix.Domain.Recovery;

/// <summary>a payment received against a customer's balance — cash or a bank account; @SettlesOpenBills applies the money to the customer's open bills</summary>
public sealed record RecoveryRequest(
    long CustomerId,
    decimal Amount,
    string? Description,
    long UserId,
    string PaymentMode = "Cash",
    long? AccountId = null,
    bool SettlesOpenBills = true,
    DateTime? ReceivedOn = null);
