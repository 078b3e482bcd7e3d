using System.ComponentModel;
using System.Windows.Media.Imaging;
using QuavaRix.Sync;

namespace QuavaRix.Desktop.Services;

// The seams the screens and pages are given; each has its real implementation beside it
// (DatabaseShopSettings, PlaceholderTrialStatus, CloudPlanService, LegacyArtworkCache, AccessAuthService,
// CloudSignInFlow, MoveToCloudFlow, GoingBackFlow).

/// <summary>The shop's settings rows, read by key.</summary>
public interface IShopSettings
{
    string Get(string key, string defaultValue = "");

    /// <summary>Raised after the settings were read again.</summary>
    event EventHandler? Changed;
}

/// <summary>The trial's days left for the shell's chip; null when there is no trial.</summary>
public interface ITrialStatus : INotifyPropertyChanged
{
    int? TrialDaysLeft { get; }
}

/// <summary>The shop's cloud plan as last known, for the footer and the cloud cards.</summary>
public interface ICloudPlanStatus : INotifyPropertyChanged
{
    CloudPlanState Plan { get; }
}

/// <summary>The picture behind the splash and the login.</summary>
public interface IArtworkSource
{
    BitmapSource? PickForLaunch(ArtworkScreen screen);
}

/// <summary>Sign-in, the forgotten Admin password, and changing a password.</summary>
public interface IAuthService
{
    /// <summary>The username to put in the box: the last one that signed in on this PC.</summary>
    string? SuggestedUsername { get; }

    Task<LoginResult> LoginAsync(string username, string password, CancellationToken cancellationToken = default);

    Task<bool> IsDefaultAdminPasswordAsync(CancellationToken cancellationToken = default);

    Task<ResetCodeInfo> GetResetCodeAsync(CancellationToken cancellationToken = default);

    Task<ResetResult> ResetAdminPasswordAsync(string unlockCode, CancellationToken cancellationToken = default);

    Task<ChangePasswordResult> ChangePasswordAsync(SignedInUser user, string newPassword, CancellationToken cancellationToken = default);

    void SignOut();
}

/// <summary>Sign in to QuavaRix Cloud in place of a licence key: the seat, then the licence, then the download.</summary>
public interface ICloudSignIn
{
    /// <summary>Why this PC cannot sign in to the cloud, or null when it can.</summary>
    string? CannotSignIn();

    Task<CloudSeatResult<CloudSignInAnswer>> SignInAsync(string login, string username, string password, CancellationToken ct = default);

    Task<CloudSeatResult<SeatGrant>> ReserveAsync(string token, long? branch, CancellationToken ct = default);

    Task<CloudSeatResult<string>> FreeAsync(string token, string deviceId, CancellationToken ct = default);

    /// <summary>Joins the seat granted; null on success, else the message.</summary>
    Task<string?> JoinAsync(SeatGrant grant, CancellationToken ct = default);
}

/// <summary>Move this shop to QuavaRix Cloud.</summary>
public interface IMoveToCloud
{
    MoveCheck Check();

    /// <summary>The step a move under way stands at: "none" or "done" when there is none.</summary>
    string PendingStep();

    Task<CloudSeatResult<MoveTicket>> SignInAsync(string login, string password, CancellationToken ct = default);

    Task<MoveOutcome> RunAsync(MoveTicket ticket, IProgress<MoveProgress> progress, CancellationToken ct = default);

    Task<MoveOutcome> CancelAsync(MoveTicket ticket, CancellationToken ct = default);
}

/// <summary>Bring this shop back from QuavaRix Cloud to QuavaRix Offline.</summary>
public interface IGoingBack
{
    ViewModels.GoingBackChoice Choice();

    Task<CloudSeatResult<GoingBackState>> StartAsync(string password, long branch, CancellationToken ct = default);

    Task<GoingBackOutcome> StepAsync(CancellationToken ct = default);
}
