using System.Globalization;
using System.Text;
using System.Text.Json;
using QuavaRix.Core;

namespace QuavaRix.Data;

/// <summary>
/// The durable outbox (v2_sync_outbox): every event a change raises is appended inside the change's
/// own write, so the event and the change commit or roll back together; the sync worker sends the
/// pending rows later and marks them acked.
/// </summary>
public static class Outbox
{
    public const string Table = "v2_sync_outbox";

    /// <summary>How long an acknowledged event is kept before <see cref="PruneAcked"/> removes it.</summary>
    public static readonly TimeSpan AckedKept = TimeSpan.FromDays(7);

    /// <summary>The JSON rules of every payload: camel-case member names, numbers as numbers.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Append an event whose payload is serialized with <see cref="Json"/>.</summary>
    public static void Append(DbSession session, string eventType, string aggregateType, string aggregateId, object? payload) =>
        AppendJson(session, eventType, aggregateType, aggregateId, JsonSerializer.Serialize(payload, Json));

    /// <summary>Append an event whose payload is JSON text already.</summary>
    public static void AppendJson(DbSession session, string eventType, string aggregateType, string aggregateUuid, string payloadJson)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentException.ThrowIfNullOrWhiteSpace(eventType);
        ArgumentNullException.ThrowIfNull(payloadJson);

        string payload = WithoutNul(payloadJson);
        DateTimeOffset now = session.Database.Clock.Now;
        session.Execute(
            "INSERT INTO v2_sync_outbox (event_id, event_type, aggregate_type, aggregate_uuid, payload, occurred_at, occurred_at_utc, status) " +
            "VALUES (@eventId, @eventType, @aggregateType, @aggregateUuid, @payload, @occurredAt, @occurredAtUtc, 'pending')",
            new
            {
                eventId = Ids.New(now),
                eventType,
                aggregateType,
                aggregateUuid,
                payload,
                occurredAt = LegacyDates.ToIso(session.Database.Clock.LocalNow),
                occurredAtUtc = Utc(now),
            });
        session.MarkOutboxAppended();
        session.Database.OutboxObserver?.Appended(session, eventType, aggregateType, aggregateUuid, payload);
    }

    /// <summary>Events not yet sent: pending, or waiting to be retried.</summary>
    public static long PendingCount(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (!session.TableExists(Table)) return 0;
        return Convert.ToInt64(session.Scalar("SELECT COUNT(*) FROM v2_sync_outbox WHERE status IN ('pending', 'retry')") ?? 0L,
            CultureInfo.InvariantCulture);
    }

    /// <summary>Remove the events the cloud acknowledged more than <see cref="AckedKept"/> ago; returns how many went.</summary>
    public static int PruneAcked(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        return database.Write(session => session.TableExists(Table)
            ? session.Execute("DELETE FROM v2_sync_outbox WHERE status = 'acked' AND acked_at IS NOT NULL AND acked_at < @cutoff",
                new { cutoff = Utc(database.Clock.Now - AckedKept) })
            : 0);
    }

    /// <summary>
    /// The JSON text without NUL characters: a raw NUL and the <c>\u0000</c> escape both go, because
    /// PostgreSQL's text and jsonb cannot hold one. An escaped backslash followed by "u0000" is text
    /// and stays.
    /// </summary>
    public static string WithoutNul(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (!json.Contains('\0') && !json.Contains("\\u0000", StringComparison.OrdinalIgnoreCase)) return json;

        var kept = new StringBuilder(json.Length);
        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];
            if (c == '\0') continue;
            if (c == '\\' && i + 1 < json.Length)
            {
                if (i + 5 < json.Length && json[i + 1] == 'u' && json.AsSpan(i + 2, 4).SequenceEqual("0000"))
                {
                    i += 5;
                    continue;
                }
                // Any other escape is copied whole, so its second character is never read as the
                // start of one.
                kept.Append(c).Append(json[i + 1]);
                i++;
                continue;
            }
            kept.Append(c);
        }
        return kept.ToString();
    }

    private static string Utc(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}
