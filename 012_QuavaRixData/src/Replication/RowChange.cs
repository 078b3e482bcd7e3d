using System.Collections.Generic;

namespace QuavaRix.Data.Replication;

/// <summary>
/// One row's change. Keyed by the table's own primary key — its single integer Id, or the listed
/// key columns for a two-key link table.
/// </summary>
public sealed class RowChange
{
    /// <summary>The table's own name.</summary>
    public required string Table { get; init; }

    /// <summary>The row's own integer primary key, or null for a two-key link table.</summary>
    public long? Id { get; init; }

    /// <summary>A two-key link table's key column values, or null for an entity table with a
    /// single Id.</summary>
    public IReadOnlyList<object?>? Key { get; init; }

    /// <summary>
    /// What happened to the row.
    /// </summary>
    public required RowOp Op { get; init; }

    /// <summary>The row's column values.</summary>
    public required IReadOnlyDictionary<string, object?> Values { get; init; }

    /// <summary>The columns' earlier values, when known; null otherwise.</summary>
    public IReadOnlyDictionary<string, object?>? Old { get; init; }

    /// <summary>The changed columns as text, when known; null otherwise.</summary>
    public IReadOnlyDictionary<string, string>? Delta { get; init; }

    /// <summary>This row's identifier as used internally and in the log: its Id, or its key
    /// columns' values as text.</summary>
    public string Ident => RowKey.Of(Id, Key);

    /// <summary>
    /// Example: a row in Items with Id 7 shows as "Items#7" followed by its operation.
    /// </summary>
    public override string ToString() => $"{Table}#{Ident} {Op}";
}
