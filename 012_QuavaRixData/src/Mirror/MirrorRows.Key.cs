using System.Globalization;
using System.Text.Json;

namespace QuavaRix.Data.Mirror;

public static partial class MirrorRows
{
    /// <summary>
    /// The key that names a row of a table without an identity: the bare key text of a single key
    /// column, a JSON array of the key texts of a compound key, and the rowid for a table with no
    /// key columns at all. The delete images PgRowCapture writes from a key alone use the same
    /// spelling, so an upsert and a delete of one row carry one key.
    /// </summary>
    internal static string KeyOf<TRow>(MirrorTable table, TRow row, long rowId) where TRow : IMirrorRow
    {
        ArgumentNullException.ThrowIfNull(table);
        return table.KeyColumns.Count switch
        {
            0 => rowId.ToString(CultureInfo.InvariantCulture),
            1 => KeyText(row.GetValue(row.GetOrdinal(table.KeyColumns[0]))),
            _ => JsonSerializer.Serialize(table.KeyColumns.Select(c => KeyText(row.GetValue(row.GetOrdinal(c)))).ToArray()),
        };
    }
}
