namespace QuavaRix.Migration.Bridge;

/// <summary>
/// The legacy source file is renamed after a confirmed move. The new name keeps the original
/// base name and extension and marks the day of the move.
///
/// Kept pure: the day is a parameter so the exact function is testable.
/// </summary>
public static class LegacyFileAfterMove
{
    public const bool Rename = true;

    public static string RenamedName(string legacyFile, DateTime day)
    {
        // Only the file name is returned, without its directory. Example: "till.db" on 2024-03-05
        // becomes "till.pre-postgres-20240305.db"; a name without an extension gets no trailing
        // dot.
        return $"{Path.GetFileNameWithoutExtension(legacyFile)}.pre-postgres-{day:yyyyMMdd}{Path.GetExtension(legacyFile)}";
    }
}
