namespace QuavaRix.Data.Postgres;

// Export's block watermark: the greater of the given block-zero expression
// and the highest sequence recorded for the entity in sqlite_block_sequence.
internal static class PgBlocks
{
    /// <summary>
    /// The caller's SQL must alias the row being exported as s with an entity column. With no
    /// sequence row, MAX yields NULL and GREATEST ignores it, leaving blockZero.
    /// </summary>
    public static string HighestSequence(string blockZero) =>
        $"GREATEST({blockZero}, (SELECT MAX(b.seq) FROM sqlite_block_sequence b WHERE b.name = s.entity))";
}
