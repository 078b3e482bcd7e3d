/*
 * Holds the texts that cheque operations throw alongside their error codes; the ones that take a
 * status show that status's label in lower case.
 */
namespace QuavaRix.Domain.Cheques;

/// <summary>Messages returned by cheque operations.</summary>
public static class ChequeMessages
{
    public const string NeedsAmount = "A cheque needs an amount.";
    public const string NeedsNumber = "A cheque needs its number — it is how it is traced when the bank returns it.";
    /// <summary>
    /// Receive passes the number as typed rather than trimmed, so the message repeats what the user
    /// entered.
    /// </summary>
    public static string AlreadyOutstanding(string typedNumber) =>
        $"Cheque {typedNumber} is already recorded and still outstanding.";
    public const string Missing = "That cheque no longer exists.";
    public static string ClearOnlyInHand(string status) =>
        $"Only a cheque still in hand can be cleared this way. This one is {ChequeStatus.Label(status).ToLowerInvariant()}.";
    /// <summary>
    /// MarkBounced uses this once the cheque is no longer outstanding.
    /// </summary>
    public static string AlreadySettled(string status) =>
        $"This cheque is already {ChequeStatus.Label(status).ToLowerInvariant()}.";
    public const string EndorseOnlyInHand = "Only a cheque still in hand can be given to a supplier.";
    public const string NotEndorsed = "This cheque was not given to a supplier.";
    public const string NoSupplier = "This cheque has no supplier recorded against it.";
    /// <summary>
    /// Raised when the party is neither a customer nor a shop, the only two a cheque can settle.
    /// </summary>
    public static string PartyUnsupported(string partyType) => $"A cheque cannot come from a {partyType}.";
}
