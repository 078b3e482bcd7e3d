using QuavaRix.Data.Legacy;

namespace QuavaRix.Migration.Bridge;

/// <summary>
/// One table captured in the archive: its name, its row count and its column names.
/// </summary>
public sealed record ArchivedTable(string Table, long Rows, IReadOnlyList<string> Columns);

/// <summary>
/// Holds the layout before and after the merge, the tables written to the archive, and the archive
/// file's path with its SHA-256 digest.
/// </summary>
public sealed record MultiCounterReport(
    MultiCounterLayout Before,
    MultiCounterLayout After,
    IReadOnlyList<ArchivedTable> Archived,
    string ArchiveFile,
    string ArchiveSha256);
