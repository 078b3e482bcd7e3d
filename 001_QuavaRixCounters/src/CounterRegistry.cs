using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Counters;

/// <summary>
/// The paired tills in v2_counters: who can publish, what they are called, and which
/// client rows they own.
/// </summary>
public static partial class CounterRegistry
{
    public const string ProtocolV2 = "v2";
    public const string ProtocolLegacy = "legacy";

    /// <summary>SHA-256 hex of a device token. Registry keys are always hashed, never raw.</summary>
    public static string HashToken(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));

    /// <summary>A fresh high-entropy token, base64 with the URL-unsafe characters swapped.</summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_');

    public static IReadOnlyList<PairedCounter> All(DbSession session)
    {
        if (!session.TableExists("v2_counters")) return [];
        return session.Query("SELECT * FROM v2_counters ORDER BY paired_at, counter_id", null)
            .Select(PairedCounter.From).ToList();
    }

    /// <summary>Still allowed to publish, ordered by stable pairing time for the grid.</summary>
    public static IReadOnlyList<PairedCounter> Active(DbSession session) =>
        All(session).Where(c => c.IsActive).ToList();

    public static PairedCounter? ByTokenHash(DbSession session, string tokenHash)
    {
        var hit = session.QuerySingleOrDefault(
            "SELECT * FROM v2_counters WHERE token_hash = @tokenHash", new { tokenHash });
        return hit is null ? null : PairedCounter.From(hit);
    }

    public static PairedCounter? ById(DbSession session, string counterId)
    {
        var hit = session.QuerySingleOrDefault(
            "SELECT * FROM v2_counters WHERE counter_id = @counterId", new { counterId });
        return hit is null ? null : PairedCounter.From(hit);
    }

    /// <summary>The main window's grid position. Unknown counters sort after every known one.</summary>
    public static int SeatIndex(DbSession session, string counterId)
    {
        var active = Active(session);
        for (var i = 0; i < active.Count; i++)
            if (active[i].CounterId == counterId) return i;
        return int.MaxValue;
    }

    /// <summary>The active v2 grant for a machine id.</summary>
    public static PairedCounter? ByMachine(DbSession session, string machineId) =>
        Active(session).FirstOrDefault(c => c.Protocol == ProtocolV2
            && string.Equals(c.MachineId, machineId, StringComparison.Ordinal));

    /// <summary>
    /// Grant a pairing: either a returning v2 machine, its token refreshed, or a new seat with the
    /// first free C-tag unless the till named itself usefully.
    /// </summary>
    public static PairedCounter Grant(DbSession session, string protocol, string? machineId,
                                      string? proposedName, string tokenHash, DateTimeOffset now)
    {
        // Computed once so the update and insert below store the same timestamp for paired_at and
        // last_seen_at.
        var stamp = Stamp(now);
        if (protocol == ProtocolV2 && !string.IsNullOrWhiteSpace(machineId))
        {
            // Only an active v2 grant matches, so a revoked machine pairing again gets a new seat
            // instead of reviving the old row.
            var known = ByMachine(session, machineId!);
            if (known is not null)
            {
                // The same till pairing again keeps its seat, tag, and name.
                session.Execute(
                    "UPDATE v2_counters SET token_hash = @tokenHash, last_seen_at = @stamp WHERE counter_id = @id",
                    new { tokenHash, stamp, id = known.CounterId });
                // Re-read after the update so the caller sees the new token hash and last_seen_at.
                return ById(session, known.CounterId)!;
            }
        }

        // Revoked tills are excluded, so their tags can be issued again to a new till.
        var existing = Active(session);
        var name = CleanName(proposedName);
        string tag;
        if (protocol == ProtocolLegacy)
        {
            // Legacy pairings: no name yet means "Counter", the tag comes from the name, and a
            // colliding tag is not checked.
            name ??= "Counter";
            // LegacyTag can return a tag another active till already has; two legacy tills named
            // "Till" both get T.
            tag = LegacyTag(name);
        }
        else
        {
            // Case-insensitive, matching the uniqueness check in Rename, so c2 and C2 count as the
            // same tag.
            var taken = existing.Select(c => c.Tag).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A bare "C" means the name had no digits and no words, so it never names a seat; it
            // falls through to the numbered search.
            var wanted = name is null ? null : LegacyTag(name);
            if (wanted is not null && wanted != "C" && !taken.Contains(wanted))
            {
                // "Counter 2" earns C2.
                tag = wanted;
            }
            else
            {
                // First free number: with C1 and C3 taken this yields C2, and an unnamed till is
                // then called "Counter 2".
                var n = 1;
                while (taken.Contains("C" + n.ToString(CultureInfo.InvariantCulture))) n++;
                tag = "C" + n.ToString(CultureInfo.InvariantCulture);
                // Keeps a cleaned proposed name; only a missing name borrows the seat number.
                name ??= "Counter " + n.ToString(CultureInfo.InvariantCulture);
            }
        }

        // Six random bytes give twelve hex characters, for example "c-0a1b2c3d4e5f"; uniqueness
        // rests on chance, not a check.
        var counterId = "c-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6));
        session.Execute(
            "INSERT INTO v2_counters (counter_id, token_hash, protocol, machine_id, name, tag, paired_at, last_seen_at)\r\n" +
            "VALUES (@counterId, @tokenHash, @protocol, @machineId, @name, @tag, @stamp, @stamp)",
            new { counterId, tokenHash, protocol, machineId, name, tag, stamp });
        return ById(session, counterId)!;
    }

    /// <summary>
    /// Returns false for an unknown id or one already revoked, so the first revocation time is
    /// never overwritten.
    /// </summary>
    public static bool Revoke(DbSession session, string counterId, DateTimeOffset now) =>
        session.Execute("UPDATE v2_counters SET revoked_at = @stamp WHERE counter_id = @counterId AND revoked_at IS NULL",
            new { counterId, stamp = Stamp(now) }) > 0;

    /// <summary>Shop name takes up to 40 trimmed chars; bill tag is A-Z0-9 1-6 and unique among active.</summary>
    public static void Rename(DbSession session, string counterId, string name, string? tag)
    {
        var cleanName = CleanName(name) ?? throw new DomainException("counter_name",
            "Type a name for this till.", "name");
        var counter = ById(session, counterId) ?? throw new DomainException("counter_missing",
            "This till is no longer paired.", null);
        // A blank tag keeps the current tag, which still has to pass the pattern and uniqueness
        // checks below.
        var newTag = string.IsNullOrWhiteSpace(tag) ? counter.Tag : tag!.Trim().ToUpperInvariant();
        if (!TagPattern().IsMatch(newTag))
            throw new DomainException("counter_tag", "The bill tag is 1 to 6 letters or digits, for example C2.", "tag");
        // Only active tills are compared; a revoked till's tag can be reused.
        if (Active(session).Any(c => c.CounterId != counterId && string.Equals(c.Tag, newTag, StringComparison.OrdinalIgnoreCase)))
            throw new DomainException("counter_tag_taken", $"Another till already bills as INV-{newTag}-. Choose another tag.", "tag");
        session.Execute("UPDATE v2_counters SET name = @clean, tag = @newTag WHERE counter_id = @counterId",
            new { clean = cleanName, newTag, counterId });
    }

    /// <summary>
    /// Address is always overwritten, even with null, while a null app version keeps the last one
    /// reported.
    /// </summary>
    public static void Seen(DbSession session, string counterId, string? address, string? appVersion, DateTimeOffset now) =>
        session.Execute(
            "UPDATE v2_counters SET last_seen_at = @stamp, last_address = @address, app_version = COALESCE(@appVersion, app_version) WHERE counter_id = @counterId",
            new { stamp = Stamp(now), address, appVersion, counterId });

    /// <summary>
    /// Carries the legacy JSON registry into the table under the legacy protocol, skipping
    /// malformed or already known token hashes.
    /// </summary>
    public static int ImportLegacyPairings(DbSession session, string json, DateTimeOffset now)
    {
        Dictionary<string, JsonElement>? grants;
        try
        {
            // A literal "null" document deserializes to null rather than throwing; the loop below
            // treats it as empty.
            grants = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
        }
        catch (JsonException)
        {
            // Unparseable JSON imports nothing instead of failing the caller.
            return 0;
        }
        var imported = 0;
        foreach (var (tokenHash, grant) in grants ?? new Dictionary<string, JsonElement>())
        {
            // Only 64 lowercase hex characters count as a hash, so a raw token under a key is
            // never stored as one.
            if (!HashPattern().IsMatch(tokenHash) || ByTokenHash(session, tokenHash) is not null) continue;
            var name = grant.ValueKind == JsonValueKind.Object && grant.TryGetProperty("name", out var n)
                       && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
            // Non-object entries or non-string fields fall back to null: an unnamed "Counter" with
            // the import time as pairing time.
            var pairedAt = grant.ValueKind == JsonValueKind.Object && grant.TryGetProperty("paired_at", out var p)
                           && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            // Legacy grants get no machine id, so ByMachine never matches them when a till later
            // pairs over v2.
            var granted = Grant(session, ProtocolLegacy, null, name, tokenHash, now);
            // Keep the original timestamp so the grid's seat order survives, and mark it never-seen.
            if (pairedAt is not null)
                session.Execute("UPDATE v2_counters SET paired_at = @pairedAt, last_seen_at = NULL WHERE counter_id = @id",
                    new { pairedAt, id = granted.CounterId });
            imported++;
        }
        return imported;
    }

    /// <summary>The tag a named till earns: C then its first digits, else the initials of its first words.</summary>
    public static string LegacyTag(string name)
    {
        // The first digit run anywhere: "Till 12 back" gives C12.
        var digits = DigitsPattern().Match(name);
        if (digits.Success) return "C" + digits.Value;
        var words = name.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "C";
        // At most three initials: "Front Desk Till" gives FDT. Non-letter initials can fail
        // TagPattern if the till is renamed later.
        return new string(words.Take(3).Select(w => char.ToUpperInvariant(w[0])).ToArray());
    }

    /// <summary>Who owns which offline client rows, every one id tagged with its own table.</summary>
    public static void RecordOrigins(DbSession session, IEnumerable<(string Table, long Id)> rows, string counterId)
    {
        // The main counter's own rows get no origin record.
        if (counterId == "main") return;
        foreach (var (table, id) in rows)
            session.Execute(
                "INSERT INTO v2_counter_origin (tbl, row_id, counter_id) VALUES (@table, @id, @counterId) ON CONFLICT (tbl, row_id) DO UPDATE SET counter_id = excluded.counter_id",
                new { table, id, counterId });
    }

    /// <summary>Marks a commit key as done by this counter; a key already recorded is left as it is.</summary>
    public static void RecordCommit(DbSession session, string key, string counterId, DateTimeOffset now) =>
        session.Execute(
            "INSERT INTO v2_counter_commits (commit_key, counter_id, committed_at) VALUES (@key, @counterId, @stamp) ON CONFLICT DO NOTHING",
            new { key, counterId, stamp = Stamp(now) });

    /// <summary>True when this key already completed a commit. Absent table reads as false.</summary>
    public static bool WasCommitted(DbSession session, string key) =>
        session.TableExists("v2_counter_commits")
        && session.Scalar("SELECT 1 FROM v2_counter_commits WHERE commit_key = @key", new { key }) is not null;

    /// <summary>Drops commit records older than a day.</summary>
    public static int PruneCommits(DbSession session, DateTimeOffset now) =>
        !session.TableExists("v2_counter_commits") ? 0
        : session.Execute("DELETE FROM v2_counter_commits WHERE committed_at < @cutoff",
            new { cutoff = Stamp(now.AddDays(-1)) });

    /// <summary>Registry timestamps are the machine-local time in the legacy date encoding.</summary>
    internal static string Stamp(DateTimeOffset now) => LegacyDates.ToIso(now.LocalDateTime);

    /// <summary>
    /// Returns null for null, empty or whitespace, so callers can tell "no name" apart from a real
    /// one.
    /// </summary>
    private static string? CleanName(string? name)
    {
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // Longer names are cut at 40 characters rather than rejected.
        return trimmed.Length <= 40 ? trimmed : trimmed[..40];
    }

    [GeneratedRegex("[0-9]+")]
    private static partial Regex DigitsPattern();

    [GeneratedRegex("^[A-Z0-9]{1,6}$")]
    private static partial Regex TagPattern();

    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex HashPattern();
}
