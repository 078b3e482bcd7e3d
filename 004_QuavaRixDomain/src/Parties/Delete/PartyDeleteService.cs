using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Parties.Delete;

/// <summary>
/// The service to delete a person for good (plan 25) — the destructive twin of
/// the archive. Nothing is deactivated: the row, every ledger line, note and
/// address that references it is removed and can never be undone. It exists
/// only to remove a test or wrong entry, so it sits behind the permanent delete
/// setting, permission <see cref="AppAction.DeleteParty"/> and the typed-name
/// confirmation.
/// </summary>
public sealed class PartyDeleteService
{
    private readonly AgroDatabase db;

    public PartyDeleteService(AgroDatabase database)
    {
        db = database;
    }

    /// <summary>
    /// Everything the one confirmation screen shows, taken in one transaction.
    /// Refused when the permanent delete feature is switched off or the caller
    /// lacks permission.
    /// </summary>
    /// <exception cref="DomainException">when the feature is off or permission
    /// is denied.</exception>
    public PartyDeletePreview Preview(UserAccount? user, Permissions permissions, string kind, long id)
    {
        // Checked on every call, before any data is read, so a feature switched off or a
        // permission revoked takes effect at once, even mid-screen.
        Gate(user, permissions);
        return db.Read(s => PartyDeleteRepository.Preview(s, kind, id));
    }

    /// <summary>
    /// Delete the person and every row that references them, in one transaction,
    /// after the button has been armed by typing the name exactly. Returns what
    /// was removed, or <c>null</c> when that person no longer exists.
    /// </summary>
    public PartyDeleted? Delete(UserAccount? user, Permissions permissions, string kind, long id, string typedName)
    {
        Gate(user, permissions);
        // Called only for its throw: an unknown kind fails here, before a write transaction is
        // opened.
        PartyKinds.TableOf(kind); // an unknown kind is a caller bug, not a quiet no-op.
        return db.Write(s =>
        {
            // The name is read inside the same write transaction as the delete, so it is compared
            // against the row as it stands at deletion, not as it stood when the preview was
            // shown.
            DbRow? row = s.QuerySingleOrDefault(
                $"SELECT {PartyKinds.NameColumnOf(kind)} AS n FROM {PartyKinds.TableOf(kind)} WHERE id = @id", new { id = id });
            // Already gone (for example deleted from another screen): null, with no name check and
            // no outbox event.
            if (row == null) return null; // no such person
            // A missing name column value compares as the empty string.
            if (!PartyDeleteRules.NameMatches(typedName, row.Text("n") ?? string.Empty))
                throw new DomainException("name_mismatch", "Type the name exactly as shown to confirm.", "confirmation");
            PartyDeleted? deleted = PartyDeleteRepository.DeleteWithin(s, kind, id);
            // The event is appended in the same transaction as the delete, so it is recorded only
            // if the rows are actually removed.
            if (deleted != null)
                Outbox.Append(s, PartyDeleteEvents.Deleted, PartyDeleteEvents.Aggregate, deleted.Uuid,
                    PartyDeleteEvents.Payload(deleted));
            return deleted;
        });
    }

    /// <summary>
    /// Refuse unless permanent delete is switched on, the caller is signed in
    /// and allowed.
    /// </summary>
    /// <exception cref="DomainException">when the feature is off or permission
    /// is denied.</exception>
    private void Gate(UserAccount? user, Permissions permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        // Only the exact text "true" enables the feature; an unset or any other value keeps it
        // off.
        if (db.Read(s => SettingsRepository.Get(s, "permanent_delete_enabled")) != "true")
            throw new DomainException("permanent_delete_disabled", "Permanent delete is switched off in Settings.");
        // A signed-out caller is refused with the same permission-denied code as a disallowed one.
        if (user == null || !permissions.Can(user, AppAction.DeleteParty))
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.DeleteParty));
    }
}
