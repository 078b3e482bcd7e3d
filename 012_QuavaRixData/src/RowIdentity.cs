using QuavaRix.Core;
using QuavaRix.Data.Postgres;
using QuavaRix.Data.Mirror;

namespace QuavaRix.Data;

/// <summary>
/// A stable identity for business rows.
///
/// POS cash registers mint row ids locally, so across a group two rows from
/// different tills can carry the same rowid while being entirely different
/// business facts -- worse, if the file is ever converted to Postgres every
/// rowid becomes a globally-unique sequence value mid-stream, silently
/// relabelling some other row's history.
///
/// THE CONTRACT
///
/// A local id, once it has held a row's identity, must mean that row on every
/// peer, in every acknowledgement we send, and after any conversion -- and
/// must never belong to a different row afterwards.
///
/// MODEL
///
/// Every row id is minted from a generation -- a random, unguessable seed --
/// and paired with that generation in durable tables. Old `(entity, id)`
/// facts keep the generation that existed when they arrived; new local rows
/// use the current pairing. That avoids the unbounded "every id below mark"
/// lookup while preserving the old no-lookup behaviour for rows minted by the
/// current database file.
/// </summary>
public static class RowIdentity
{
    public const string SpaceTable = "v2_identity_space";
    public const string RangeTable = "v2_identity_range";

    // Import carrying rowids across (remote facts, repairs, migration) raises
    // the mark -- so a later local mint can't reissue one of those ids -- but
    // changes nothing here: a fact with no paired generation stays on the
    // seed it arrived under, and takes that generation's space once a local
    // row reuses the id.
    const string SpaceSql =
        """
        SELECT s.max_local_id,
               COALESCE(
                 (SELECT r.seed FROM v2_identity_range r WHERE r.entity = s.entity AND r.first_id <= @localId ORDER BY r.first_id DESC LIMIT 1),
                 (SELECT r.seed FROM v2_identity_range r WHERE r.entity = s.entity ORDER BY r.first_id LIMIT 1),
                 s.seed) AS seed
          FROM v2_identity_space s
         WHERE s.entity = @entity
        """;

    public static string For(DbSession session, string entity, long localId)
    {
        var space = session.QuerySingleOrDefault(SpaceSql, new { entity, localId });
        // No space row means the table was never seeded here. A fresh generation is created and
        // this id is encoded under it, matching the range at first_id 0 that Seed writes.
        if (space is null)
        {
            var seed = DerivedUuid.NewSeed();
            var existing = DerivedUuid.Encode(seed, localId);
            // Seed the range that contains every existing row, not only this
            // id. Otherwise an import of a fact already below the inherited
            // first_id would retroactively belong to the current seed.
            Seed(session, entity, seed, HighWater(session, entity), Now(session));
            return existing;
        }

        // The seed comes from the range with the greatest first_id at or below localId. If no
        // range covers it, the lowest range is used, and failing that the space's own seed.
        var result = DerivedUuid.Encode(space.TextOrEmpty("seed"), localId);
        // The mark only advances for ids that exist as rows, so asking about a not-yet-inserted id
        // can't claim it. Ids at or below the mark never write.
        if (localId > space.Long("max_local_id") && RowExists(session, entity, localId))
        {
            session.Execute(
                "UPDATE v2_identity_space SET max_local_id = @localId WHERE entity = @entity",
                new { entity, localId });
        }
        return result;
    }

    public static string? Peek(DbSession session, string entity, long localId)
    {
        var seed = SeedFor(session, entity, localId);
        return seed is null ? null : DerivedUuid.Encode(seed, localId);
    }

    public static long? LocalId(DbSession session, string entity, string uuid)
    {
        if (!DerivedUuid.TryDecode(uuid, out var seed, out var localId)) return null;
        // The decoded seed must be the one this database currently assigns to that id; a uuid
        // minted under a superseded generation resolves to null even if the row exists.
        if (!string.Equals(SeedFor(session, entity, localId), seed, StringComparison.Ordinal)) return null;

        var key = SinglePrimaryKey(session, entity);
        if (key is null) return null;
        return session.Scalar(
            $"SELECT 1 FROM {TableDigest.Quote(entity)} WHERE {TableDigest.Quote(key)} = @localId LIMIT 1",
            new { localId }) is not null
            ? localId
            : null;
    }

    static readonly HashSet<string> Excluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "settings",
        "daily_khata"
    };

    static readonly HashSet<string> NaturalKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "credit_score_resets"
    };

    public static IReadOnlyList<string> Entities(DbSession session) =>
        session.Tables()
            .Where(t => (!t.StartsWith("v2_", StringComparison.OrdinalIgnoreCase)
                         || MirrorRows.MirroredV2Tables.Contains(t))
                        && !Excluded.Contains(t))
            .Where(t => SinglePrimaryKey(session, t) is not null)
            .ToList();

    public static int Backfill(DbSession session)
    {
        var now = Now(session);
        var known = session.Query("SELECT entity FROM v2_identity_space")
            .Select(r => r.TextOrEmpty("entity"))
            .ToHashSet(StringComparer.Ordinal);
        var count = 0;
        foreach (var entity in Entities(session).Where(e => !known.Contains(e)))
        {
            // The mark starts at the table's high-water, so rows already present are covered by
            // this seed from id 0 up.
            Seed(session, entity, DerivedUuid.NewSeed(), HighWater(session, entity), now);
            count++;
        }
        // The result counts newly seeded entities plus entities whose counters restarted.
        return count + DetectResets(session);
    }

    /// <summary>
    /// The high-water mark per entity -- a database's whole identity state.
    /// Returns an empty map when the identity space does not exist yet.
    /// </summary>
    public static IReadOnlyDictionary<string, long> Marks(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!session.TableExists(SpaceTable))
            return new Dictionary<string, long>(StringComparer.Ordinal);
        return session
            .Query("SELECT entity, max_local_id FROM v2_identity_space")
            .ToDictionary(r => r.TextOrEmpty("entity"), r => r.Long("max_local_id"), StringComparer.Ordinal);
    }

    /// <summary>
    /// Raise each listed entity's high-water mark to at least the given value
    /// (never lower): after a snapshot has been applied, ids BELOW a mark are
    /// taken, and ids the predecessor had counted up to stay counted.
    /// </summary>
    public static int CarryMarksOver(DbSession session, IReadOnlyDictionary<string, long> marks)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A null or empty map, or a database without the space table, changes nothing and reports
        // no restarts.
        if (marks is null || marks.Count == 0 || !session.TableExists(SpaceTable)) return 0;
        foreach (var (entity, mark) in marks)
            session.Execute(
                "UPDATE v2_identity_space SET max_local_id = @mark WHERE entity = @entity AND max_local_id < @mark",
                new { entity, mark });
        // Raised marks can expose counters that now lie below them.
        return DetectResets(session);
    }

    /// <summary>
    /// A table that got recreated (or whose counter was rolled back by an
    /// import) reissues ids that its space has already stamped with its
    /// OLD seed -- and peers keep what they mirrored under the old meaning
    /// and skip the new row. Each restarted generation gets a RANGE carrying
    /// its seed from its first id on; ids below stay on the seed that tagged
    /// them. Returns the number of entities that restarted.
    ///
    /// Detection has two tiers. Tables on a real rowid counter (sqlite_sequence)
    /// are caught against that high-water -- correct even when the current
    /// maximum overlaps the mark. Tables without a counter only show a restart
    /// as the current maximum falling BELOW the mark.
    /// </summary>
    public static int DetectResets(DbSession session)
    {
        // Both identity tables must exist; a peer still on the pre-range
        // schema has only half of them.
        var schema = SchemaInfo.AutoincrementTables(session);
        if (!schema.ContainsKey(SpaceTable) || !schema.ContainsKey(RangeTable)) return 0;
        // On Postgres the counter comes from the block sequence instead.
        var counterSql = schema.ContainsKey("sqlite_sequence") ? "(SELECT MAX(q.seq) FROM sqlite_sequence q WHERE q.name = s.entity)" : "NULL";
        // A block sequence wraps the sqlite_sequence expression (or NULL) to give the counter used
        // on Postgres.
        if (schema.ContainsKey("sqlite_block_sequence"))
            counterSql = PgBlocks.HighestSequence(counterSql);
        var marked = session.Query(
            "SELECT s.entity, s.max_local_id AS mark, " + counterSql + " AS seq\r\n  FROM v2_identity_space s\r\n ORDER BY s.entity");
        // Taken once, and only if some entity actually restarts.
        string? now = null;
        var restarted = 0;
        // Whether any counter-backed entity started a new range.
        var reidentified = false;
        foreach (var row in marked)
        {
            var entity = row.TextOrEmpty("entity");
            var mark = row.Long("mark");
            // Entities missing from AutoincrementTables are skipped entirely; true means a
            // sqlite_sequence-style counter backs the table, false means only MAX(pk) can show a
            // restart.
            bool? hasCounter = schema.TryGetValue(entity, out var t) ? t : null;
            if (hasCounter is null || NaturalKeys.Contains(entity)) continue; // natural-key tables reuse ids by design
            long used;
            bool restart;
            if (hasCounter == true)
            {
                var seq = row.NullableLong("seq");
                used = seq ?? 0;
                // A counter-backed table with no counter row but a positive mark lost its sequence
                // entry, for example through recreation, so that counts as a restart. With mark 0
                // there is nothing to reissue.
                restart = seq is null ? mark > 0 : seq < mark;
            }
            else
            {
                used = MaxId(session, entity);
                // Without a counter, overlap is invisible: mark 50 with MAX 50 after a restart is
                // not caught, only MAX 30 is.
                restart = used < mark;
            }
            if (!restart)
            {
                // No restart, so the space only moves forward: a counter or maximum of 80 over
                // mark 50 raises the mark to 80.
                if (used > mark)
                    session.Execute("UPDATE v2_identity_space SET max_local_id = @used WHERE entity = @entity",
                        new { entity, used });
                continue;
            }
            // Read lazily so that a pass with no restarts never touches the clock.
            now ??= Now(session);
            if (StartRange(session, entity, mark, now))
            {
                restarted++;
                // Only counter-backed restarts force a snapshot; MAX-based detection alone does
                // not.
                reidentified = reidentified || hasCounter == true;
            }
        }
        if (reidentified && session.TableExists("v2_sync_state"))
            MirrorState.RequireSnapshot(session, "ids_restarted");
        return restarted;
    }

    static bool StartRange(DbSession session, string entity, long mark, string now)
    {
        var max = MaxId(session, entity);
        // Emit idempotence is not optional: this branch runs again per pass.
        // A second range at the same first_id would DELETE its partner when
        // that reaches a peer.
        var current = session.Scalar("SELECT MAX(first_id) FROM v2_identity_range WHERE entity = @entity", new { entity }) as long?;
        // Without this guard a second pass over a table whose last range already starts at max + 1
        // with the mark at max would mint a second generation for the same restart. Both
        // conditions must hold: a range at max + 1 alone may belong to an older restart, so it
        // does not prove this one was recorded.
        if (max + 1 == current && mark == max) return false;
        // Materialise the INHERITED generation before minting a new block.
        // Otherwise a later import straddling `max` would find our range row,
        // misclassify the whole predecessor block as post-reset, and resurrect
        // ids this generation had already deleted.
        session.Execute(
            """
            INSERT INTO v2_identity_range (entity, first_id, seed, created_at)
            SELECT entity, 0, seed, created_at FROM v2_identity_space
             WHERE entity = @entity AND NOT EXISTS (SELECT 1 FROM v2_identity_range WHERE entity = @entity)
            """,
            new { entity });
        // The new seed takes effect from max + 1 on. Ranges above max are removed because those
        // ids no longer exist here, and the mark is rewound to max so the new block counts up from
        // there.
        var seed = DerivedUuid.NewSeed();
        // Drop any range the restart supersedes: ids above the current
        // maximum no longer exist here.
        session.Execute("DELETE FROM v2_identity_range WHERE entity = @entity AND first_id > @boundary",
            new { entity, boundary = max });
        session.Execute(
            "INSERT INTO v2_identity_range (entity, first_id, seed, created_at) VALUES (@entity, @first, @seed, @now)",
            new { entity, first = max + 1, seed, now });
        // The space seed is kept equal to the newest range so a missing range lookup still falls
        // back to the current generation.
        session.Execute(
            "UPDATE v2_identity_space SET seed = @seed, max_local_id = @boundary WHERE entity = @entity",
            new { entity, seed, boundary = max });
        return true;
    }

    /// <summary>
    /// Seed one table's space if it has none yet -- for tables a branch learns
    /// about after our own backfill already ran.
    /// </summary>
    internal static void SeedTable(DbSession session, string entity)
    {
        // A device below this migration does not have the range index yet;
        // creating the space row would suppress the next DDL-capable attempt.
        if (!session.TableExists(SpaceTable)
            || !session.TableExists(RangeTable)) return;
        var existing = session.Scalar(
            "SELECT COUNT(*) FROM v2_identity_space WHERE entity = @entity", new { entity });
        // Only a table that has no space row yet and qualifies as an entity gets seeded, so
        // repeated calls add nothing.
        if (existing is 0L
            && Entities(session).Contains(entity))
        {
            Seed(session, entity, DerivedUuid.NewSeed(), HighWater(session, entity), Now(session));
        }
    }

    static void Seed(DbSession session, string entity, string seed, long mark, string now)
    {
        // Any leftover ranges are cleared first so the new space starts with exactly one range at
        // first_id 0 carrying its seed.
        session.Execute("DELETE FROM v2_identity_range WHERE entity = @entity", new { entity });
        session.Execute(
            "INSERT INTO v2_identity_space (entity, seed, max_local_id, created_at) VALUES (@entity, @seed, @mark, @now)",
            new { entity, seed, mark, now });
        session.Execute(
            "INSERT INTO v2_identity_range (entity, first_id, seed, created_at) VALUES (@entity, 0, @seed, @now)",
            new { entity, seed, now });
    }

    internal static long MaxId(DbSession session, string entity)
    {
        var key = SinglePrimaryKey(session, entity);
        // This yields 0 for an empty table. Callers are expected to pass a table with a single
        // integer key; with no such key the quoted name is null.
        return session.Scalar($"SELECT MAX({TableDigest.Quote(key)}) FROM {TableDigest.Quote(entity)}") as long? ?? 0;
    }

    static long HighWater(DbSession session, string entity)
    {
        var key = SinglePrimaryKey(session, entity);
        if (key is null) return 0;

        var sequence = session.TableExists("sqlite_sequence")
            ? session.Scalar("SELECT MAX(seq) FROM sqlite_sequence WHERE name = @entity", new { entity }) as long?
            : null;
        var used = MaxId(session, entity);
        // sqlite_sequence is not authoritative history: emptying a table
        // lawfully resets its counter. Never let it rewind MAX(pk) and make
        // the replacement identity look like a reuse of an older mark.
        return Math.Max(used, sequence ?? 0);
    }

    static string? SeedFor(DbSession session, string entity, long localId) =>
        session.QuerySingleOrDefault(SpaceSql, new { entity, localId })?.Text("seed");

    static bool RowExists(DbSession session, string entity, long localId)
    {
        var key = SinglePrimaryKey(session, entity);
        return key is not null
               && session.Scalar(
                   $"SELECT 1 FROM {TableDigest.Quote(entity)} WHERE {TableDigest.Quote(key)} = @localId LIMIT 1",
                   new { localId }) is not null;
    }

    // The local clock, in the same ISO-8601 text shape every other
    // created_at uses.
    static string Now(DbSession session) => LegacyDates.ToIso(session.Database.Clock.LocalNow);

    static string? SinglePrimaryKey(DbSession session, string table)
    {
        var pk = session.Columns(table).Where(c => c.PrimaryKeyIndex > 0).ToList();
        // Composite keys and non-integer keys give null, which keeps such tables out of Entities
        // and makes id lookups return null.
        return pk.Count == 1 && pk[0].DeclaredType.Contains("INT", StringComparison.OrdinalIgnoreCase)
            ? pk[0].Name
            : null;
    }
}
