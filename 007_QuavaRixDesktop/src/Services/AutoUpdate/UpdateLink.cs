using QuavaRix.Desktop.Startup;
using QuavaRix.Update;
using QuavaRix.Update.Pipe;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.Services.AutoUpdate;

/// <summary>
/// The desktop's end of the QuavaRix updater's pipe. Tells the updater that the app is open, how busy it is and
/// when it was last used, reads what the updater is doing for the settings panel, lets the user check or install
/// now, and shows the talking head once per version when an update is ready.
///
/// The pipe is the whole contract: when the service is not running the calls fail and this says so plainly.
/// </summary>
public sealed partial class UpdateLink : ObservableObject, IUpdateStatusSource
{
    /// <summary>Idle past this, the nightly updater may close QuavaRix and put an update in.</summary>
    public static readonly TimeSpan NightQuiet = TimeSpan.FromMinutes(25);

    /// <summary>
    /// Shown when the updater gives no answer at all; CheckNowAsync and InstallNowAsync both return
    /// it for a null reply.
    /// </summary>
    public const string NotRunning =
        "Automatic updates are not running on this PC. Restart the PC; if this stays, contact Fenrelia support.";

    private readonly IUpdateServiceClient _client;
    private readonly UpdateLinkContext _context;
    /// <summary>
    /// Set after the first answer with Ok, so Started goes out true until the updater has
    /// acknowledged a hello, not just once.
    /// </summary>
    private bool _greeted;
    /// <summary>
    /// The version the ready note was last raised for; a different ready version raises it again.
    /// </summary>
    private string? _announced;
    /// <summary>
    /// Set only after the launcher accepted the hand-over; from then on BeatAsync and
    /// InstallNowAsync return without touching the pipe.
    /// </summary>
    private bool _closing;

    [ObservableProperty]
    private UpdateStatus? _status;

    [ObservableProperty]
    private bool _reachable;

    public UpdateLink(IUpdateServiceClient client, UpdateLinkContext context)
    {
        _client = client;
        _context = context;
    }

    /// <summary>
    /// Tell the updater what this instance is and where it stands. Everything in it is decided here, the caller
    /// knows nothing about roles, and a failure to read the licence proof still sends the rest.
    /// </summary>
    public async Task BeatAsync(CancellationToken cancellationToken = default)
    {
        // Not at all once this process has handed over to its launcher for an update.
        if (_closing)
        {
            return;
        }

        UpdateCredentials? credentials;
        try
        {
            credentials = await _context.Credentials();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged where diagnostics can see it; the hello goes out without the proof.
            QuavaRix.Desktop.Startup.AppLog.Warn("Update link: the licence proof could not be read: " + ex.Message);
            // A null proof still sends the hello; only cancellation is let through to the caller.
            credentials = null;
        }

        // Read before the hello so the updater judges on the same busy flag and last input that
        // went out with it.
        var busy = _context.Busy();
        var lastInput = _context.LastInput();
        var answer = await _client.HelloAsync(new AppHello
        {
            AppVersion = _context.AppVersion,
            Role = _context.Role(),
            Started = !_greeted,
            LastActivityUtc = lastInput,
            Busy = busy,
            Credentials = credentials,
        }, cancellationToken);

        // Applied even when the answer is null or not Ok, so Reachable and Status drop to false
        // and null on a failed call.
        Apply(answer);
        if (answer is not null && answer.Ok)
        {
            _greeted = true;
        }

        // Only when the updater asks for it and QuavaRix has been left idle does this process close for the update.
        if (answer is not null && answer.Ok && answer.CloseForUpdate && MayCloseAtNight())
        {
            AppLog.Info("Update link: QuavaRix was left idle at night; closing it for the update.");
            // MayCloseAtNight reads Busy and LastInput again, because the till may have been used
            // while the hello was in flight.
            await InstallNowAsync("night");
        }
    }

    /// <summary>Read what the updater is doing, for the settings panel's live progress.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
        => Apply(await _client.StatusAsync(cancellationToken));

    /// <summary>Look beyond the hour's refresh. Null on success, otherwise the reply to show the user.</summary>
    public async Task<string?> CheckNowAsync()
    {
        var answer = await _client.CheckNowAsync();
        Apply(answer);
        // Null reply gives NotRunning, an accepted check gives null, and a refusal without a
        // reason gives the fallback text.
        return answer is null ? NotRunning : answer.Accepted ? null : answer.Reason ?? "QuavaRix checked a moment ago.";
    }

    /// <summary>Ask the updater to install the waiting update now. Null on success, otherwise the reply to show the user.</summary>
    public async Task<string?> InstallNowAsync(string by)
    {
        // Once this process has handed over, an update already being handed over must not be handed over twice.
        if (_closing)
        {
            return null;
        }

        var answer = await _client.InstallNowAsync(by);
        Apply(answer);
        if (answer is null)
        {
            return NotRunning;
        }

        // Ok and Accepted must both be true; a reply that is Ok but not accepted reports its
        // reason, then its error, then the fallback.
        if (answer is not { Ok: true, Accepted: true })
        {
            return answer.Reason ?? answer.Error ?? "The update cannot be installed now.";
        }

        // The updater runs the installer after this process exits, so hand over to the launcher first.
        if (!_context.Closer.CloseForUpdate())
        {
            // _closing stays false here, so a later beat or install can try the hand-over again.
            return "QuavaRix could not hand over to its launcher (it is not running from an installed copy). Close QuavaRix to install the update.";
        }

        // Once this process has handed over it never hellos or asks the updater anything again.
        _closing = true;
        AppLog.Info("Update link: QuavaRix closes for the update (" + by + ").");
        return null;
    }

    private bool MayCloseAtNight()
    {
        if (_context.Busy())
        {
            return false;
        }

        // Without an activity clock there is nothing to wait for.
        var last = _context.LastInput();
        // No recorded input counts as idle. With NightQuiet at 25 minutes, input 30 minutes ago
        // passes and input 10 minutes ago does not.
        return last is not { } marked || _context.Now() - marked >= NightQuiet;
    }

    /// <summary>
    /// Mirror the updater's answer onto the shell and raise the talking head when an update is ready. The same note
    /// keeps arriving on every refresh while the update waits, so it speaks once per version only.
    /// </summary>
    private void Apply(PipeResponse? answer)
    {
        // Reachable means an answer that says Ok, not merely any answer.
        Reachable = answer is { Ok: true };
        Status = answer?.Status;

        var ready = Status?.Available;
        // Compared against the last version announced, not just the last reply, so the refresh
        // every few seconds stays quiet.
        if (ready is { State: "ready" } && ready.Version != _announced)
        {
            _announced = ready.Version;
            // The role comes from the updater's status, not from this process, so the note matches
            // what the updater will do.
            _context.Notify(ReadyNote(ready, Status!.Role), "Update ready");
        }
    }

    /// <summary>What the talking head says when an update is ready and waiting.</summary>
    public static string ReadyNote(AvailableUpdate ready, string role)
        => role == "till"
            ? $"QuavaRix {ready.Version} is ready: this till installs it to match the main counter."
            : $"QuavaRix {ready.Version} is ready. It installs by itself when QuavaRix is closed, or tonight if it is left open.";
}
