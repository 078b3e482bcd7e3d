namespace QuavaRix.Data.Mirror;

/// <summary>A mirrored table: its name, its identity column if it has one,
/// and the columns that name a row otherwise.</summary>
public sealed record MirrorTable(string Name, string? IdColumn, IReadOnlyList<string> KeyColumns)
{
    /// <summary>
    /// A table is keyed by its identity column only when IdColumn is non-null.
    /// </summary>
    public bool HasIdentity => IdColumn is not null;
}
