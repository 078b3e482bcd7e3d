/*
 * Admin-only changes to the shop's branch list, and to which branches each person works at, each
 * done inside one database write. Every branch change first checks that the actor is an Admin and
 * that two-way sync is off. It then validates the input, writes through BranchStore, and appends
 * an outbox event carrying the branch's whole row so other PCs can apply it. Adding a branch can
 * also give the built-in Store Manager role the transfer rights, once per shop, through
 * BranchRights and a settings flag.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Settings;

namespace QuavaRix.Domain.Branches;

/// <summary>
/// Opening, renaming, closing and reopening branches, and which branches a person works at.
///
/// Only Admins change branches. A new branch needs the shop's data on Postgres, and while two-way
/// sync is on, branches are changed in the cloud instead.
/// </summary>
public sealed class BranchService(AgroDatabase database)
{
    public static string NameRequired => "Enter the branch's name.";

    /// <summary>Other words the app says about branches.</summary>
    public static string CodeTaken(string code) => "Another branch already has the code " + code + ".";

    public static string HoldsStock(string name) => name + " still holds stock. Send it to another branch, or adjust it to zero, before closing the branch.";
    public static string HasTransfersOnTheRoad(string name) => name + " has transfers on the road. Receive them or call them back before closing the branch.";

    /// <summary>The sentence when someone who is not an Admin tries to change branches.</summary>
    public const string AdminOnly = "Only an Admin can add, change or close branches.";

    public const string NeedsPostgres = "Branches need this shop's data on QuavaRix Cloud. A shop kept in a single file has one branch.";
    public const string LastOpenBranch = "A shop needs at least one open branch.";
    public const string OnCloudOnly = "Branches are added and changed in QuavaRix Cloud (on the web), so every PC sees the same ones.";

    /// <summary>
    /// Add, Update, Close and Reopen all emit UpsertedEvent with the full branch, so a receiver
    /// applies each one as an upsert of that row.
    /// </summary>
    public const string UpsertedEvent = "branch.upserted";
    public const string AccessSetEvent = "branch.access_set";

    public IReadOnlyList<BranchInfo> All() => database.Read(BranchStore.All);

    public BranchInfo Add(UserAccount? actor, string name, string? code = null, string? address = null, string? phone = null) =>
        database.Write(session =>
        {
            // All checks run before any write, so a refused call leaves nothing behind.
            RequireAdmin(actor);
            RequireCloud(session);
            // On any engine other than PostgreSQL this method refuses to add a branch.
            if (session.Engine != DbEngineKind.PostgreSql)
            {
                throw new DomainException("branch_needs_cloud", NeedsPostgres);
            }

            // A null name is treated as empty, so null, "" and "   " all end in
            // branch_name_required.
            var cleanName = (name ?? string.Empty).Trim();
            if (cleanName.Length == 0)
            {
                throw new DomainException("branch_name_required", NameRequired, "name");
            }

            // Reached only once the name is valid.
            Entitlements.AssertCanAddBranch(session);

            // " nw1 " becomes "NW1". A blank or null code stays null, which skips the uniqueness
            // check and passes null to Insert. The comparison ignores case, so "nw1" clashes with
            // a stored "Nw1".
            string? wantedCode = string.IsNullOrWhiteSpace(code) ? null : code.Trim().ToUpperInvariant();
            if (wantedCode is not null && BranchStore.All(session).Any(b => string.Equals(b.Code, wantedCode, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DomainException("branch_code_taken", $"Another branch already has the code {wantedCode}.", "code");
            }

            // Dates come from the database clock's local time in the legacy ISO form, as in Close
            // and SetBranchesOf.
            var timestamp = LegacyDates.ToIso(session.Database.Clock.LocalNow);
            var branch = BranchStore.Insert(session, wantedCode, cleanName, Clean(address), Clean(phone), timestamp);

            // Once the shop has a second branch, the Store Manager role gets the transfer rights (once).
            TopUpStoreManager(session);

            // The event is appended after the Store Manager top-up, in the same write.
            Append(session, UpsertedEvent, branch);
            return branch;
        });

    public BranchInfo Update(UserAccount? actor, long id, string code, string name, string? address, string? phone) =>
        database.Write(session =>
        {
            RequireAdmin(actor);
            RequireCloud(session);

            // An unknown id throws before the name is validated.
            var branch = BranchStore.Find(session, id) ?? throw new UnknownBranchException(id);

            var cleanName = (name ?? string.Empty).Trim();
            if (cleanName.Length == 0)
            {
                throw new DomainException("branch_name_required", NameRequired, "name");
            }

            // Unlike Add, a blank code keeps the branch's current code. The duplicate check skips
            // this branch's own row, so saving an unchanged code passes.
            var wantedCode = string.IsNullOrWhiteSpace(code) ? branch.Code : code.Trim().ToUpperInvariant();
            if (BranchStore.All(session).Any(b => b.Id != id && string.Equals(b.Code, wantedCode, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DomainException("branch_code_taken", $"Another branch already has the code {wantedCode}.", "code");
            }

            BranchStore.Update(session, id, wantedCode, cleanName, Clean(address), Clean(phone));

            // Re-reads the stored row, so the result and the event show the saved values. The !
            // relies on the row still existing inside this write.
            var updated = BranchStore.Find(session, id)!;
            Append(session, UpsertedEvent, updated);
            return updated;
        });

    public BranchInfo Close(UserAccount? actor, long id) =>
        database.Write(session =>
        {
            RequireAdmin(actor);
            RequireCloud(session);

            var branch = BranchStore.Find(session, id) ?? throw new UnknownBranchException(id);
            // Closing a closed branch returns it unchanged with no event, before the last-branch
            // check.
            if (!branch.IsActive)
            {
                return branch;
            }

            // The count includes this branch: with one open branch the count is 1 and closing is
            // refused.
            if (BranchStore.ActiveCount(session) <= 1)
            {
                throw new DomainException("branch_last_open", LastOpenBranch);
            }

            // The scope covers this branch and its writers. It filters the batch count below to
            // batches that belong to the branch.
            var scope = BranchScope.For(id, BranchContext.WritersOf(session, id));

            // A branch that still holds stock or has transfers on the road cannot close.
            var stock = session.Scalar("SELECT COUNT(*) AS n FROM product_batches WHERE is_active = 1 AND ABS(quantity) > 0.0005" + scope.Filter("id")) is long n ? n : 0L;
            // Counts active batches whose quantity is above 0.0005 in either sign, so 0.0003 is
            // ignored and -2 blocks the close. A scalar that is not a long counts as zero.
            if (stock > 0)
            {
                throw new DomainException("branch_holds_stock", branch.Name + " still holds stock. Send it to another branch, or adjust it to zero, before closing the branch.");
            }

            // Transfers block in either direction, matched on the branch id columns rather than
            // through the scope.
            var inTransit = session.Scalar("SELECT COUNT(*) AS n FROM v2_transfers WHERE status = 'in_transit' AND (from_branch = @id OR to_branch = @id)", new { id });
            if (inTransit is long transitCount && transitCount > 0)
            {
                throw new DomainException("branch_transfers_on_road", branch.Name + " has transfers on the road. Receive them or call them back before closing the branch.");
            }

            // A closed-at date marks the branch closed; Reopen clears it with null.
            BranchStore.SetClosed(session, id, LegacyDates.ToIso(session.Database.Clock.LocalNow));

            var updated = BranchStore.Find(session, id)!;
            Append(session, UpsertedEvent, updated);
            return updated;
        });

    public BranchInfo Reopen(UserAccount? actor, long id) =>
        database.Write(session =>
        {
            RequireAdmin(actor);
            RequireCloud(session);

            var branch = BranchStore.Find(session, id) ?? throw new UnknownBranchException(id);
            if (branch.IsActive)
            {
                // Reopening an open branch returns it unchanged with no event.
                return branch;
            }

            // Reopening raises the number of open branches, so it passes the same plan check as
            // adding.
            Entitlements.AssertCanAddBranch(session);

            BranchStore.SetClosed(session, id, null);

            var updated = BranchStore.Find(session, id)!;
            Append(session, UpsertedEvent, updated);
            return updated;
        });

    public IReadOnlyList<long> BranchesOf(long userId) => database.Read(session => BranchStore.BranchesOf(session, userId));

    /// <summary>
    /// Sets which branches one person works at. Needs the Manage Users right.
    /// </summary>
    public void SetBranchesOf(UserAccount? actor, Permissions permissions, long userId, IReadOnlyCollection<long> branches) =>
        database.Write(session =>
        {
            ArgumentNullException.ThrowIfNull(permissions);
            // Needs the Manage Users right rather than Admin, and no sync check is made here.
            if (!permissions.Can(actor, AppAction.ManageUsers))
            {
                throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.ManageUsers));
            }

            // Every id is checked before any write, so one unknown id leaves the person's
            // assignments as they were. An empty collection passes straight through.
            foreach (var branchId in branches)
            {
                if (BranchStore.Find(session, branchId) is null)
                {
                    throw new UnknownBranchException(branchId);
                }
            }

            // The event below re-reads the assignments, so it carries the stored list.
            BranchStore.SetBranchesOf(session, userId, branches, LegacyDates.ToIso(session.Database.Clock.LocalNow));

            // Tell the other PCs about the person's new branches.
            Outbox.Append(session, AccessSetEvent, "branch_access", NamedUuid.Of("v2_user_branches", userId),
                new { user_id = userId, branches = BranchStore.BranchesOf(session, userId) });
            // SetBranchesOf returns nothing, so this 0 goes unused.
            return 0;
        });

    /// <summary>
    /// Once the shop has two or more branches, the built-in Store Manager role is given the rights to
    /// send and receive transfers. It runs only once, guarded by <see cref="ManagerTopUpKey"/>.
    /// </summary>
    static void TopUpStoreManager(DbSession s)
    {
        // Returns early with fewer than two branches, without a roles table, or when the flag is
        // already "1". The count is read after Insert, so adding the second branch (count 2)
        // triggers it.
        if (BranchContext.BranchCount(s) < 2 || !s.TableExists("roles")
            || SettingsRepository.Get(s, ManagerTopUpKey) == "1")
        {
            return;
        }

        // Matches built-in, non-system roles named Store Manager, ignoring case. There may be none
        // or several.
        foreach (var manager in RoleRepository.GetAll(s).Where(r => r.IsBuiltin && !r.IsSystem
                                                                    && string.Equals(r.Name, "Store Manager", StringComparison.OrdinalIgnoreCase)))
        {
            // Adds the two transfer rights to the role's current ones. SetForRole removes
            // duplicates, so existing rows stay and only missing ones are inserted.
            BranchRights.SetForRole(s, manager.Id, BranchRights.OfRole(s, manager.Id)
                .Concat([BranchAction.SendTransfers, BranchAction.ReceiveTransfers]));
        }

        // The flag is set even when no role matched. Later adds skip the top-up, so rights an
        // Admin removes afterwards are not granted again.
        SettingsRepository.Set(s, ManagerTopUpKey, "1");
    }

    static void RequireCloud(DbSession s)
    {
        // Throws while two-way sync is on. Each branch-changing method calls this right after the
        // Admin check.
        if (TwoWayState.IsOn(s))
        {
            throw new DomainException("branch_on_cloud", OnCloudOnly);
        }
    }

    static void RequireAdmin(UserAccount? actor)
    {
        // A null actor is refused like a non-Admin.
        if (actor is null || !actor.IsAdmin)
        {
            throw new DomainException("permission_denied", AdminOnly);
        }
    }

    /// <summary>
    /// The entity id is a named UUID built from the table name and branch id, so every event for
    /// one branch shares it. is_active is sent as 1 or 0.
    /// </summary>
    static void Append(DbSession s, string eventType, BranchInfo branch) =>
        Outbox.Append(s, eventType, "branch", NamedUuid.Of("v2_branches", branch.Id), new
        {
            branch = new
            {
                id = branch.Id,
                code = branch.Code,
                name = branch.Name,
                address = branch.Address,
                phone = branch.Phone,
                is_active = branch.IsActive ? 1 : 0,
                created_at = branch.CreatedAt,
                closed_at = branch.ClosedAt,
            },
        });

    /// <summary>
    /// Whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>The once-guard of <see cref="TopUpStoreManager"/>.</summary>
    public const string ManagerTopUpKey = "v2_branch_rights_topped_up";
}
