using System.Buffers;
using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using QuavaRix.Core;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Mirror;

/// <summary>A fresh shop refuses to adopt without a usable snapshot.</summary>
public sealed class ShopSnapshotException : Exception
{
    /// <summary>
    /// Code carries the reason apart from the human-readable message.
    /// </summary>
    public ShopSnapshotException(string code, string message) : base(message) { Code = code; }
    public string Code { get; }
}

/// <summary>
/// Serializes a committed database into the snapshot a fresh device adopts instead
/// of re-uploading rows (Server.md §17.5). Its contract is NOT "reproduce the
/// device": it is "produce a database the server's own checks and applier accept".
///
/// So every table is emitted in full -- especially plain join tables, whose rows
/// never enter the outbox and would otherwise never reach the server -- and rows
/// without an identity are written under their natural key.
///
/// Format: gzipped JSONL. First line is the header; the rest are upsert lines from
/// <see cref="MirrorRows"/>.
/// </summary>
public static class SnapshotWriter
{
    /// <param name="asOfSeq">oplog head the snapshot is valid up to, so the device keeps
    /// no unacknowledged history from before it</param>
    public static Result Write(DbSession session, Stream destination, string deviceId,
        long asOfSeq)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(destination);

        // A consistent set or none: the writer is single (Server.md §10.6).
        if (!session.IsWrite)
        {
            // Counting and reading must see one committed state. A write landing between the COUNT
            // queries and the row reads would make the header disagree with the body.
            throw new InvalidOperationException(
                "The snapshot is read inside the write gate (AgroDatabase.Write).");
        }

        // Deterministic order, so a given committed state always yields the same bytes.
        var tables = MirrorRows.Tables(session).Values
            .OrderBy(t => t.Name, StringComparer.Ordinal).ToList();

        // Counts are taken BEFORE the rows and the header goes out FIRST (Server.md
        // §17.5.7), so a reader never has to buffer the body to find them.
        var counts = new SortedDictionary<string, long>(StringComparer.Ordinal);
        foreach (var table in tables)
        {
            // These counts go into the header and are also handed to WriteTable, where a zero
            // skips that table's query entirely.
            counts[table.Name] = session.Scalar("SELECT COUNT(*) FROM " +
                TableDigest.Quote(table.Name)) is long n ? n : 0;
        }

        long rows = 0;

        // leaveOpen: the caller owns destination. Disposing the gzip stream at the end of this
        // block writes the compressed trailer, so Result is built only after it closes.
        using (var gzip = new GZipStream(destination, CompressionLevel.Optimal, leaveOpen: true))
        {
            // One buffer is reused for every line. Line resets it after each write, so it holds at
            // most one line. 65536 is only the starting capacity.
            var buffer = new ArrayBufferWriter<byte>(65536);
            // The writer is disposed, which flushes it into the buffer, before Line runs. Calling
            // Line inside this block would emit a partial header. The row writers below follow the
            // same order.
            using (var header = new Utf8JsonWriter(buffer, MirrorRows.WriterOptions))
            {
                header.WriteStartObject();
                header.WriteNumber("format", 1);
                header.WriteString("device_id", deviceId);
                header.WriteNumber("as_of_seq", asOfSeq);
                header.WriteNumber("user_version", SchemaInfo.UserVersion(session));
                header.WriteStartObject("tables");
                // Ordinal SortedDictionary, so the header lists tables in the same order as the
                // body.
                foreach (var (name, count) in counts)
                {
                    header.WriteNumber(name, count);
                }
                header.WriteEndObject();
                WriteSchema(session, header);
                header.WriteEndObject();
            }

            Line(gzip, buffer);

            foreach (var table in tables)
            {
                rows += WriteTable(session, table, counts[table.Name], gzip, buffer);
            }
        }

        // Return the whole result rather than a bare count, or every caller that wants
        // the per-table dictionary has to recount the database the writer just walked.
        return new Result(rows, counts);
    }

    private static void Line(Stream output, ArrayBufferWriter<byte> buffer)
    {
        output.Write(buffer.WrittenSpan);
        output.WriteByte((byte)'\n');
        buffer.ResetWrittenCount();
    }

    /// <summary>The committed schema: every mirrored table and its declared indexes, with
    /// their CREATE text. Entries that carry no text are skipped.</summary>
    private static void WriteSchema(DbSession session, Utf8JsonWriter w)
    {
        w.WriteStartArray("schema");
        
        // Postgres has no sqlite_master, so PgSqliteMaster supplies the same four fields. On
        // SQLite, ordering by rowid yields creation order.
        var entries = session.Backend is PgBackend 
            ? PgSqliteMaster.Entries(session).Select(e => (e.Type, e.Name, e.TableName, e.Sql))
            : session.Query("SELECT type, name, tbl_name, sql FROM sqlite_master ORDER BY rowid")
                .Select(r => (type: r.TextOrEmpty("type"), name: r.TextOrEmpty("name"), tbl: r.TextOrEmpty("tbl_name"), sql: r.Text("sql")));

        // A null sql marks SQLite's automatic indexes, so those entries are skipped. Both the
        // entry's own name and its table must be mirrored.
        foreach (var (type, name, tbl, sql) in entries)
        {
            // Tables and their declared indexes, and only those the mirror carries.
            if ((type == "table" || type == "index") && sql is not null
                && MirrorRows.IsMirrored(name) && MirrorRows.IsMirrored(tbl))
            {
                w.WriteStartObject();
                w.WriteString("type", type);
                w.WriteString("name", name);
                w.WriteString("tbl_name", tbl);
                w.WriteString("sql", MirrorRows.WithoutNul(sql));
                w.WriteEndObject();
            }
        }
        w.WriteEndArray();
    }

    private static long WriteTable(DbSession session, MirrorTable table, long count,
        Stream output, ArrayBufferWriter<byte> buffer)
    {
        if (count == 0)
        {
            // An empty table has no rows to emit.
            return 0;
        }

        // Identity seeding is computed once per table, before any tags are derived.
        IReadOnlyList<IdentityRanges.Range>? ranges = null;
        if (table.HasIdentity)
        {
            // Math.Max keeps a negative or non-long maximum from reaching RowIdentity.For below 0.
            var maxId = session.Scalar(
                "SELECT MAX(" + TableDigest.Quote(table.IdColumn) + ") FROM " + TableDigest.Quote(table.Name)) is long m ? m : 0;
            // Runs before the ranges are read, and both run before the first row's UUID is
            // derived.
            RowIdentity.For(session, table.Name, Math.Max(0, maxId));
            ranges = IdentityRanges.Read(session).Of(table.Name);
        }

        // A total order keeps output bytes stable. Identity tables sort by id, keyed tables by
        // their key columns (for example "a", "b"), and the rest by rowid.
        string order = table.HasIdentity
            ? TableDigest.Quote(table.IdColumn)
            : table.KeyColumns.Count > 0
                ? string.Join(", ", table.KeyColumns.Select(TableDigest.Quote))
                : "rowid";

        if (session.Backend is PgBackend pg)
        {
            return WritePostgresTable(session, pg, table, order, ranges, output, buffer);
        }

        using var command = session.Connection.CreateCommand();
        command.Transaction = session.Transaction;
        // rowid is aliased into column 0 whatever the table's columns are. The trailing 1 passed
        // to WriteUpsert here, and 0 in the Postgres path, match whether that extra leading column
        // is present.
        command.CommandText = "SELECT rowid AS \"__mirror_rowid\", * FROM " +
            TableDigest.Quote(table.Name) + " ORDER BY " + order;
        using var reader = command.ExecuteReader();
        long emitted = 0;
        while (reader.Read())
        {
            var rowid = reader.GetInt64(0);
            using (var writer = new Utf8JsonWriter(buffer, MirrorRows.WriterOptions))
            {
                if (ranges is not null)
                {
                    // The UUID derives from the seed of the range holding this rowid, so the same
                    // rowid and ranges always yield the same UUID.
                    MirrorRows.WriteUpsert(writer, table, rowid,
                        DerivedUuid.Encode(IdentityRanges.SeedIn(ranges, rowid), rowid),
                        null, reader, 1);
                }
                else
                {
                    // With no identity, the row is written under its natural key. rowid is passed
                    // to KeyOf as well.
                    MirrorRows.WriteUpsert(writer, table, null,
                        null, MirrorRows.KeyOf(table, reader, rowid),
                        reader, 1);
                }
            }

            Line(output, buffer);
            emitted++;
        }
        return emitted;
    }

    /// <summary>
    /// Mirrors the SQLite twin above row for row, with the column names read from the
    /// table's schema.
    /// </summary>
    private static long WritePostgresTable(DbSession session, PgBackend pg, MirrorTable table,
        string order, IReadOnlyList<IdentityRanges.Range>? ranges, Stream output,
        ArrayBufferWriter<byte> buffer)
    {
        var names = session.Columns(table.Name).Select(c => c.Name).ToList();
        // Matched case-insensitively, so an IdColumn whose case differs from the schema's column
        // name still resolves.
        int idIndex = table.HasIdentity
            ? names.FindIndex(n => string.Equals(n, table.IdColumn, StringComparison.OrdinalIgnoreCase))
            : -1;

        long emitted = 0;
        foreach (var row in pg.Stream("SELECT * FROM " + TableDigest.Quote(table.Name) + " ORDER BY " + order))
        {
            var mirrorRow = new ValuesMirrorRow(names, row);
            using (var writer = new Utf8JsonWriter(buffer, MirrorRows.WriterOptions))
            {
                if (ranges is not null)
                {
                    // Postgres has no rowid, so the id column value stands in for it in both the
                    // UUID and the upsert.
                    var id = (long)row[idIndex];
                    MirrorRows.WriteUpsert(writer, table, id,
                        DerivedUuid.Encode(IdentityRanges.SeedIn(ranges, id), id),
                        null, mirrorRow, 0);
                }
                else
                {
                    MirrorRows.WriteUpsert(writer, table, null, null,
                        MirrorRows.KeyOf(table, mirrorRow, 0L), mirrorRow, 0);
                }
            }

            Line(output, buffer);
            emitted++;
        }

        return emitted;
    }

    /// <param name="Rows">total rows emitted</param>
    /// <param name="Tables">rows per table, which is what adoption verifies against</param>
    public sealed record Result(long Rows, IReadOnlyDictionary<string, long> Tables);
}
