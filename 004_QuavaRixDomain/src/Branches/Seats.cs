using System.Globalization;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;

namespace QuavaRix.Domain.Branches;

/// <summary>The shop's PC seats: listing them, signing a PC in, freeing and moving a seat.</summary>
public static class Seats
{
    /// <summary>The stable <see cref="DomainException"/> code for a signing in turned away for lack of a seat.</summary>
    public const string FullCode = "seat.full";

    /// <summary>Every PC that is or was a seat of this shop, in number order.</summary>
    public static IReadOnlyList<SeatInfo> All(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A database without the writers table has no seats yet, and the list is empty.
        if (!session.TableExists("v2_writers")) return [];
        var drains = WriterDrains.All(session).ToDictionary(d => d.Writer);
        var branches = BranchStore.All(session).ToDictionary(b => b.Id, b => b.Name);
        return session.Query("SELECT * FROM v2_writers WHERE kind = 'pc' ORDER BY writer").Select(r =>
        {
            var writer = r.Long("writer");
            // A writer stored with no branch is listed at branch 1.
            var branch = r.NullableLong("branch_id") ?? 1L;
            drains.TryGetValue(writer, out var drain);
            // A branch missing from the store is still listed, as "Branch" and its number.
            return new SeatInfo(writer, branch, branches.GetValueOrDefault(branch) ?? $"Branch {branch}", r.Text("label"),
                r.Text("device_id"), r.Text("machine_id"), r.Text("install_id"), r.Text("invoice_prefix"), r.Text("drawer_name"),
                r.Text("created_at"), r.Text("retired_at"), drain?.Reason, drain?.MovedTo, drain?.DrainedAt);
        }).ToList();
    }

    /// <summary>The seat the one PC holds, or <c>null</c>.</summary>
    public static SeatInfo? Find(DbSession session, long writer) => All(session).FirstOrDefault(s => s.Writer == writer);

    /// <summary>A PC signed in: the seat its machine already held, a seat for a brand new one, or a refusal when the plan is full.</summary>
    /// <param name="request">What the PC asked to call itself and the disk it sits on.</param>
    /// <exception cref="DomainException"><c>seat.device_missing</c> when the PC named no device or machine.</exception>
    /// <exception cref="DomainException"><c>seat.full</c> when every seat the plan allows is already taken.</exception>
    /// <exception cref="DomainException"><c>branch.closed</c> when the PC names a closed branch for its first seat.</exception>
    /// <exception cref="Data.Branches.UnknownBranchException">The named branch does not exist and a seat was being taken.</exception>
    /// <exception cref="DomainException"><c>plan.limit_reached</c> when the plan does not cover the PC's branch.</exception>
    public static SeatInfo Reserve(DbSession session, SeatRequest request)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.DeviceId) || string.IsNullOrWhiteSpace(request.MachineId))
            throw new DomainException("seat.device_missing", "The PC's device and machine are needed for a seat.");
        var registry = WriterRegistry.Read(session);
        // The machine's own seat is its again, whatever the shop's count now says.
        var returning = All(session).FirstOrDefault(s => s.Seated && string.Equals(s.MachineId, request.MachineId, StringComparison.Ordinal));
        if (returning is not null)
        {
            var existing = registry.Find(returning.Writer);
            // The returning PC may report a new device; an empty label keeps the name it already
            // had.
            WriterRegistry.Register(session, existing with { DeviceId = request.DeviceId, Label = Label(request.Label, existing.Label) });
            WriterRegistry.SetDevice(session, returning.Writer, machineId: request.MachineId, installId: request.InstallId);
            return Find(session, returning.Writer)!;
        }
        // The branch is checked before the plan count, so a closed or uncovered branch is reported
        // as such and not as a full plan.
        var branch = OpenBranch(session, request.Branch);
        // A returning machine is found before this check, so it gets its seat back even when the
        // plan is full; only a brand new PC can be turned away as seat.full.
        try { Entitlements.AssertCanAddPc(session); }
        catch (DomainException e) when (e.Code == "plan.limit_reached") { throw new DomainException(FullCode, e.Message); }
        // Numbers start at 2 and follow the highest writer ever registered, retired ones included,
        // so a freed number is never handed out again: with writers 2, 3 and 5 the next PC gets 6.
        var number = registry.All.Count == 0 ? 2L : Math.Max(registry.All.Max(w => w.Writer) + 1L, 2L);
        WriterBlocks.Check(number);
        // A prefix another writer already carries is not offered twice.
        var prefix = request.InvoicePrefix?.Trim();
        // A prefix matching another writer's, ignoring case and outer spaces, is dropped and the
        // PC falls back to the branch series.
        var chosen = prefix is not null && prefix.Length > 0
            && !registry.All.Any(w => string.Equals(w.InvoicePrefix?.Trim(), prefix, StringComparison.OrdinalIgnoreCase)) ? prefix : null;
        var label = Label(request.Label, null) ?? "PC " + number.ToString(CultureInfo.InvariantCulture);
        WriterRegistry.Register(session, new WriterInfo(number, "pc", branch.Id, request.DeviceId,
            label, chosen ?? SeriesOf(registry, branch, number), Label(request.DrawerName, null) ?? label, null));
        WriterRegistry.SetDevice(session, number, machineId: request.MachineId, installId: request.InstallId);
        return Find(session, number)!;
    }

    /// <summary>A PC leaves the shop for good: its seat is retired and its strays start being taken off it.</summary>
    /// <returns>The seat afterwards, retired.</returns>
    public static SeatInfo Free(DbSession session, long writer)
    {
        ArgumentNullException.ThrowIfNull(session);
        var seat = Find(session, writer) ?? throw new DomainException("seat.unknown", "This PC has no seat in the shop.");
        // Freeing an already retired seat changes nothing and returns it as it is, so a repeated
        // free does not start a second drain.
        if (!seat.Seated) return seat;
        var registry = WriterRegistry.Read(session);
        WriterRegistry.Register(session, registry.Find(writer) with { RetiredAt = LegacyDates.ToIso(session.Database.Clock.LocalNow) });
        WriterDrains.Start(session, writer, "freed", null);
        return Find(session, writer)!;
    }

    /// <summary>A PC sells from another branch: its old number is retired, its strays start being taken off it, and it gets a new number at the named branch.</summary>
    /// <returns>The new seat, at the named branch.</returns>
    /// <exception cref="DomainException"><c>seat.unknown</c> when the PC has no seat, <c>seat.not_seated</c> when it has already left.</exception>
    /// <exception cref="DomainException"><c>seat.same_branch</c> when it already sits at the named branch.</exception>
    /// <exception cref="Data.Branches.UnknownBranchException">The named branch does not exist.</exception>
    /// <exception cref="DomainException"><c>branch.closed</c> when the named branch is closed.</exception>
    /// <exception cref="DomainException"><c>plan.limit_reached</c> when the plan does not cover that branch.</exception>
    public static SeatInfo Move(DbSession session, long writer, long branch)
    {
        ArgumentNullException.ThrowIfNull(session);
        var seat = Find(session, writer) ?? throw new DomainException("seat.unknown", "This PC has no seat in the shop.");
        if (!seat.Seated) throw new DomainException("seat.not_seated", "This PC no longer has a seat: sign it in to the shop again first.");
        if (seat.Branch == branch) throw new DomainException("seat.same_branch", $"This PC is already in {seat.BranchName}.");
        var branchInfo = OpenBranch(session, branch);
        var registry = WriterRegistry.Read(session);
        var moving = registry.Find(writer);
        // The new number is taken from the registry read before the old seat is retired, so it
        // follows every writer ever registered and can never be the moving PC's own.
        var newNumber = registry.All.Max(w => w.Writer) + 1L;
        WriterBlocks.Check(newNumber);
        // The old number is retired and its drain started before the new writer is registered, so
        // the drain already names the number its strays go to.
        WriterRegistry.Register(session, moving with { RetiredAt = LegacyDates.ToIso(session.Database.Clock.LocalNow) });
        WriterDrains.Start(session, writer, "moved", newNumber);
        WriterRegistry.Register(session, new WriterInfo(newNumber, "pc", branchInfo.Id, moving.DeviceId,
            moving.Label, SeriesOf(registry, branchInfo, newNumber), moving.DrawerName ?? moving.Label, null));
        // The new seat keeps the machine and install of the old one, so that machine signing in
        // later comes back to the new number and not the retired one.
        WriterRegistry.SetDevice(session, newNumber, machineId: seat.MachineId, installId: seat.InstallId);
        return Find(session, newNumber)!;
    }

    /// <summary>Every stray of a seat that was freed or moved away has been taken off it: the hand-off finished.</summary>
    /// <returns>The seat afterwards.</returns>
    /// <exception cref="DomainException"><c>seat.unknown</c> when the PC has no seat, <c>seat.not_retired</c> when it has still got it.</exception>
    public static SeatInfo Drained(DbSession session, long writer)
    {
        ArgumentNullException.ThrowIfNull(session);
        var seat = Find(session, writer) ?? throw new DomainException("seat.unknown", "This PC has no seat in the shop.");
        // Only a retired seat can finish its hand-off; a seated PC has nothing being taken off it.
        if (seat.Seated) throw new DomainException("seat.not_retired", "This PC still has its seat: there is nothing to finish.");
        WriterDrains.Finish(session, writer);
        return Find(session, writer)!;
    }

    private static BranchInfo OpenBranch(DbSession session, long branch)
    {
        var info = BranchStore.Find(session, branch) ?? throw new UnknownBranchException(branch);
        if (!info.IsActive) throw new DomainException("branch.closed", $"{info.Name} is closed. Choose an open branch.");
        if (!Entitlements.BranchWithinPlan(session, branch))
            throw new DomainException("plan.limit_reached", Entitlements.BranchLimitText(Entitlements.Limits(session).Branches));
        return info;
    }

    /// <summary>The branch's code and number; with a "P" behind it when another writer already carries that.</summary>
    private static string SeriesOf(WriterRegistry registry, QuavaRix.Data.Branches.BranchInfo branch, long number)
    {
        // A branch with no code uses "B" and its id, as in "B3".
        var code = string.IsNullOrWhiteSpace(branch.Code) ? "B" + branch.Id.ToString(CultureInfo.InvariantCulture) : branch.Code.Trim().ToUpperInvariant();
        var head = code + "-" + number.ToString(CultureInfo.InvariantCulture);
        // With branch code "DT" and number 7 the series is "DT-7"; when another writer already
        // carries "DT-7" it becomes "DT-7P".
        return registry.All.Any(w => string.Equals(w.InvoicePrefix?.Trim(), head, StringComparison.OrdinalIgnoreCase)) ? head + "P" : head;
    }

    private static string? Label(string? asked, string? fallback)
    {
        var trimmed = asked?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return fallback;
        // Names are trimmed and cut to 60 characters; a blank name falls back.
        return trimmed.Length <= 60 ? trimmed : trimmed[..60];
    }
}
