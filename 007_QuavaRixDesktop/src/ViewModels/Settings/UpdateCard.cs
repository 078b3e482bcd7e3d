using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.AutoUpdate;
using QuavaRix.Update.Pipe;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// "Automatic updates" on Manage → Settings. Everything it shows is the <see cref="UpdateStatus"/>
/// the background update worker reports: what is installed, when it last checked, and what is
/// downloaded and ready. Where the worker cannot be reached, the card says so.
///
/// "Install now" needs an administrator; without one it does nothing. A plain check needs no
/// administrator.
/// </summary>
public sealed partial class UpdateCard : ObservableObject
{
    private readonly AppServices? _app;
    private readonly IUpdateStatusSource? _source;
    private readonly Func<bool> _isAdmin;
    private readonly Func<DateTimeOffset> _now;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanInstallNow)), NotifyCanExecuteChangedFor(nameof(InstallNowCommand))]
    private bool _installing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheckNow)), NotifyCanExecuteChangedFor(nameof(CheckNowCommand))]
    private bool _checking;

    public UpdateCard(
        AppServices? app,
        IUpdateStatusSource source,
        Func<bool> isAdmin,
        Func<DateTimeOffset>? now = null)
    {
        _app = app;
        _source = source;
        _isAdmin = isAdmin;
        _now = now ?? (() => DateTimeOffset.Now);
        if (_source is not null)
        {
            _source.PropertyChanged += (_, _) => Changed();
        }
    }

    private UpdateStatus? Status => _source?.Status;

    private AvailableUpdate? Available => Status?.Available;

    /// <summary>The version installed right now.</summary>
    public string Version => "v" + (Status?.InstalledVersion ?? Company.Version);

    /// <summary>
    /// Without a reachable worker and a status the card shows Message and Detail instead of update
    /// details.
    /// </summary>
    public bool IsAutomatic => _source is { Reachable: true } && Status is not null;

    public bool IsNotAutomatic => !IsAutomatic;

    public string AutomaticText => "Automatic updates: on";

    public string LastCheckText
    {
        get
        {
            if (Status?.LastCheckOk is { } ok)
            {
                return "Last checked " + When(ok);
            }
            if (Status?.LastCheck is { } tried)
            {
                return "Tried to check " + When(tried);
            }
            return "Not checked yet";
        }
    }

    public bool HasAvailable => IsAutomatic && Available is not null;

    public bool IsDownloading => Available?.State == "downloading";

    /// <summary>
    /// The order of the arms matters: "installing" wins over any state, and a download with no
    /// known size shows no percentage. The percentage is capped at 99 so it never reads 100% before
    /// the worker reports the update ready; for example 5 of 5 MB received still reads 99%.
    /// </summary>
    public string AvailableTitle => Available switch
    {
        null => string.Empty,
        { State: "installing" } a => $"Installing QuavaRix {a.Version}…",
        { State: "downloading", Size: > 0 } a =>
            $"Downloading QuavaRix {a.Version}… " +
            $"{Math.Min(99, a.Received * 100 / a.Size)}% of " +
            $"{a.Size / 1048576d:0} MB",
        { State: "downloading" } a => $"Downloading QuavaRix {a.Version}…",
        var a => $"QuavaRix {a.Version} is downloaded and ready",
    };

    /// <summary>
    /// The first matching arm wins, so an install in progress beats the main-counter note, which
    /// beats a requested install, then downloading, then a required update.
    /// </summary>
    public string WhenText => Available switch
    {
        null => string.Empty,
        { State: "installing" } => "QuavaRix opens again by itself when it has finished.",
        { Source: "main-counter" } => "This till installs it at once to match the main counter.",
        { InstallWhen: "requested" } => "It installs as soon as QuavaRix has closed.",
        { State: "downloading" } => "It downloads in the background, slowly while you bill. Nothing changes until it is installed.",
        { Mandatory: true } => "Required update: it installs when QuavaRix is closed, or before QuavaRix opens next time. It never closes QuavaRix while you bill.",
        _ => "It installs by itself when QuavaRix is closed, or tonight (1 to 5 AM) if QuavaRix is left open. It never closes QuavaRix while you bill.",
    };

    public bool IsMandatory => Available?.Mandatory ?? false;

    public string Notes => Available?.Notes ?? string.Empty;

    public bool HasNotes => HasAvailable && Notes.Length > 0;

    /// <summary>Why nothing is happening, in the worker's own words; null when there is no problem.</summary>
    public string? Problem => IsAutomatic ? Status?.Problem : null;

    public bool HasProblem => !string.IsNullOrWhiteSpace(Problem);

    /// <summary>
    /// Only an update that is ready, while the operator is an administrator of this till, and
    /// not while the install is already being handed over.
    /// </summary>
    public bool CanInstallNow =>
        HasAvailable && Available!.State == "ready" && _isAdmin() && !Installing;

    /// <summary>A plain check starts nothing by itself, so no administrator is needed for it.</summary>
    public bool CanCheckNow => IsAutomatic && Status?.Role != "till" && !Checking;

    /// <summary>The text shown where the background worker is not running.</summary>
    public string Message => "Automatic updates are not running on this PC.";

    public string Detail =>
        "Updates come with the QuavaRix installer: when Fenrelia sends you a new version, run its " +
        "setup — your data and settings stay as they are. Restarting the PC starts automatic updates " +
        "again if they are installed.";

    public async Task LoadAsync()
    {
        if (_source is not null)
        {
            await _source.RefreshAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanInstallNow))]
    private async Task InstallNow()
    {
        // The administrator check is repeated here because the command can run after the operator
        // changed since CanExecute was last evaluated.
        if (_source is null || !_isAdmin())
        {
            return;
        }
        // Installing stays true after a successful hand-over, so the button stays disabled until
        // the worker's status changes the card.
        Installing = true;
        var note = await _source.InstallNowAsync("admin");
        if (note is not null)
        {
            // The worker refused. Say why instead of sitting on "Installing…".
            Installing = false;
            _app?.Toasts.Warning(note, "Not installed");
        }
        else
        {
            // The worker acknowledged the request; the install itself runs in another process.
            _app?.Toasts.Info(
                "QuavaRix closes now and opens again by itself when the update has finished.",
                "Installing the update");
        }
    }

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private async Task CheckNow()
    {
        if (_source is null)
        {
            return;
        }
        // The finally block clears Checking even if the call throws, so the button never stays
        // disabled.
        Checking = true;
        try
        {
            var failure = await _source.CheckNowAsync();
            if (failure is null)
            {
                _app?.Toasts.Info("Checking for updates. This card shows what is found.", "Info");
            }
            else
            {
                _app?.Toasts.Info(failure, "Info");
            }
        }
        finally
        {
            Checking = false;
        }
    }

    /// <summary>
    /// Every property read from the worker's status is raised here, so a property added to the card
    /// that reads Status must also be added to this list or the view will go stale.
    /// </summary>
    private void Changed()
    {
        foreach (var p in new[]
        {
            nameof(Version), nameof(IsAutomatic), nameof(IsNotAutomatic), nameof(LastCheckText),
            nameof(HasAvailable), nameof(IsDownloading), nameof(AvailableTitle), nameof(WhenText),
            nameof(IsMandatory), nameof(Notes), nameof(HasNotes), nameof(Problem), nameof(HasProblem),
            nameof(CanInstallNow), nameof(CanCheckNow),
        })
        {
            OnPropertyChanged(p);
        }
        InstallNowCommand.NotifyCanExecuteChanged();
        CheckNowCommand.NotifyCanExecuteChanged();
    }

    private string When(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        // Dates are compared in local time, so a check at 11:30 PM yesterday reads "yesterday"
        // even if it is already today in UTC.
        var today = _now().ToLocalTime().Date;
        var time = local.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
        if (local.Date == today)
        {
            return $"today at {time}";
        }
        if (local.Date == today.AddDays(-1))
        {
            return $"yesterday at {time}";
        }
        // Invariant culture keeps the text in English, for example "3 Feb 2025 at 4:05 PM",
        // whatever the PC's culture.
        return local.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + " at " + time;
    }
}
