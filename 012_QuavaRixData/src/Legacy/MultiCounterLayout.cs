using System.Globalization;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Legacy;

/// <summary>
/// The multi-counter markers found in a legacy file.
/// </summary>
/// <param name="DayBookHasCounterName">Whether this file's <c>day_book</c> keeps a date per counter.</param>
/// <param name="CounterOrderTables">The <c>counter_order*</c> tables, in sorted order.</param>
/// <param name="CounterOrderRows">Rows per <c>counter_order*</c> table.</param>
/// <param name="InvoiceSeries">
/// The <c>invoice_next_seq_{Slug}</c> settings, keyed by the whole setting name and holding the raw
/// stored text, or <c>null</c> where the stored value is null.
/// </param>
/// <param name="SeparateDrawers">
/// The value of the <c>separate_drawers</c> setting, or <c>null</c> when it is absent or null.
/// </param>
/// <param name="DayBookCounters">Day_Book rows per Counter_Name, in sorted order. Empty when
/// <see cref="DayBookHasCounterName"/> is false.</param>
public sealed record MultiCounterLayout(
    bool DayBookHasCounterName,
    IReadOnlyList<string> CounterOrderTables,
    IReadOnlyDictionary<string, long> CounterOrderRows,
    IReadOnlyDictionary<string, string> InvoiceSeries,
    string? SeparateDrawers,
    IReadOnlyDictionary<string, long> DayBookCounters)
{
    public const string InvoiceSeriesPrefix = "invoice_next_seq_";
    public const string SeparateDrawersKey = "separate_drawers";

    /// <summary>Whether any <c>MultiCounter</c> marker is present.</summary>
    public bool HasAnyMarker => DayBookHasCounterName
        || CounterOrderTables.Count > 0
        || InvoiceSeries.Count > 0
        || SeparateDrawers is not null;

    /// <summary>Read the markers off an open connection. Read-only; nothing is written and nothing is upgraded.</summary>
    public static MultiCounterLayout Read(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        var tables = SchemaInfo.Tables(connection, transaction);

        // The table name is matched without regard to case, but the column name must be exactly
        // "counter_name".
        var hasDayBookCounterName = tables.Contains("day_book", StringComparer.OrdinalIgnoreCase)
            && SchemaInfo.Columns(connection, "day_book", transaction).Any(c => c.Name == "counter_name");

        // These are sorted ordinally so that the list order is the same on every read of the same
        // file.
        var orderTables = tables
            .Where(t => t.StartsWith("counter_order", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal)
            .ToList();
        // Each table found gets one COUNT(*) query. The name is quoted because it comes from the
        // file and not from code.
        var orderRows = orderTables.ToDictionary(
            t => t,
            t => Count(connection, transaction, "SELECT COUNT(*) FROM " + TableDigest.Quote(t)),
            StringComparer.Ordinal);

        // The values may be null. The dictionary is later passed as non-null text, but readers
        // must still expect null entries, as the record's documentation says.
        var invoiceSeries = new SortedDictionary<string, string?>(StringComparer.Ordinal);
        string? separateDrawers = null;
        if (tables.Contains("settings", StringComparer.OrdinalIgnoreCase))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "SELECT key, value FROM settings WHERE key LIKE 'invoice_next_seq_%' OR key = 'separate_drawers'";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Keys and values are read as raw objects and converted invariantly, because
                // legacy files may store them with any type affinity.
                var key = reader.IsDBNull(0)
                    ? string.Empty
                    : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty;
                var value = reader.IsDBNull(1) ? null : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture);
                if (key == SeparateDrawersKey)
                {
                    separateDrawers = value;
                }
                else if (key.StartsWith(InvoiceSeriesPrefix, StringComparison.Ordinal)
                    && key.Length > InvoiceSeriesPrefix.Length)
                {
                    invoiceSeries[key] = value;
                }
            }
        }

        // This stays empty unless day_book has counter_name, which matches the record's contract.
        var dayBookCounters = new SortedDictionary<string, long>(StringComparer.Ordinal);
        if (hasDayBookCounterName)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT counter_name, COUNT(*) FROM day_book GROUP BY counter_name";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A null counter_name is recorded under the empty string.
                dayBookCounters[reader.IsDBNull(0) ? string.Empty : Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty] =
                    reader.GetInt64(1);
            }
        }

        return new MultiCounterLayout(
            hasDayBookCounterName,
            orderTables,
            orderRows,
            invoiceSeries!,
            separateDrawers,
            dayBookCounters);
    }

    /// <summary>Open a file read-only — no <c>user_version</c> write, no WAL, no pool — and read it.</summary>
    public static MultiCounterLayout Read(string path)
    {
        // Pooling is off so that the file handle is released when the connection is disposed,
        // rather than being kept by a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return Read(connection);
    }

    private static long Count(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // COUNT(*) comes back as a long. Convert also accepts any other numeric boxing.
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
