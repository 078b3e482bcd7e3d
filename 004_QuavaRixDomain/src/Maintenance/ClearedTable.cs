namespace QuavaRix.Domain.Maintenance;

/// <param name="Table">The table that was cleared.</param>
/// <param name="Rows">How many rows it held when it was cleared.</param>
public sealed record ClearedTable(string Table, int Rows);
