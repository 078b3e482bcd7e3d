namespace QuavaRix.Migration.Bridge;

/// <summary>
/// One table's content check after the copy: rows before, moved and after, and whether the
/// source and destination digests are equal.
/// </summary>
public sealed record MoveTableLine(
    string Table,
    long? RowsBefore,
    long RowsMoved,
    long RowsAfter,
    bool DigestsEqual);
