using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Startup;
using QuavaRix.Licensing;
using QuavaRix.Sync;

using QuavaRix.Desktop.ViewModels;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// The app's side of the going-back machine: the choice it offers, the call to the server,
/// and the local changes at each phase — run a sync round, activate the offline licence again,
/// and become the main till. Every rule of the change (the plan, the progress) lives in
/// QuavaRix.Sync (ShopGoingBack); this holds none of them.
/// </summary>
public sealed class GoingBackFlow(
    AppDatabase data, CloudSync sync, LicenceGate gate, ILicenceStore licences, IDeviceCredentialStore credentials,
    MainCounterService counters, CounterDeviceStore devices) : IGoingBack
{
    private AppDatabase Data => data;
    private CloudSync Sync => sync;
    private LicenceGate Gate => gate;
    private ILicenceStore Licences => licences;
    private MainCounterService Counters => counters;
    private CounterDeviceStore Devices => devices;

    public GoingBackChoice Choice() => data.Database.Read(s =>
    {
        string shopName = s.Scalar("SELECT value FROM settings WHERE key = 'shop_name'") as string ?? "This shop";
        if (!TwoWayState.IsOn(s) || WriterBlocks.Writer(s) is not { } me)
        {
            // Without two-way sync on or a writer id for this PC there is nothing to go back from;
            // -1 and branch 1 are placeholders the caller is given alongside the refusal message.
            return new GoingBackChoice(shopName, -1, 1, [], "This shop does not run on QuavaRix Cloud.");
        }

        WriterRegistry registry = WriterRegistry.Read(s);
        // A writer missing from the registry, or with no branch, falls back to branch 1 as its
        // home.
        long home = registry.Find(me)?.Branch ?? 1;
        // Only active branches are offered, each with its count of PCs (kind "pc") that are not
        // retired, so retired tills and other kinds do not count towards a branch.
        var branches = QuavaRix.Data.Branches.BranchStore.All(s).Where(b => b.IsActive)
            .Select(b => new GoingBackBranch(b.Id, b.Code, b.Name,
                registry.All.Count(w => w.Kind == "pc" && !w.Retired && w.Branch == b.Id)))
            .ToList();
        return new GoingBackChoice(shopName, me, home, branches, null);
    });

    public Task<CloudSeatResult<GoingBackState>> StartAsync(
        string password, long branch, CancellationToken ct = default)
    {
        // Without a stored device credential the server cannot be asked, so the refusal is
        // returned as an API error with no call made.
        DeviceCredential? credential = credentials.Load();
        if (credential is null)
        {
            return Task.FromResult(new CloudSeatResult<GoingBackState>(null, new QuavaRix.Sync.ApiError(
                "seat.unknown", "This PC has no seat in the shop on QuavaRix Cloud.", null, null), null));
        }

        // A PC with no writer id starts as writer 0.
        long me = data.Database.Read(s => WriterBlocks.Writer(s)) ?? 0;
        return Going().StartAsync(credential, password, me, branch, ct);
    }

    public async Task<GoingBackOutcome> StepAsync(CancellationToken ct = default)
    {
        DeviceCredential? credential = credentials.Load();
        return credential is null
            ? new GoingBackOutcome(false,
                "This PC has no seat in the shop on QuavaRix Cloud.", null, null)
            : await Going().FinishOnMainAsync(credential, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Built fresh on every call, so it holds no state between StartAsync and StepAsync beyond what
    /// the database and server keep.
    /// </summary>
    private ShopGoingBack Going() => new(data.Database, new CloudBackClient(sync.Api()), new Host(this));

    /// <summary>
    /// The local changes at each phase: run a sync round, activate the offline licence again,
    /// and turn this PC into the main till with sync off.
    /// </summary>
    private sealed class Host(GoingBackFlow flow) : IGoingBackHost
    {
        public async Task SyncRoundAsync(CancellationToken ct)
        {
            // SyncNow only starts a round; the fixed five-second wait gives it time to run before
            // the next phase, and cancellation ends the wait early.
            flow.Sync.SyncNow();
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        }

        public async Task<string?> OfflineLicenceAsync(string? offlineKey, CancellationToken ct)
        {
            // A null or empty key means there is no offline licence to restore, and null tells the
            // caller so.
            if (offlineKey is not { Length: > 0 })
            {
                return null;
            }

            string shopName = flow.Data.Database.Read(s =>
                s.Scalar("SELECT value FROM settings WHERE key = 'shop_name'")) as string ?? string.Empty;
            // A failed activation is only logged; the key is still returned, so going back carries
            // on and activation can be retried later.
            ActivationResult r = await flow.Gate.ActivateAsync(offlineKey, shopName, ct).ConfigureAwait(false);
            AppLog.Info($"Going back to QuavaRix Offline: the lifetime licence " +
                        $"{(r.IsSuccess ? "is active again" : "could not be activated now: " + r.Message)}.");
            return offlineKey;
        }

        public void BecameMainCounter(GoingBackPlan plan)
        {
            // A helper till is the main till's sync and its notice in this PC's Settings; the main till is neither.
            flow.Counters?.SetCloudNotice(false);
            // Sync is switched off before the role becomes Main.
            flow.Sync.SetEnabled(false, false);
            flow.Devices?.Update(d => d with { Role = CounterRole.Main });
            // Branches are reloaded so the in-memory list matches the database after the role
            // change.
            flow.Data.Branches.Load(flow.Data.Database);
        }
    }
}
