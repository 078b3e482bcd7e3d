using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Access;

/// <summary>
/// Names and payload shapes for role sync events, each appended to the outbox inside the session
/// that made the change, keyed by the role's uuid rather than its local id.
/// </summary>
public static class RoleEvents
{
    public const string Aggregate = "role";

    public const string Upserted = "role.upserted";
    public const string Deleted = "role.deleted";

    public const string ChangeCreated = "created";
    public const string ChangeUpdated = "updated";

    /// <summary>The row minus the keys that mean nothing on another machine.</summary>
    internal sealed record RoleSnapshot(
        string Uuid,
        Dictionary<string, object?> Role,
        IReadOnlyList<string> Permissions);

    /// <summary>
    /// Must run inside the transaction that wrote the row, so a missing row means it vanished
    /// mid-transaction and throws instead of sending a partial event.
    /// </summary>
    internal static RoleSnapshot Snapshot(DbSession session, long id)
    {
        var role = RowSnapshots.Of(session, "roles", id)
                   ?? throw new InvalidOperationException($"role {id} vanished inside its own transaction");

        // Ordered by id, the order they were granted, so that order survives
        // the trip.
        var actions = session.Query(
                "SELECT action FROM role_permissions WHERE role_id = @id ORDER BY id",
                new { id })
            .Select(r => r.TextOrEmpty("action"))
            .ToList();

        // The uuid column is cast without a check, so every roles row must carry a non-null text
        // uuid or this throws.
        return new RoleSnapshot((string)role["uuid"]!, role, actions);
    }

    /// <summary>
    /// Called after the write, so the snapshot holds the saved state. The default usersMoved of 0
    /// fits an upsert that is not a rename.
    /// </summary>
    internal static void AppendUpserted(DbSession session, long id, string change,
        string? renamedFrom = null, int usersMoved = 0)
    {
        var snapshot = Snapshot(session, id);
        Outbox.Append(session, Upserted, Aggregate, snapshot.Uuid, new
        {
            change,
            role = snapshot.Role,
            permissions = snapshot.Permissions,
            // Null unless the role was renamed. Users refer to a role by name,
            // so this is the only place the old name goes.
            renamed_from = renamedFrom,
            // How many users followed a rename by name. A number only, because
            // users never travel.
            users_moved = usersMoved,
        });
    }

    /// <summary>
    /// Takes a snapshot made before the delete, because once the row is gone there is nothing left
    /// to read.
    /// </summary>
    internal static void AppendDeleted(DbSession session, RoleSnapshot before)
    {
        Outbox.Append(session, Deleted, Aggregate, before.Uuid, new
        {
            // The whole row rather than just the name, frozen as it was before
            // the delete.
            role = before.Role,
            permissions = before.Permissions,
            deleted_at = LegacyDates.ToIso(session.Database.Clock.LocalNow),
        });
    }
}
