namespace QuavaRix.Domain.Audit;

/// <summary>
/// One row of the change history, already joined to the person who made the
/// change.
/// </summary>
/// <remarks>
/// <para>
/// The user may no longer exist — the foreign key is <c>ON DELETE SET NULL</c>,
/// so the change has to stay readable after the account is removed. Every
/// caller must treat <see cref="UserName"/> and <see cref="UserLogin"/> as
/// absent rather than assuming they are there.
/// </para>
/// </remarks>
public sealed record AuditEntry(
    long Id,
    string EntityType,
    long? EntityId,
    string? EntityName,
    string Field,
    string? OldValue,
    string? NewValue,
    long? ChangedBy,
    string? UserName,
    string? UserLogin,
    string ChangedAt);
