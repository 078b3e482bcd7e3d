using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;

namespace QuavaRix.Domain.Branches;

/// <summary>A PC in the middle of going back, for the main counter's screen.</summary>
public sealed record GoingBackPc(
    long Writer,
    long Branch,
    string Label,
    GoingBackRole Role,
    bool Drained);

/// <summary>What the main counter's going-back screen shows.</summary>
/// <remarks>
/// Only the seats that have a going-back drain are listed.
/// </remarks>
public sealed record GoingBackStatus(GoingBackPlan Plan, IReadOnlyList<GoingBackPc> Pcs)
{
    /// <summary>True when no PC other than the main counter has changes that did not come back (the main counter may leave).</summary>
    public bool Ready => Pcs.Where(p => p.Writer != Plan.MainWriter).All(p => p.Drained);
}

/// <summary>
/// Going back to QuavaRix Offline: an owner-picked main counter of the branch that goes on leaves
/// last, once every other PC's changes are back.
/// </summary>
public static class GoingBackDesk
{
    /// <summary>The error a second start with different picks is aborted with.</summary>
    public const string StartedCode = "back.started";

    /// <summary>
    /// Marks the drains started here, so Status lists only the going-back drains and not drains
    /// opened for other reasons.
    /// </summary>
    private const string DrainReason = "offline";

    /// <summary>
    /// The plan is kept in the settings table under this key; Save overwrites it in place.
    /// </summary>
    private const string PlanKey = "cloud_going_back";

    /// <summary>
    /// Start going back: the owner picked the main counter (a seated PC of that branch) and the
    /// open branch that goes on. Every writer that is not retired yet is retired, and every PC
    /// gets a drain.
    /// </summary>
    /// <remarks>
    /// Starting twice with the same picks is a no-op (a tab opened twice, a refresh of the
    /// endpoint); other picks are refused (a check), the plan is written once.
    /// </remarks>
    public static GoingBackPlan Start(DbSession master, long mainWriter, long branch)
    {
        ArgumentNullException.ThrowIfNull(master);
        var existing = GoingBack.Read(master);
        // Once a plan exists, the picks cannot change: the same picks return the stored plan
        // without retiring or draining again.
        if (existing is not null)
        {
            if (existing.MainWriter == mainWriter && existing.Branch == branch)
            {
                return existing;
            }
            throw new DomainException(StartedCode, "This shop is already going back to QuavaRix Offline with another main counter or branch.");
        }
        var info = BranchStore.Find(master, branch) ?? throw new UnknownBranchException(branch);
        if (!info.IsActive)
        {
            throw new DomainException("branch.closed", info.Name + " is closed. Choose the branch that goes on.");
        }
        var seat = Seats.Find(master, mainWriter);
        // The main counter must hold a seat, since Status only lists seats and the main counter
        // finishes from its own seat.
        if (seat is null || !seat.Seated)
        {
            throw new DomainException("back.main_unknown", "Choose a PC that has its seat as the main counter.");
        }
        if (seat.Branch != branch)
        {
            throw new DomainException("back.main_branch", "The main counter must be a PC of " + info.Name + ", the branch that goes on.");
        }
        // One timestamp for the plan and every retirement, so they all carry the same moment.
        var now = LegacyDates.ToIso(master.Database.Clock.LocalNow);
        var plan = new GoingBackPlan(mainWriter, branch, now, null);
        // The plan is saved before the writers are retired, so a repeated Start sees it and
        // returns early instead of retiring twice.
        Save(master, plan);
        // Only writers not yet retired are touched, so an earlier retirement keeps its own date;
        // the main counter is retired and drained like every other PC.
        foreach (var writer in WriterRegistry.Read(master).All.Where(w => !w.Retired))
        {
            // Retire the writer first, then open the drain for a PC.
            WriterRegistry.Register(master, writer with { RetiredAt = now });
            if (writer.Kind == "pc")
            {
                WriterDrains.Start(master, writer.Writer, DrainReason, null);
            }
        }
        return plan;
    }

    /// <summary>
    /// Going back right now (null when the shop is not going back): the plan and, per seat with a
    /// going-back drain, whether its changes are all back.
    /// </summary>
    public static GoingBackStatus? Status(DbSession master)
    {
        ArgumentNullException.ThrowIfNull(master);
        var plan = GoingBack.Read(master);
        if (plan is null)
        {
            return null;
        }
        // Keyed by writer; ToDictionary throws if one writer has two going-back drains.
        var drains = WriterDrains.All(master)
            .Where(d => d.Reason == DrainReason)
            .ToDictionary(d => d.Writer);
        // A drain whose writer has no seat is not listed and so does not hold back Ready.
        var pcs = Seats.All(master)
            .Where(s => drains.ContainsKey(s.Writer))
            .Select(s => new GoingBackPc(
                s.Writer, s.Branch, s.Label,
                GoingBack.RoleOf(plan, s.Writer, s.Branch), !drains[s.Writer].Open))
            .ToList();
        return new GoingBackStatus(plan, pcs);
    }

    /// <summary>
    /// The main counter leaves. Refused (a check) while any other PC has changes that did not
    /// come back, so what goes away is known to be nothing.
    /// </summary>
    public static GoingBackPlan Finish(DbSession master, long mainWriter)
    {
        ArgumentNullException.ThrowIfNull(master);
        var plan = GoingBack.Read(master) ?? throw new DomainException("back.none", "This shop is not going back to QuavaRix Offline.");
        if (plan.MainWriter != mainWriter)
        {
            throw new DomainException("back.not_main", "Only the main counter the owner picked finishes going back to Offline.");
        }
        // A finished plan is returned as it is, so a repeated finish keeps the first finish time.
        if (plan.Finished)
        {
            return plan;
        }
        var status = Status(master);
        // Ready ignores the main counter's own drain, so only the changes of the other PCs hold the
        // main counter back.
        if (status is not null && !status.Ready)
        {
            throw new DomainException("back.not_ready", "Some PCs still have changes to send. The main counter leaves once they have.");
        }
        // The main counter's own drain is closed last, after every other PC is drained.
        WriterDrains.Finish(master, mainWriter);
        var finished = plan with { FinishedAt = LegacyDates.ToIso(master.Database.Clock.LocalNow) };
        Save(master, finished);
        return finished;
    }

    private static void Save(DbSession master, GoingBackPlan plan) => master.Execute(
        "INSERT INTO settings (key, value) VALUES (@key, @value) "
        + "ON CONFLICT (key) DO UPDATE SET value = excluded.value",
        new { key = PlanKey, value = GoingBack.Json(plan) });
}
