/*
 * Builds column-keyed snapshots of stock rows for sync: From copies a row's values, and Snapshot
 * loads one row by id, then adds its uuid from RowIdentity.
 */
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Stock;

/// <summary>Shared helpers for stock sync row snapshots.</summary>
internal static class RowPayload
{
    public static Dictionary<string, object?> From(DbRow row)
    {
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Null and DBNull become null, a double becomes decimal via Dec.FromReal, and other values
        // pass through unchanged.
        foreach (var column in row.Columns)
            payload[column] = row.Raw(column) is null or DBNull
                ? null
                : row.Raw(column) is double real ? Dec.FromReal(real) : row.Raw(column);

        return payload;
    }

    /// <summary>Whole row plus its resolved uuid.</summary>
    public static Dictionary<string, object?>? Snapshot(DbSession session, string table, long id)
    {
        var row = session.QuerySingleOrDefault($"SELECT * FROM {TableDigest.Quote(table)} WHERE id = @id", new { id });
        if (row is null) return null;

        var payload = From(row);
        // Overwrites any uuid column copied from the row.
        payload["uuid"] = RowIdentity.For(session, table, id);
        return payload;
    }
}
