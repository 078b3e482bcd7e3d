using System.Data.Common;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Startup;
using QuavaRix.Sync;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// Turns this counter's own synchronisation on from the subscription it is signed in
/// on — the one way that may change the setting without the shop's own decision.
/// </summary>
/// <remarks>
/// It acts on the plan's word (<see cref="CloudPlanState"/>), never on a till, and only
/// while the sync engine is running and the cloud accepts this PC's own copy of the shop.
/// </remarks>
public sealed class CloudSyncAutoSwitch
{
    private readonly CloudSync _sync;
    private readonly AppDatabase _data;
    // Null where the container provides no counter store.
    private readonly CounterDeviceStore? _devices;
    private readonly Func<CancellationToken, Task<CloudCopyCheck>>? _checkCloudCopy;

    /// <summary>Serialises concurrent calls — see <see cref="ApplyAsync"/>.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="checkCloudCopy">
    /// Asks the cloud whether this PC's own copy of the shop may be synchronised. A null
    /// function holds nothing back.
    /// </param>
    public CloudSyncAutoSwitch(CloudSync sync, AppDatabase data, CounterDeviceStore? devices,
        Func<CancellationToken, Task<CloudCopyCheck>>? checkCloudCopy)
    {
        _sync = sync;
        _data = data;
        _devices = devices;
        _checkCloudCopy = checkCloudCopy;
    }

    /// <summary>
    /// Apply one plan decision. Answers true only when THIS call turned it
    /// on — not when it was already on, and not when a check refused.
    /// </summary>
    /// <remarks>
    /// A call made while another one is still running gives way at once and answers false.
    /// </remarks>
    public async Task<bool> ApplyAsync(CloudPlanState plan, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Cheap checks first, before taking the gate. Example: a till, by the database flag or by
        // the counter store role, is never switched on by the plan.
        if (!plan.Known || !plan.CloudAllowed || !_data.IsOpen || _data.IsTill
            || _devices?.Load().Role == CounterRole.Till || !_sync.IsStarted)
        {
            return false;
        }

        // A zero timeout: a call made while another one is running answers false at once and does
        // not queue.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            // Checked again inside the gate, so a call that waited for the cloud-copy check cannot
            // turn sync on twice.
            if (!_sync.MayTurnOnForPlan())
            {
                return false;
            }

            // Two counters over one copy of the shop is refused before this setting
            // is switched on.
            if (_checkCloudCopy is not null)
            {
                // This check goes to the cloud and may be slow, which is why it runs only after
                // the cheaper local checks.
                var ownCopy = await _checkCloudCopy(ct).ConfigureAwait(false);
                if (ownCopy.Verdict != CloudCopyVerdict.Allowed)
                {
                    AppLog.Info($"Cloud Sync: the plan allows QuavaRix Cloud, but it was not turned on by itself ({ownCopy.Verdict}).");
                    return false;
                }
            }

            var changed = _sync.TurnOnForPlan();
            if (changed)
            {
                AppLog.Info("Cloud Sync: turned on by itself on the main counter, as this shop's plan includes QuavaRix Cloud.");
            }

            return changed;
        }
        catch (Exception ex) when (ex is DbException or InvalidOperationException)
        {
            AppLog.Error("Cloud Sync: turning on for the plan", ex);
            return false;
        }
        finally
        {
            _gate.Release();
        }
    }
}
