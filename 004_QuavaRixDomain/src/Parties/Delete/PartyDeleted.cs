namespace QuavaRix.Domain.Parties.Delete;

/// <summary>
/// What was removed by a permanent party delete, returned to the page so the audit
/// entry can quote real numbers. <see cref="Kind"/> is one of
/// <see cref="PartyKinds"/>.
/// </summary>
public sealed record PartyDeleted(
    string Kind,
    long Id,
    string Uuid,
    string Name,
    IReadOnlyDictionary<string, object?> Removed);
