using QuavaRix.Core;
using QuavaRix.Counters;
using QuavaRix.Counters.Till;
using QuavaRix.Data;
using QuavaRix.Data.Remote;
using QuavaRix.Desktop.Startup;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.Services.Counters;

/// <summary>
/// A till's connection to its main counter (001's <see cref="TillClient"/>): made before the login, it
/// becomes this PC's database (<see cref="AppDatabase.OpenRemote"/>). A refusal or an unreachable main
/// counter comes back as the <see cref="TillProblem"/> the till window shows.
/// </summary>
public sealed class TillService(CounterDeviceStore devices, AppDatabase data, IMachineIdentity machine) : IAsyncDisposable
{
    private TillClient? _client;

    /// <summary>The connection once made; null before.</summary>
    public TillClient? Client => _client;

    /// <summary>The main counter said rows changed: the open page may reload.</summary>
    public event EventHandler? ShopChanged;

    /// <summary>The connection was lost (true) or is back (false).</summary>
    public event EventHandler<bool>? ConnectionChanged;

    /// <summary>This till's pairing as the update pieces and the connection need it; null when not paired.</summary>
    public static TillConnection? ConnectionOf(TillLink? link, IMachineIdentity machine) =>
        link is null ? null
            : new TillConnection(link.Host, link.Port, link.Fingerprint, link.Token, machine.GetMachineId(),
                Company.Version, V2Schema.CompatLevel);

    /// <summary>Connects to the main counter and opens the shop through it. Null when connected, else what stopped it.</summary>
    public async Task<TillProblem?> ConnectAsync(CancellationToken ct = default)
    {
        var link = devices.Load().Till;
        if (ConnectionOf(link, machine) is not { } connection)
            return new TillProblem("This till is not set up",
                "This PC has not been paired with a main counter. Set up this PC again.", CanRetry: false);

        // A connection kept from an earlier try is used again: it reconnects by itself.
        var client = _client ?? new TillClient(connection);
        TillSession session;
        try
        {
            session = await client.ConnectAsync(ct).ConfigureAwait(false);
        }
        catch (MainCounterRefusedException refused)
        {
            await Drop(client).ConfigureAwait(false);
            AppLog.Warn($"The main counter at {link!.Host} refused this till: {refused.Code}.");
            return await RefusalAsync(refused, link, ct).ConfigureAwait(false);
        }
        catch (MainCounterUnavailableException unavailable)
        {
            await Drop(client).ConfigureAwait(false);
            AppLog.Warn($"The main counter at {link!.Host} cannot be reached: {unavailable.Message}");
            return new TillProblem("Cannot reach the main counter",
                $"The main counter at {link.Host} is not answering. Check that it is on and QuavaRix is open on it, and that this PC is on the shop's network. Then try again.",
                CanRetry: true);
        }

        if (!ReferenceEquals(client, _client))
        {
            client.Changed += (_, _) => ShopChanged?.Invoke(this, EventArgs.Empty);
            client.Disconnected += (_, _) => ConnectionChanged?.Invoke(this, true);
            client.Reconnected += (_, _) => ConnectionChanged?.Invoke(this, false);
            _client = client;
            data.OpenRemote(client, new CounterIdentity(session.CounterId, session.Tag, session.Name));
        }
        AppLog.Info($"Till {session.Name} on the main counter at {link!.Host} ({session.ShopName}, QuavaRix {session.MainAppVersion}).");
        return null;
    }

    private async Task<TillProblem> RefusalAsync(MainCounterRefusedException refused, TillLink link, CancellationToken ct)
    {
        switch (refused.Code)
        {
            case LanErrors.UpdateThisPc:
                // The till follows the main counter's version: it asks which one that is.
                var hello = await TillPairing.HelloAsync(link.Host, link.Port, ct: ct).ConfigureAwait(false);
                return new TillProblem("Update this PC", refused.Message, CanRetry: true,
                    MainVersion: string.IsNullOrEmpty(hello?.AppVersion) ? null : hello!.AppVersion);
            case LanErrors.ShopOnCloud:
                return new TillProblem("The shop moved to QuavaRix Cloud", refused.Message, CanRetry: false, OnCloud: true);
            default:
                return new TillProblem("The main counter refused this till", refused.Message,
                    CanRetry: refused.Code is LanErrors.UpdateMainCounter or LanErrors.LicenceLocked or LanErrors.ShopMoving);
        }
    }

    private async Task Drop(TillClient client)
    {
        if (ReferenceEquals(client, _client)) return;
        await client.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_client is { } client)
        {
            _client = null;
            await client.DisposeAsync().ConfigureAwait(false);
        }
    }
}
