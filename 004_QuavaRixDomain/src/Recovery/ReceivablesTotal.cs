namespace QuavaRix.Domain.Recovery;

/// <summary>the money to receive, split by customers and shops</summary>
public sealed record ReceivablesTotal(
    decimal Total,
    int Parties,
    decimal FromCustomers,
    decimal FromShops);
