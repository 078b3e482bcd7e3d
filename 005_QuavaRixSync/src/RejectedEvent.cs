namespace QuavaRix.Sync;

/// <summary>
/// One outbox event the cloud (or this PC) refused for good, as the sync status page lists it: the
/// event itself and the settle message stored in its <c>last_error</c>.
/// </summary>
public sealed record RejectedEvent(
    long OutboxSeq,
    string EventId,
    string Type,
    string AggregateType,
    string AggregateUuid,
    string OccurredAt,
    string Status,
    string Code,
    string Reason,
    string Source,
    long? Seq,
    DateTimeOffset? SettledAt);
