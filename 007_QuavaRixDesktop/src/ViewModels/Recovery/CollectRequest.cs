namespace QuavaRix.Desktop.ViewModels.Recovery
{
    /// <summary>
    /// Payment intent to apply as a collection against a credit bill.
    /// </summary>
    /// <param name="Amount">Amount to collect.</param>
    /// <param name="Method">Free-text payment method (e.g. "Efectivo", "Transferencia").</param>
    /// <param name="AccountId">Bank account to credit, if any.</param>
    /// <param name="Note">Optional free-text reference.</param>
    /// <param name="WriteOffRest">
    /// When true, the remaining balance is forgiven after this collection.
    /// </param>
    public sealed record CollectRequest(
        decimal Amount,
        string Method,
        long? AccountId,
        string Note,
        bool WriteOffRest);
}
