using System.Net.Http.Headers;
using System.Text.Json;
using QuavaRix.Data;
using QuavaRix.Data.Replication;

namespace QuavaRix.Sync;

/// <summary>What one counter looks like on QuavaRix Cloud mid-going-back.</summary>
/// <param name="Writer">The counter, stamped on the cloud.</param>
/// <param name="Branch">Its branch.</param>
/// <param name="Label">Just for the screen.</param>
/// <param name="Role">"main" for the MAIN counter.</param>
/// <param name="Drained">Its last changes are on the cloud.</param>
public sealed record GoingBackPcView(long Writer, long Branch, string? Label, string Role, bool Drained);

/// <summary>What QuavaRix Cloud says about a going back.</summary>
/// <param name="MainWriter">The MAIN counter the owner picked.</param>
/// <param name="Branch">The shop's branch.</param>
/// <param name="Ready">Every other counter has sent its last changes.</param>
/// <param name="Finished">The service is back offline.</param>
/// <param name="Head">The newest change on the cloud; 0 when not given.</param>
/// <param name="Pcs">The shop's counters.</param>
public sealed record GoingBackState(
    long MainWriter,
    long Branch,
    bool Ready,
    bool Finished,
    long Head,
    IReadOnlyList<GoingBackPcView> Pcs);

/// <summary>The outcome of going back on one PC.</summary>
/// <param name="Done">The shop is back on its own offline software.</param>
/// <param name="Message">What the owner should see.</param>
/// <param name="State">Where the service says things stand, when it could be reached.</param>
/// <param name="Error">When the service could not be reached.</param>
public sealed record GoingBackOutcome(bool Done, string Message, GoingBackState? State, ApiError? Error = null);

/// <summary>Going back on the MAIN counter: QuavaRix Cloud waits for every other counter's last
/// changes to arrive before it lets go.</summary>
public sealed class ShopGoingBack
{
    private readonly AgroDatabase _db;
    private readonly ICloudBackApi _cloud;
    private readonly IGoingBackHost _host;

    /// <summary>Ties the pieces together.</summary>
    /// <param name="db">The PC's database.</param>
    /// <param name="cloud">QuavaRix Cloud.</param>
    /// <param name="host">What sends this PC's changes.</param>
    public ShopGoingBack(AgroDatabase db, ICloudBackApi cloud, IGoingBackHost host)
    {
        _db = db;
        _cloud = cloud;
        _host = host;
    }

    /// <summary>Starts the going back from any counter, naming the MAIN counter the owner picked.</summary>
    /// <param name="credential">This device's.</param>
    /// <param name="password">The owner's password.</param>
    /// <param name="mainWriter">The MAIN counter the owner picked.</param>
    /// <param name="branch">The shop's branch.</param>
    /// <param name="ct">Cancels the wait.</param>
    public Task<CloudSeatResult<GoingBackState>> StartAsync(DeviceCredential credential, string password,
        long mainWriter, long branch, CancellationToken ct = default) =>
        _cloud.StartAsync(credential, password, mainWriter, branch, ct);

    /// <summary>Settles the going back from the picked MAIN counter: its own last changes first, then
    /// the goodbye. QuavaRix Cloud holds the goodbye until every other counter's changes are there.</summary>
    /// <param name="credential">This device's.</param>
    /// <param name="ct">Cancels the wait.</param>
    public async Task<GoingBackOutcome> FinishOnMainAsync(DeviceCredential credential, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credential);
        GoingBackPlan? plan = _db.Read(GoingBack.Read);
        if (_db.Read(GoingBack.Left))
        {
            // Already told QuavaRix Cloud goodbye: settling on the cloud is all that is left.
            return await FinishedAsync(credential, plan, null, ct).ConfigureAwait(false);
        }
        // Not yet the picked MAIN counter here, or no plan stored yet: one sync round runs before
        // giving up, so a pick made on another counter can still arrive.
        if (plan is null || _db.Read(GoingBack.RoleHere) != GoingBackRole.Main)
        {
            // The pick may land with the next round.
            await _host.SyncRoundAsync(ct).ConfigureAwait(false);
            plan = _db.Read(GoingBack.Read);
            if (plan is null || _db.Read(GoingBack.RoleHere) != GoingBackRole.Main)
            {
                return new GoingBackOutcome(false,
                    "This PC is not the main counter the owner picked for going back to Offline.", null);
            }
        }

        // The other counters' last changes must be on the cloud first, or the goodbye would
        // silence them.
        CloudSeatResult<GoingBackState> status = await _cloud.StatusAsync(credential, ct).ConfigureAwait(false);
        // When the status cannot be read, the outcome carries the service's own error and no
        // state.
        if (!status.Ok)
        {
            return new GoingBackOutcome(false, status.Error!.Message, null, status.Error);
        }
        // Not ready means at least one other counter has not sent its last changes; the goodbye is
        // held back, so nothing is stored and the call can simply be repeated.
        if (!status.Value!.Ready)
        {
            // A counter with no label is shown by its writer number, as "PC 42" for writer 42.
            List<string> waiting = status.Value.Pcs
                .Where(p => p.Role != "main" && !p.Drained)
                .Select(p => p.Label ?? $"PC {p.Writer}")
                .ToList();
            return new GoingBackOutcome(false,
                "Waiting for these PCs to send their last changes: " + string.Join(", ", waiting)
                    + ". Turn them on with the internet; this PC goes on by itself.",
                status.Value);
        }

        // This round sends this PC's own last changes and takes down what the others sent, so the
        // check below sees the state after it.
        await _host.SyncRoundAsync(ct).ConfigureAwait(false);
        (long heard, bool drained) = _db.Read(s => (TwoWayState.FeedCursor(s), PcSeat.Drained(s)));
        // The cursor must reach the cloud's head: with head 120 and cursor 118, two changes are
        // still to come down. A head of 0 never holds this back, so only the seat's drained flag
        // counts then.
        if (heard < status.Value.Head || !drained)
        {
            return new GoingBackOutcome(false,
                "This PC is still taking the shop's last changes from the cloud. It goes on by itself.",
                status.Value);
        }

        // The goodbye is stored locally before the cloud is told. If the finish call then fails,
        // the next call takes the early branch and retries only the finish.
        GoingBack.LeaveCloud(_db, plan);
        return await FinishedAsync(credential, plan, status.Value, ct).ConfigureAwait(false);
    }

    private async Task<GoingBackOutcome> FinishedAsync(DeviceCredential credential, GoingBackPlan? plan,
        GoingBackState? state, CancellationToken ct)
    {
        // Both callers reach this only with a stored plan; the early branch relies on a plan being
        // kept once the goodbye is stored.
        long mainWriter = plan!.MainWriter;
        CloudSeatResult<GoingBackState> finished = await _cloud.FinishAsync(credential, mainWriter, ct).ConfigureAwait(false);
        // A failed finish still leaves this PC as the main counter locally; the licence and the
        // handover wait for a finish that succeeds.
        if (!finished.Ok)
        {
            return new GoingBackOutcome(false,
                "This PC is the shop's Offline main counter now. QuavaRix Cloud will be told when it can be reached.",
                state, finished.Error);
        }
        // The licence is taken from the move record's "offline_key" entry and may be missing, in
        // which case the default value is passed on.
        await _host.OfflineLicenceAsync(MoveRecord.Read(_db).GetValueOrDefault("offline_key"), ct).ConfigureAwait(false);
        // Runs only after the service has confirmed the finish and the licence step has returned.
        _host.BecameMainCounter(plan);
        return new GoingBackOutcome(true,
            "This shop runs on QuavaRix Offline again. This PC is its main counter; pair the other PCs of this branch as tills.",
            finished.Value);
    }
}
