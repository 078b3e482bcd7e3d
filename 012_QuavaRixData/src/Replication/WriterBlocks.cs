using System.Globalization;
using QuavaRix.Data.Engines;
using QuavaRix.Data.Postgres;

namespace QuavaRix.Data.Replication;

/// <summary>
/// Per-writer disjoint identity blocks.
/// </summary>
/// <remarks>
/// Each writer stamps ids from its own block of <c>2^40</c> ids, so the
/// block an id falls in names the writer that coined it. Block 0 is the
/// Windows-PC band. The database's declared writer is kept in its
/// <c>sqlite_writer</c> table on PostgreSQL.
/// </remarks>
public static class WriterBlocks
{
    /// <summary>
    /// 40 bits times 8,192 writers is 2^53, so every id stays exactly representable as a double.
    /// </summary>
    public const int Bits = 40;
    public const long Size = 1L << Bits;

    /// <summary>8,192 writers at <c>2^40</c> ids each: the highest block ends
    /// at <c>2^53</c>.</summary>
    public const long MaxWriters = 1 << 13;

    /// <summary>The writer whose block an id falls in: block 0 (every
    /// id below <c>2^40</c>) is the Windows-PC band.</summary>
    public static long BlockOf(long id) => id >= Size ? id >> Bits : 0L;

    /// <summary>The half-open id range a writer may stamp itself.</summary>
    public static (long Start, long End) RangeOf(long writer)
    {
        Check(writer);
        // Writer 3 stamps ids in the range [3·2^40, 4·2^40). Check runs first, so the product
        // cannot overflow.
        return (writer * Size, (writer + 1) * Size);
    }

    public static void Check(long writer)
    {
        if (writer < 0 || writer >= MaxWriters)
        {
            throw new ArgumentOutOfRangeException(nameof(writer), writer,
                "A writer number is 0 to 8,191.");
        }
    }

    /// <summary>The writer this database has declared itself, or <c>null</c>
    /// if it has not or is not on PostgreSQL.</summary>
    public static long? Writer(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.Backend is not PgBackend pg)
        {
            return null;
        }

        // A missing sqlite_writer table means no writer has been declared, not an error.
        return pg.Run<long?>("sqlite_writer", () =>
        {
            using (var probe = pg.Internal(
                       "SELECT to_regclass(@t) IS NOT NULL",
                       ("t", PgCapture.Quote(pg.DataSchema) + ".sqlite_writer")))
            {
                if (probe.ExecuteScalar() is not true)
                {
                    return null;
                }
            }

            using var command = pg.Internal(
                "SELECT max(writer) FROM " + PgCapture.Quote(pg.DataSchema)
                + ".sqlite_writer");
            // A table with no rows gives NULL from max, which is returned as null. max(writer)
            // hides any extra rows, although Join always leaves at most one.
            return command.ExecuteScalar() is long writer ? writer : null;
        });
    }

    /// <summary>Install the writer-block identity defaults on the data schema;
    /// returns the count the database function reports.</summary>
    public static int Prepare(DbSession session)
    {
        var pg = Postgres(session);
        return pg.Run("add_writer_blocks", () =>
        {
            using var command = pg.Internal(
                "SELECT sqlite_compat.add_writer_blocks(@s)",
                ("s", pg.DataSchema));
            return (int)command.ExecuteScalar()!;
        });
    }

    /// <summary>Make this database's one writer the given one, refusing if a
    /// different writer is already declared.</summary>
    public static void Join(DbSession session, long writer)
    {
        Join(session, writer, replace: false);
    }

    /// <summary>As <see cref="Join(DbSession, long)"/>, but with
    /// <paramref name="replace"/> a live writer's seat is taken over: safe
    /// only when the caller has proved the live one holds nothing of its own
    /// unsent (§7.4).</summary>
    public static void Join(DbSession session, long writer, bool replace)
    {
        Check(writer);
        var pg = Postgres(session);
        // The block defaults are installed before the writer is recorded, so ids are drawn from
        // blocks from then on.
        Prepare(session);
        if (!replace && Writer(session) is { } live && live != writer)
        {
            throw new InvalidOperationException(
                $"This database already gives ids as writer {live.ToString(CultureInfo.InvariantCulture)} of its shop; it cannot become writer {writer.ToString(CultureInfo.InvariantCulture)}.");
        }

        pg.Run("sqlite_writer", () =>
        {
            // The delete and the insert always leave exactly one writer row.
            using var command = pg.Internal(
                "DELETE FROM " + PgCapture.Quote(pg.DataSchema) + ".sqlite_writer; "
                + "INSERT INTO " + PgCapture.Quote(pg.DataSchema)
                + ".sqlite_writer (writer) VALUES (@w)",
                ("w", writer));
            return command.ExecuteNonQuery();
        });
    }

    /// <summary>Whether every table with a row id that gives block ids is
    /// block-aware.</summary>
    public static bool AllBlockAware(DbSession session)
    {
        return PgCapture.Describe(Postgres(session))
            .Where(t => t.HasRowid && SyncTables.GivesBlockIds(t.Name))
            .All(t => t.BlockAware);
    }

    private static PgBackend Postgres(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return session.Backend as PgBackend
            ?? throw new NotSupportedException(
                "Writer blocks need the shop's database on PostgreSQL (D-2026-10-19-3): two-way sync does not run on SQLite.");
    }
}
