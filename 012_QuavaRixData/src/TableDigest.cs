using System.Security.Cryptography;
using System.Text;
using QuavaRix.Data.Engines;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data;

/// <summary>A deterministic fingerprint of one table's content.</summary>
/// <remarks>
/// <para>
/// Every row is rendered to a canonical byte string and the rows are hashed
/// in a fixed, SQL-independent order (the table's sorted column-name order),
/// so two engines produce byte-identical digests for byte-identical data.
/// Comparing per-table digests pinpoints the exact table (and the count)
/// where fidelity was lost, not just "the file differs".
/// </para>
/// </remarks>

public static class TableDigest
{
    public static IReadOnlyList<Result> ComputeAll(
        SqliteConnection connection,
        SqliteTransaction? transaction = null,
        params string[] excludePrefixes) =>
        [.. SchemaInfo.Tables(connection, transaction)
            .Where(t => !excludePrefixes.Any(p =>
                t.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(t => t, StringComparer.Ordinal)
            .ToList()
            .Select(t => Compute(connection, t, transaction))];

    /// <param name="transaction">
    /// The transaction whose read-view the digest is taken in.
    /// </param>
    public static Result Compute(SqliteConnection connection, string table, SqliteTransaction? transaction = null)
    {
        // Sort by the column *name*, never by the SQL select position.
        IReadOnlyList<SchemaInfo.Column> columns = SchemaInfo.Columns(connection, table, transaction);
        // Key columns follow their position within the key, not name order, so composite keys sort
        // the same way on every engine.
        List<string> keyColumns = [.. columns
            .Where(c => c.PrimaryKeyIndex > 0)
            .OrderBy(c => c.PrimaryKeyIndex)
            .Select(c => Quote(c.Name))];
        // Keyless SQLite tables fall back to rowid so the row order stays repeatable.
        string order = keyColumns.Count > 0 ? string.Join(", ", keyColumns) : "rowid";

        List<string> names = [.. columns
            .Select(c => c.Name)
            .OrderBy(n => n, StringComparer.Ordinal)];

        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            $"SELECT {string.Join(", ", names.Select(Quote))} " +
            $"FROM {Quote(table)} ORDER BY {order}";

        using SqliteDataReader reader = command.ExecuteReader();
        return ComputeRows(table, names, ReadRows(reader, names.Count));
    }

    /// <remarks>
    /// Backend-neutral desk re-check: same deterministic order (sorted column
    /// name), the key columns as the tie-break, and the same canonical row
    /// digest. Digests are therefore comparable between engines for
    /// byte-identical data.
    /// </remarks>
    public static IReadOnlyList<Result> ComputeAll(DbSession session, params string[] excludePrefixes)
    {
        ArgumentNullException.ThrowIfNull(session);
        return [.. session.Tables()
            .Where(t => !excludePrefixes.Any(p =>
                t.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(t => t, StringComparer.Ordinal)
            .Select(t => Compute(session, t))];
    }

    public static Result Compute(DbSession session, string table)
    {
        ArgumentNullException.ThrowIfNull(session);
        IReadOnlyList<SchemaInfo.Column> columns = session.Columns(table);
        List<string> names = [.. columns.Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal)];
        List<string> keyColumns = [.. columns
            .Where(c => c.PrimaryKeyIndex > 0)
            .OrderBy(c => c.PrimaryKeyIndex)
            .Select(c => Quote(c.Name))];
        // SQLite has an implicit rowid; Postgres does not and needs a key.
        string order = keyColumns.Count > 0
            ? string.Join(", ", keyColumns)
            : session.Engine == DbEngineKind.Sqlite
                ? "rowid"
                : string.Join(", ", names.Select(Quote));
        return ComputeRows(
            table,
            names,
            session.Backend.Stream(
                $"SELECT {string.Join(", ", names.Select(Quote))} " +
                $"FROM {Quote(table)} ORDER BY {order}"));
    }

    private static IEnumerable<object?[]> ReadRows(SqliteDataReader reader, int count)
    {
        while (reader.Read())
        {
            // A fresh array is created for each row because rows are yielded lazily and may be
            // held by the caller.
            object?[] row = new object?[count];
            for (int i = 0; i < count; i++)
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            yield return row;
        }
    }

    public static Result ComputeRows(string table, IReadOnlyList<string> sortedNames, IEnumerable<object?[]> rows)
    {
        using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        StringBuilder row = new StringBuilder();
        // The count is long so tables with more than int.MaxValue rows are still counted
        // correctly. An empty table yields zero and the hash of no input.
        long count = 0;
        foreach (object?[] values in rows)
        {
            count++;
            row.Clear();
            for (int i = 0; i < sortedNames.Count; i++)
            {
                // Every value is type-tagged and text is length-prefixed, so
                // distinct values render to distinct strings.
                row.Append(sortedNames[i]).Append('=');
                EncodeValue(values[i], row);
                // The unit separator closes each name=value pair, so the next column's name cannot
                // be read as part of this value.
                row.Append('\u001F');
            }
            // The record separator ends each row, so a row's bytes can never run on into the next
            // row's bytes inside the single running hash.
            row.Append('\u001E');
            digest.AppendData(Encoding.UTF8.GetBytes(row.ToString()));
        }
        // Lowercase hex keeps digests from either engine string-comparable.
        return new Result(table, count, Convert.ToHexStringLower(digest.GetHashAndReset()));
    }

    public static void EncodeValue(object? value, StringBuilder builder)
    {
        switch (value)
        {
            // SQL NULL may arrive as null or as DBNull, depending on the reader, and both must
            // render the same way.
            case null or DBNull:
                builder.Append('N');
                break;
            // Integers, reals, blobs and text carry distinct tags, so 5 as an integer (I:5) and
            // "5" as text (T:1:5) hash differently.
            case long integer:
                builder.Append("I:").Append(integer.ToString(System.Globalization.CultureInfo.InvariantCulture));
                break;
            case double real:
                // "R" round-trips a double exactly, so the same stored value
                // always renders to the same string.
                builder.Append("R:").Append(real.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                break;
            case byte[] blob:
                builder.Append("B:").Append(Convert.ToHexStringLower(blob));
                break;
            case string text:
                // The length prefix marks exactly where the text ends, so text containing the
                // separators or "=" cannot mimic other values. For example, "ab" renders as
                // T:2:ab.
                builder.Append("T:").Append(text.Length.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':').Append(text);
                break;
            // Any other CLR type has no canonical form here, so it is rejected rather than hashed
            // in an engine-dependent way.
            default:
                throw new ArgumentException(
                    $"A digest value must be a storage-class value, not {value.GetType().Name}.",
                    nameof(value));
        }
    }

    /// <summary>
    /// Doubling embedded quotes keeps any table or column name a single identifier.
    /// </summary>
    public static string Quote(string identifier) =>
        "\"" + identifier.Replace("\"", "\"\"") + "\"";

    public sealed record Result(string Table, long Rows, string Sha256);
}
