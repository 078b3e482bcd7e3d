using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;

namespace QuavaRix.Domain.Branches;

/// <summary>
/// Which branch a v1 table answers from on this pc (the "pc picker"). Unless the pc's writer
/// fixes its branch, the branch is chosen once and stored here on the pc.
/// </summary>
public static class PcBranch
{
    /// <summary>The <c>v2_sync_state</c> key holding this pc's branch.</summary>
    public const string StateKey = "pc.branch";

    /// <summary>The stored branch, or null (never chosen, or the stored value is not a number).</summary>
    public static long? Stored(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.TableExists("v2_sync_state"))
        {
            var text = session.QuerySingleOrDefault(
                "SELECT value FROM v2_sync_state WHERE key = @key", new { key = StateKey })?.Text("value");
            // NumberStyles.None refuses signs and spaces, so a damaged value reads as never
            // chosen.
            if (text is not null && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var branch))
            {
                return branch;
            }
        }
        return null;
    }

    /// <summary>
    /// Apply the stored choice (called on open and after a choose): the writer's branch wins, else
    /// the stored one. A stored branch that no longer exists is ignored, so a pc whose branch was
    /// removed stays usable. Returns the branch in effect.
    /// </summary>
    public static long? Apply(AgroDatabase database)
    {
        ArgumentNullException.ThrowIfNull(database);
        var branch = database.Read(session =>
        {
            // A writer's branch always wins over the stored choice, even when the stored one still
            // exists.
            var writer = BranchContext.WriterBranch(session);
            if (writer is not null)
            {
                return writer;
            }
            var stored = Stored(session);
            // A stored branch that no longer exists gives null, but the stored value itself is
            // left in place.
            return stored is not null && BranchStore.Find(session, stored.Value) is not null ? stored : null;
        });
        // The home branch is set even when null, which clears any branch set before.
        BranchContext.SetHome(database, branch);
        return branch;
    }

    /// <summary>
    /// Whether this pc must be told to choose a branch now: a shop with branches, no stored choice
    /// of an existing branch, and the pc not one of a branch's own (a writer fixes that pc's branch).
    /// </summary>
    public static bool NeedsChoice(AgroDatabase database) => database.Read(session =>
    {
        // A shop with at most one branch never asks.
        if (BranchContext.BranchCount(session) <= 1)
        {
            return false;
        }
        var writer = BranchContext.WriterBranch(session);
        if (writer is not null)
        {
            return false;
        }
        // A stored choice of a removed branch asks again; a closed branch that still exists does
        // not.
        return Stored(session) is { } branch && BranchStore.Find(session, branch) is not null ? false : true;
    });

    /// <summary>The message for a pc whose branch is fixed by its writer.</summary>
    public static string WriterBranchOnly(string name)
    {
        return "This PC is one of " + name + "'s PCs in QuavaRix Cloud. To use it in another branch, move it there in QuavaRix Cloud (Devices).";
    }

    /// <summary>Save the pc's branch and apply it (the owner's choice on the branch page).</summary>
    public static void Choose(AgroDatabase database, long branch)
    {
        ArgumentNullException.ThrowIfNull(database);
        database.Write(session =>
        {
            var info = BranchStore.Find(session, branch)
                       ?? throw new UnknownBranchException(branch);
            var writer = BranchContext.WriterBranch(session);
            // Choosing the writer's own branch is allowed, so the page can re-save it without an
            // error.
            if (writer is not null && writer != branch)
            {
                throw new DomainException(
                    "branch_is_the_writers",
                    WriterBranchOnly(BranchStore.Find(session, writer.Value)?.Name ?? $"Branch {writer.Value}"));
            }
            if (!info.IsActive)
            {
                throw new DomainException("branch_closed", info.Name + " is closed. Choose an open branch.");
            }
            session.Execute(
                "INSERT INTO v2_sync_state (key, value) VALUES (@key, @value) "
                + "ON CONFLICT (key) DO UPDATE SET value = excluded.value",
                new { key = StateKey, value = branch.ToString(CultureInfo.InvariantCulture) });
            // The return value only satisfies Write's signature.
            return 0;
        });
        // Applied after the write has finished, so the home branch only changes once the choice is
        // stored.
        BranchContext.SetHome(database, branch);
    }
}
