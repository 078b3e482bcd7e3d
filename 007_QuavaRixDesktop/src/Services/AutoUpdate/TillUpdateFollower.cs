using System.Text.Json;
using QuavaRix.Counters.Till;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Startup;
using QuavaRix.Licensing;
using QuavaRix.Update;
using QuavaRix.Update.Pipe;
using QuavaRix.Update.Signing;

namespace QuavaRix.Desktop.Services.AutoUpdate;

/// <summary>
/// A till follows its main counter's version without the internet: the release the main counter
/// installed is fetched over the LAN (001's <see cref="TillUpdateFetch"/>) and handed to this PC's
/// updater ("stage-from-main"), which checks its signature and installs it once QuavaRix closes.
/// </summary>
public sealed class TillUpdateFollower(
    IUpdateServiceClient client,
    IAppCloser closer,
    Func<TillConnection?> link,
    string folder)
{
    /// <summary>This till's pairing, read when the follow starts.</summary>
    public static Func<TillConnection?> LinkOf(CounterDeviceStore devices, IMachineIdentity machine) =>
        () => TillService.ConnectionOf(devices.Load().Till, machine);

    /// <summary>Fetches and stages the main counter's version, reporting each stage. The last message, or null
    /// when QuavaRix is closing for the update.</summary>
    public async Task<string?> FollowAsync(string mainVersion, IProgress<string> progress, CancellationToken ct = default)
    {
        if (link() is not { } connection)
            return "This till is not paired with a main counter.";
        if (client is not UpdatePipeClient pipe)
            return "Automatic updates are not running on this PC.";

        FetchedUpdate fetched;
        try
        {
            progress.Report($"Getting QuavaRix {mainVersion} from the main counter…");
            fetched = await TillUpdateFetch.FetchAsync(connection, mainVersion, folder,
                new Progress<(long Received, long Total)>(p =>
                    progress.Report($"Getting QuavaRix {mainVersion} from the main counter: {p.Received * 100 / Math.Max(1, p.Total)}%")),
                ct: ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            AppLog.Warn($"Following the main counter to {mainVersion}: " + e.Message);
            return $"QuavaRix {mainVersion} could not be copied from the main counter ({e.Message}). Update this PC from the internet, or try again.";
        }

        SignedRelease? release;
        try { release = JsonSerializer.Deserialize(fetched.SignedReleaseJson, UpdateJson.Default.SignedRelease); }
        catch (JsonException) { release = null; }
        if (release is null)
            return "The main counter's update description could not be read. Nothing was installed.";

        progress.Report($"Handing QuavaRix {fetched.Version} to the updater…");
        var answer = await pipe.SendAsync(new PipeRequest
        {
            Op = "stage-from-main",
            Stage = new StageFromMainRequest { Release = release, Path = fetched.Path, Notes = fetched.Notes },
        }, ct, TimeSpan.FromSeconds(30)).ConfigureAwait(false);

        if (answer is null) return UpdateLink.NotRunning;
        if (answer is not { Ok: true, Accepted: true })
            return answer.Reason ?? answer.Error ?? "The updater did not take the main counter's update.";
        if (answer.CloseForUpdate && closer.CloseForUpdate())
        {
            AppLog.Info($"Till: QuavaRix closes to install {fetched.Version} from the main counter.");
            return null;
        }
        return $"QuavaRix {fetched.Version} is ready. Close QuavaRix to install it.";
    }
}
