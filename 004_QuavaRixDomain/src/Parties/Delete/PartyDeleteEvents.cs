namespace QuavaRix.Domain.Parties.Delete;

/// <summary>
/// The event name and payload recorded in the outbox
/// (<see cref="QuavaRix.Data.Outbox"/>) when a person is deleted for good.
/// </summary>
public static class PartyDeleteEvents
{
    /// <summary>A person and their whole history were deleted for good.</summary>
    public const string Deleted = "party.deleted";

    /// <summary>The event's aggregate.</summary>
    public const string Aggregate = "party";

    /// <summary>The removed identities, for the event's payload.</summary>
    public static IReadOnlyDictionary<string, object> Payload(PartyDeleted deleted)
    {
        ArgumentNullException.ThrowIfNull(deleted);
        // The payload is the removed-identities dictionary itself, so its keys define the event's
        // shape.
        return deleted.Removed;
    }
}
