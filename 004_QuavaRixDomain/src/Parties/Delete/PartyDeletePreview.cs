namespace QuavaRix.Domain.Parties.Delete;

/// <summary>What deleting one party destroys.</summary>
/// <remarks>
/// Ported from <c>customers_supplier.dart::_PartyDeletePreview</c>. The page showed
/// the balance and the document counts so the person confirming could see exactly
/// what they were about to lose.
/// </remarks>
/// <param name="LinkedPartyName">Set when this party shares a khata with a sister
/// record (a shop and a customer can be one khata). Deletion is refused then.</param>
public sealed record PartyDeletePreview(
    string Kind,
    long Id,
    string Name,
    decimal Balance,
    long Bills,
    long Returns,
    long LedgerEntries,
    long Bookings,
    decimal HeldAdvance,
    string? LinkedPartyName)
{
    /// <summary>
    /// Any single bill, return, ledger entry or booking counts as history. All four counts at zero
    /// means the party was never used.
    /// </summary>
    public bool HasHistory => Bills > 0 || Returns > 0 || LedgerEntries > 0 || Bookings > 0;

    /// <summary>
    /// Advances of 0.009 or less count as none, so a leftover of 0.005 raises no warning.
    /// </summary>
    public bool HasHeldAdvance => HeldAdvance > 0.009m;

    /// <summary>
    /// A balance within half a unit either side of zero counts as settled. For example, -0.004
    /// shows no balance line.
    /// </summary>
    public bool HasBalance => Math.Abs(Balance) > 0.005m;

    public bool IsLinked => LinkedPartyName is not null;
}
