using System.Globalization;
using System.Linq;
using QuavaRix.Data;
using Npgsql;

namespace QuavaRix.Migration.ServerBackup;

/// <summary>
/// Digests every table a Postgres build has the way SQLite's own digests them
/// (<see cref="TableDigest"/>), over one transaction — which is what keeps the rows
/// being folded in from changing between the tables.
/// </summary>
public static class PgSnapshotDigest
{
    public static IReadOnlyList<TableDigest.Result> ComputeAll(NpgsqlConnection pg, NpgsqlTransaction tx, string schema)
    {
        var tables = new List<(uint Oid, string Name)>();
        using (var list = new NpgsqlCommand(
            "SELECT c.oid, c.relname FROM pg_catalog.pg_class c " +
            "JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace " +
            "WHERE n.nspname = @s AND c.relkind IN ('r', 'p')", pg, tx))
        {
            list.Parameters.AddWithValue("s", schema);
            using var reader = list.ExecuteReader();
            while (reader.Read())
                tables.Add((reader.GetFieldValue<uint>(0), reader.GetString(1)));
        }
        // Tables are digested in ordinal name order so the list lines up with the SQLite side
        // whatever order the catalogue returns.
        return tables.OrderBy(t => t.Name, StringComparer.Ordinal)
            .Select(t => Compute(pg, tx, schema, t.Oid, t.Name)).ToList();
    }

    private static TableDigest.Result Compute(NpgsqlConnection pg, NpgsqlTransaction tx, string schema, uint oid, string table)
    {
        var columns = new List<string>();
        using (var cols = new NpgsqlCommand(
            "SELECT attname FROM pg_catalog.pg_attribute WHERE attrelid = @o AND attnum > 0 AND NOT attisdropped", pg, tx))
        {
            // The table is found by oid, not name, so a table with the same name in another schema
            // is never read.
            cols.Parameters.Add(new NpgsqlParameter("o", NpgsqlTypes.NpgsqlDbType.Oid) { Value = oid });
            using var reader = cols.ExecuteReader();
            while (reader.Read())
                columns.Add(reader.GetString(0));
        }
        var keys = new List<string>();
        using (var pk = new NpgsqlCommand(
            "SELECT a.attname FROM pg_catalog.pg_index i " +
            "JOIN pg_catalog.pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY (i.indkey) " +
            "WHERE i.indrelid = @o AND i.indisprimary ORDER BY array_position(i.indkey, a.attnum)", pg, tx))
        {
            pk.Parameters.Add(new NpgsqlParameter("o", NpgsqlTypes.NpgsqlDbType.Oid) { Value = oid });
            using var reader = pk.ExecuteReader();
            while (reader.Read())
                keys.Add(reader.GetString(0));
        }

        // Columns are read in name order, not table order, so two builds whose columns were added
        // in different orders still digest alike.
        var columnOrder = columns.OrderBy(c => c, StringComparer.Ordinal).ToList();
        // Without a primary key every column sets the order, so identical tables still yield their
        // rows in one order.
        var keyOrder = (keys.Count > 0 ? keys : columnOrder).Select(TableDigest.Quote);
        using var command = new NpgsqlCommand(
            "SELECT " + string.Join(", ", columnOrder.Select(TableDigest.Quote)) +
            " FROM " + TableDigest.Quote(schema) + "." + TableDigest.Quote(table) +
            " ORDER BY " + string.Join(", ", keyOrder), pg, tx);
        using var rows = command.ExecuteReader();
        return TableDigest.ComputeRows(table, columnOrder, Rows(rows, columnOrder.Count));
    }

    private static IEnumerable<object?[]> Rows(NpgsqlDataReader reader, int count)
    {
        while (reader.Read())
        {
            var row = new object?[count];
            for (var i = 0; i < count; i++)
                row[i] = reader.IsDBNull(i) ? null : Normalise(reader.GetValue(i));
            yield return row;
        }
    }

    // Postgres hands a numeric back as a decimal, an int4 as an int and a timestamp as
    // a DateTime, which are not the int64/double/string/bytes a SQLite digest is fed —
    // and the same value must be fed as the same type, or its digests disagree. Whole
    // decimals are fed as integers, the way SQLite would store them; others as doubles.
    private static object? Normalise(object value) =>
        value switch
        {
            long or double or string or byte[] => value,
            int i => (long)i,
            short s => (long)s,
            float f => (double)f,
            bool b => b ? 1L : 0L,
            decimal d => d == decimal.Truncate(d) ? (long)d : (object)(double)d,
            DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
        };
}
