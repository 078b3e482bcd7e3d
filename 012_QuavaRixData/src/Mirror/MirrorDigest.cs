using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data.Mirror;

/// <summary>
/// The digest the two sides of a synchronisation compare: the
/// <em>logical</em> contents of one database rather than a checksum of its
/// file. Every row's identity, then every column in name order, is written as
/// an unambiguous encoding and folded into a SHA-256, so two databases with
/// the same rows give the same digest however their pages were laid out.
/// <para>A table with an identity column is read in that column's order and
/// each row is named by the uuid derived from its rowid. A table with none
/// names a row by its keys instead, and its rows are folded in unsigned byte
/// order of those keys.</para></summary>
public static class MirrorDigest
{
    /// <summary>One table's part of the digest: how many rows it holds, and a
    /// hash of all of them read back in identity order.</summary>
    public sealed record Table(string Name, long Rows, string Digest);

    /// <summary>Every mirrored table's digest, keyed by table name in name
    /// order. Read inside <paramref name="transaction"/>, so every table is at
    /// the same commit.</summary>
    public static IReadOnlyDictionary<string, Table> Compute(
        SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Identity seeds are read once for all tables, inside the same transaction as the rows.
        var seeds = IdentityRanges.Read(connection, transaction);
        var digest = new SortedDictionary<string, Table>(StringComparer.Ordinal);
        // Tables are visited in ordinal name order, matching the ordinal SortedDictionary.
        foreach (var table in MirrorRows.Tables(connection, transaction).Values.OrderBy(t => t.Name, StringComparer.Ordinal))
        {
            digest[table.Name] = DigestOf(connection, transaction, table, seeds.Of(table.Name));
        }
        return digest;
    }

    private static Table DigestOf(
        SqliteConnection connection, SqliteTransaction? transaction, MirrorTable table,
        IReadOnlyList<IdentityRanges.Range> seeds)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Every table's rowid rides along in the first column: it derives the
        // uuid of a table with an identity, and names a row to KeyOf otherwise.
        command.CommandText = table.HasIdentity
            ? "SELECT rowid AS \"__mirror_rowid\", * FROM " + TableDigest.Quote(table.Name) +
              " ORDER BY " + TableDigest.Quote(table.IdColumn)
            : "SELECT rowid AS \"__mirror_rowid\", * FROM " + TableDigest.Quote(table.Name);
        using var reader = command.ExecuteReader();
        // In the users table the sanitised columns are hashed as NULL, so those values never
        // affect the digest and both sides may differ in them.
        var userTable = string.Equals(table.Name, "users", StringComparison.OrdinalIgnoreCase);
        // Every column but the rowid, in ordinal name order.
        var columns = Enumerable.Range(1, reader.FieldCount - 1)
            .Select(i => (Name: reader.GetName(i), Index: i))
            .OrderBy(c => c.Name, StringComparer.Ordinal)
            .ToList();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A table with an identity is already read in order and is hashed as
        // it is read; the others are collected and sorted by key first.
        var rows = table.HasIdentity ? null : new List<(byte[] Key, byte[] Row)>();
        var count = 0L;
        var text = new StringBuilder();
        while (reader.Read())
        {
            var rowid = reader.GetInt64(0);
            string identity;
            long? sequence = null;
            if (table.HasIdentity)
            {
                if (seeds.Count == 0)
                {
                    // A table with an identity but no seed throws only once it has a row; an empty
                    // one digests fine with zero rows.
                    throw new InvalidOperationException(
                        "Table '" + table.Name + "' has rows but no identity seed, so its rows have no uuid.");
                }
                identity = QuavaRix.Core.DerivedUuid.Encode(IdentityRanges.SeedIn(seeds, rowid), rowid);
                sequence = rowid;
            }
            else
            {
                var key = MirrorRows.KeyOf(table, reader, rowid);
                // The "key:" prefix is added only when missing, so a key that already carries it
                // is not prefixed twice.
                identity = key.StartsWith("key:", StringComparison.Ordinal) ? key : "key:" + key;
            }
            text.Clear();
            // Unit separators (U+001F) end the identity, the sequence and each column, and a
            // record separator (U+001E) ends the row. A keyed table leaves the sequence field
            // empty.
            text.Append(identity).Append('\u001F');
            if (sequence is not null)
            {
                text.Append(sequence.Value.ToString(CultureInfo.InvariantCulture));
            }
            text.Append('\u001F');
            foreach (var (name, index) in columns)
            {
                text.Append(MirrorRows.WithoutNul(name)).Append('=');
                Encode(
                    userTable && MirrorRows.SanitisedUserColumns.Contains(name) ? null : reader.GetValue(index),
                    text);
                text.Append('\u001F');
            }
            text.Append('\u001E');
            var row = Encoding.UTF8.GetBytes(text.ToString());
            if (table.HasIdentity)
            {
                hash.AppendData(row);
            }
            else
            {
                rows!.Add((Encoding.UTF8.GetBytes(identity), row));
            }
            count++;
        }
        if (rows is not null)
        {
            // Keyed rows are sorted by the UTF-8 bytes of their identity, unsigned, so the order
            // does not depend on culture or on the read order.
            foreach (var (_, row) in rows.OrderBy(r => r.Key, ByteOrder.Instance))
            {
                hash.AppendData(row);
            }
        }
        return new Table(table.Name, count, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    /// <summary>One value, as an unambiguous token: <c>N</c> for NULL,
    /// <c>I:</c> and the digits for an integer, and otherwise <c>T:</c>, the
    /// UTF-8 byte length and the text — a real as its decimal text, a BLOB
    /// as base64.</summary>
    private static void Encode(object? value, StringBuilder text)
    {
        if (value is null or DBNull)
        {
            text.Append('N');
            return;
        }
        if (value is long integer)
        {
            text.Append("I:").Append(integer.ToString(CultureInfo.InvariantCulture));
            return;
        }
        var token = value switch
        {
            double real => MirrorRows.DecimalText(real),
            string s => MirrorRows.WithoutNul(s),
            byte[] blob => Convert.ToBase64String(blob),
            _ => MirrorRows.KeyText(value),
        };
        // The byte-length prefix keeps a value holding separators unambiguous. For example "ab"
        // becomes T:2:ab, and "é" becomes T:2:é.
        text.Append("T:")
            .Append(Encoding.UTF8.GetByteCount(token).ToString(CultureInfo.InvariantCulture))
            .Append(':')
            .Append(token);
    }

    /// <summary>Unsigned byte order, for the rows of a table without an
    /// identity column.</summary>
    private sealed class ByteOrder : IComparer<byte[]>
    {
        public static readonly ByteOrder Instance = new();
        /// <summary>
        /// A shorter array that is a prefix of a longer one sorts first.
        /// </summary>
        public int Compare(byte[]? x, byte[]? y) => x.AsSpan().SequenceCompareTo(y.AsSpan());
    }
}
