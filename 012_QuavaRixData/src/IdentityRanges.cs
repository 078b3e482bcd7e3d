using QuavaRix.Core;
using QuavaRix.Data.Engines;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Data;

/// <summary>
/// The identity generations of every entity, read at once (<see cref="RowIdentity"/>): each range
/// carries the seed its ids are encoded under from its first id on. An entity whose space was seeded
/// before ranges existed falls back to its space's seed from id 0, as <see cref="RowIdentity.For"/>
/// does.
/// </summary>
public sealed class IdentityRanges
{
    /// <summary>From <paramref name="FirstId"/> on, an entity's ids are encoded under <paramref name="Seed"/>.</summary>
    public sealed record Range(long FirstId, string Seed);

    private static readonly IReadOnlyList<Range> None = [];

    private readonly Dictionary<string, List<Range>> _byEntity;

    private IdentityRanges(Dictionary<string, List<Range>> byEntity) => _byEntity = byEntity;

    public static IdentityRanges Read(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return Read(session.Backend);
    }

    public static IdentityRanges Read(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return Read(new SqliteBackend(connection, transaction));
    }

    private static IdentityRanges Read(DbBackend backend)
    {
        var byEntity = new Dictionary<string, List<Range>>(StringComparer.Ordinal);
        if (backend.Schema.TableExists(RowIdentity.RangeTable))
        {
            foreach (DbRow row in backend.Query("SELECT entity, first_id, seed FROM v2_identity_range ORDER BY entity, first_id", null))
                Add(byEntity, row.TextOrEmpty("entity"), new Range(row.Long("first_id"), row.TextOrEmpty("seed")));
        }
        if (backend.Schema.TableExists(RowIdentity.SpaceTable))
        {
            foreach (DbRow row in backend.Query("SELECT entity, seed FROM v2_identity_space ORDER BY entity", null))
            {
                string entity = row.TextOrEmpty("entity");
                if (!byEntity.ContainsKey(entity)) Add(byEntity, entity, new Range(0, row.TextOrEmpty("seed")));
            }
        }
        return new IdentityRanges(byEntity);
    }

    private static void Add(Dictionary<string, List<Range>> byEntity, string entity, Range range)
    {
        if (!byEntity.TryGetValue(entity, out List<Range>? ranges)) byEntity[entity] = ranges = [];
        ranges.Add(range);
    }

    /// <summary>The ranges of one entity, lowest first id first; none when it has no identity.</summary>
    public IReadOnlyList<Range> Of(string entity) =>
        _byEntity.TryGetValue(entity, out List<Range>? ranges) ? ranges : None;

    /// <summary>The uuid <paramref name="id"/> of <paramref name="entity"/> carries, or null when the entity has no range.</summary>
    public string? UuidFor(string entity, long id)
    {
        IReadOnlyList<Range> ranges = Of(entity);
        return ranges.Count == 0 ? null : DerivedUuid.Encode(SeedIn(ranges, id), id);
    }

    /// <summary>Each entity's ranges as text ("first:seed" joined by commas), for comparing two databases.</summary>
    public IReadOnlyDictionary<string, string> Describe() =>
        _byEntity.ToDictionary(
            e => e.Key,
            e => string.Join(",", e.Value.Select(r => r.FirstId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + r.Seed)),
            StringComparer.Ordinal);

    /// <summary>
    /// The seed of the range with the greatest first id at or below <paramref name="id"/>; an id
    /// below every range takes the lowest range's seed (the same rule as RowIdentity's lookup).
    /// </summary>
    public static string SeedIn(IReadOnlyList<Range> ranges, long id)
    {
        ArgumentNullException.ThrowIfNull(ranges);
        if (ranges.Count == 0) throw new InvalidOperationException("No identity range to take a seed from.");
        Range? found = null;
        Range lowest = ranges[0];
        foreach (Range range in ranges)
        {
            if (range.FirstId < lowest.FirstId) lowest = range;
            if (range.FirstId <= id && (found is null || range.FirstId > found.FirstId)) found = range;
        }
        return (found ?? lowest).Seed;
    }
}
