namespace QuavaRix.Domain.Maintenance;

/// <summary>
/// What a shop holds right now — the counts shown on the confirmation screen,
/// so the person is deleting something they have been shown.
/// </summary>
public sealed record ResetPreview(int Sales, int Purchases, int LedgerRows, int Products, int Parties)
{
    /// <summary>
    /// True only when all five counts are zero; a shop holding only settings or users still counts
    /// as empty.
    /// </summary>
    public bool IsEmpty => Sales == 0 && Purchases == 0 && LedgerRows == 0 && Products == 0 && Parties == 0;

    /// <summary>
    /// Ledger rows are shown as khata entries, and parties as customers and suppliers.
    /// </summary>
    public string Summary =>
        $"In this shop right now:  {Sales} bills  ·  {Purchases} purchases  ·  {LedgerRows} khata entries  ·  {Products} products  ·  {Parties} customers and suppliers";
}
