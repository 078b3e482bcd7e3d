using System.Collections.ObjectModel;
using System.Diagnostics;
using QuavaRix.Desktop.Services;
using QuavaRix.Sync;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// <summary>
/// Cloud sign-in as a screen of its own (no popup): the owner's QuavaRix Cloud account, the
/// branch a new PC works out of, the full-shop page when every seat is taken, and the
/// one-time download of the shop.
/// </summary>
public sealed partial class CloudSignInViewModel : ObservableObject
{
    private readonly ICloudSignIn _cloud;
    private readonly Func<string, Task> _done;
    private readonly Action<string> _openUrl;
    private CloudSignInAnswer? _answer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCredentials), nameof(IsBranch), nameof(IsSeatsFull),
        nameof(IsWorking), nameof(Heading), nameof(SubHeading))]
    private CloudSignInPhase _phase;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _login = string.Empty;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _password = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand), nameof(ContinueCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _shopName = string.Empty;

    /// <summary>Branches to choose among: every one of the shop on a first PC, this PC's own on a repeat.</summary>
    public ObservableCollection<CloudBranch> Branches { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private CloudBranch? _selectedBranch;

    [ObservableProperty]
    private string _seatsMessage = string.Empty;

    /// <summary>Every seat in use, grouped by branch so the owner can see where each open one sits.</summary>
    public ObservableCollection<SeatedBranch> Seated { get; } = [];

    [ObservableProperty]
    private string _workingText = "Taking this PC's seat…";

    public CloudSignInViewModel(ICloudSignIn cloud, Func<string, Task> done, Action back,
        Action<string>? openUrl = null)
    {
        _cloud = cloud;
        _done = done;
        BackCommand = new RelayCommand(back);
        _openUrl = openUrl ?? (url =>
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
        // A non-null reason here disables sign-in for the life of this screen, because
        // CannotSignIn is read only once.
        Error = cloud.CannotSignIn();
        CannotSignIn = Error is not null;
    }

    public IRelayCommand BackCommand { get; }

    /// <summary>True when this build cannot reach the cloud at all; the ticket sign-in is the way on.</summary>
    public bool CannotSignIn { get; }

    public bool IsCredentials => Phase == CloudSignInPhase.Credentials;
    public bool IsBranch => Phase == CloudSignInPhase.Branch;
    public bool IsSeatsFull => Phase == CloudSignInPhase.SeatsFull;
    public bool IsWorking => Phase == CloudSignInPhase.Working;

    /// <summary>The headline of whatever this step asks, in plain words.</summary>
    public string Heading => Phase switch
    {
        CloudSignInPhase.Branch => "Which branch is this PC in?",
        CloudSignInPhase.SeatsFull => "All PCs of your plan are in use",
        CloudSignInPhase.Working => "Getting your shop",
        _ => "Sign in to your shop",
    };

    /// <summary>What the step under the headline says, from the shop name on the cloud.</summary>
    public string SubHeading => Phase switch
    {
        CloudSignInPhase.Branch => ShopName + ": this PC sells, buys and keeps stock for the branch you choose.",
        CloudSignInPhase.SeatsFull => SeatsMessage,
        CloudSignInPhase.Working => WorkingText,
        _ => "QuavaRix Cloud: the owner, or an Admin of the shop",
    };

    public bool HasError => Error is not null;

    /// <summary>The cloud's buy-a-seat page, when the full page offers one.</summary>
    public string? BuyUrl { get; private set; }

    /// <summary>The cloud's plan page, when the full page offers one.</summary>
    public string? UpgradeUrl { get; private set; }

    /// <summary>
    /// The login is trimmed before the emptiness check, so a login of only spaces cannot sign in;
    /// the password is taken as typed.
    /// </summary>
    private bool CanSignIn() =>
        !IsBusy && !CannotSignIn && Login.Trim().Length > 0 && Password.Length > 0;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        IsBusy = true;
        Error = null;
        try
        {
            CloudSeatResult<CloudSignInAnswer> answer = await _cloud.SignInAsync(Login.Trim(),
                Username.Trim().Length == 0 ? null : Username.Trim(), Password);
            if (!answer.Ok)
            {
                Error = answer.Error?.Message ??
                    "QuavaRix Cloud could not be reached. Check the internet and try again.";
                return;
            }
            // The password is cleared only after a successful answer, so a failed sign-in can be
            // retried without typing it again.
            Password = string.Empty;
            _answer = answer.Value;
            ShopName = _answer.ShopName;
            Branches.Clear();
            foreach (CloudBranch branch in _answer.Branches)
            {
                Branches.Add(branch);
            }
            if (_answer.NeedsBranch)
            {
                // A first PC picks the branch it works out of; all of the shop's branches are here to pick.
                SelectedBranch = null;
                Phase = CloudSignInPhase.Branch;
                return;
            }
            // A repeat PC with a seat keeps it; one without a seat asks for one in its own branch.
            await ReserveAsync(_answer.HasSeat ? null : Branches.FirstOrDefault()?.Id);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanContinue() => !IsBusy && SelectedBranch is not null;

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task ContinueAsync()
    {
        IsBusy = true;
        try
        {
            await ReserveAsync(SelectedBranch!.Id);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task FreeAsync(SeatedPcItem? pc)
    {
        // IsFreeing stops a second click from freeing the same PC twice while the first request is
        // still running.
        if (_answer is null || pc is null || pc.IsFreeing)
        {
            return;
        }
        pc.IsFreeing = true;
        Error = null;
        var freed = await _cloud.FreeAsync(_answer.Token, pc.Pc.DeviceId);
        if (!freed.Ok)
        {
            // The flag is cleared on failure so the same PC can be freed again.
            pc.IsFreeing = false;
            Error = freed.Error?.Message ?? "The seat could not be freed. Try again.";
            return;
        }
        // A seat is taken again in the branch the PC is being set up for: the one chosen now, or, for a PC that already
        // had a seat, that PC's own branch.
        await ReserveAsync(SelectedBranch?.Id ?? Branches.FirstOrDefault()?.Id);
    }

    [RelayCommand]
    private void Buy()
    {
        if (BuyUrl is { } url)
        {
            _openUrl(url);
        }
    }

    [RelayCommand]
    private void Upgrade()
    {
        if (UpgradeUrl is { } url)
        {
            _openUrl(url);
        }
    }

    /// <summary>Looks at the full page again, so bought seats reach the page.</summary>
    [RelayCommand]
    private async Task TryAgainAsync() => await ReserveAsync(SelectedBranch?.Id ?? Branches.FirstOrDefault()?.Id);

    /// <summary>
    /// Holds this PC's seat for <paramref name="branch"/> and makes this PC a PC of the shop.
    /// The seat is reserved first, so this PC is never joined to a shop it may not run.
    /// </summary>
    private async Task ReserveAsync(long? branch)
    {
        Error = null;
        // Reserving before JoinAsync means a full shop or a refused seat returns here without this
        // PC being joined; _answer is set by a successful SignInAsync, and without it the
        // credentials step is shown again.
        if (_answer is null)
        {
            Error = "Sign in to QuavaRix Cloud first.";
            Phase = CloudSignInPhase.Credentials;
            return;
        }
        CloudSeatResult<SeatGrant> reserved = await _cloud.ReserveAsync(_answer.Token, branch);
        // A full shop is checked before Ok, so the seat list is shown instead of an error message.
        if (reserved.Full is { } full)
        {
            ShowFull(full);
            return;
        }
        if (!reserved.Ok)
        {
            Error = reserved.Error?.Message ?? "QuavaRix Cloud could not give this PC a seat. Try again.";
            // Only an expired sign-in goes back to the credentials step; any other failure keeps
            // the current step with its message.
            if (reserved.Error?.Code == "signin.expired")
            {
                Phase = CloudSignInPhase.Credentials;
            }
            return;
        }
        SeatGrant grant = reserved.Value!;
        WorkingText = $"Downloading {ShopName} into this PC ({grant.Seat.BranchName}). This takes a minute or two the first time.";
        Phase = CloudSignInPhase.Working;
        // A join failure is shown but does not stop the flow: the finishing text and _done still
        // run after it.
        string? joinFailure = await _cloud.JoinAsync(grant);
        if (joinFailure is not null)
        {
            Error = joinFailure;
        }
        string admin = grant.AdminUsername;
        string adminHint = admin is { Length: > 0 }
            ? $@"Sign in as ""{admin}"" with the password you just used."
            : "Sign in with your own user name and password.";
        WorkingText = $"This PC is now one of {ShopName}'s PCs. {adminHint}";
        // The licence's shop name wins when it has one; otherwise the name from sign-in is passed
        // on.
        await _done(grant.Licence.ShopName ?? ShopName);
    }

    /// <summary>Lists what the full page sent: every seated PC grouped per branch, with a Free button per PC and the upgrade links.</summary>
    public void ShowFull(SeatsFull full)
    {
        ArgumentNullException.ThrowIfNull(full);
        SeatsMessage = FullHeading(full.Seats.Count, full.Limit);
        BuyUrl = full.BuyUrl;
        UpgradeUrl = full.UpgradeUrl;
        // BuyUrl and UpgradeUrl have plain setters, so their change is raised by hand.
        OnPropertyChanged(nameof(BuyUrl));
        OnPropertyChanged(nameof(UpgradeUrl));
        Seated.Clear();
        foreach (IGrouping<string, SeatedPc> grouping in
                 full.Seats.GroupBy(s => s.BranchName.Length > 0
                     ? s.BranchName
                     : "Branch " + s.Branch.ToString(System.Globalization.CultureInfo.InvariantCulture)))
        {
            Seated.Add(new SeatedBranch(grouping.Key,
                grouping.OrderByDescending(s => s.LastSeenAt)
                    .Select(s => new SeatedPcItem(s, s.LastSeenAt is { } seen
                        ? "Last seen " + seen.ToLocalTime().ToString("dd/MM/yyyy h:mm tt",
                            System.Globalization.CultureInfo.InvariantCulture)
                        : null))
                    .ToList()));
        }
        Phase = CloudSignInPhase.SeatsFull;
        // SubHeading depends on SeatsMessage, which does not raise it, so it is raised here after
        // the phase is set.
        OnPropertyChanged(nameof(SubHeading));
    }

    /// <summary>The full-shop screen's heading for <paramref name="listed"/> seated of the shop's <paramref name="limit"/> seats.</summary>
    public static string FullHeading(int listed, int limit) => listed == limit
        ? $"All {Pcs(limit)} of your plan have a seat. Free one that is not used, buy an extra PC, or upgrade the plan."
        : $"{Pcs(listed)} have a seat and your plan allows {limit.ToString(System.Globalization.CultureInfo.InvariantCulture)}. Free one, buy an extra PC, or upgrade the plan.";

    /// <summary>
    /// One PC is singular: 1 gives "1 PC", 0 or 2 give "0 PCs" or "2 PCs".
    /// </summary>
    private static string Pcs(int n) => n == 1 ? "1 PC" : $"{n.ToString(System.Globalization.CultureInfo.InvariantCulture)} PCs";

    /// <summary>
    /// Puts the screen into a step the caller decided: <see cref="CloudSignInPhase.Branch"/> with the
    /// shop's <paramref name="branches"/>, preselecting <paramref name="chosen"/> when it is among
    /// them (an empty collection when the cloud could not list the shop's branches, so the screen offers
    /// to try again instead of asking for a choice it cannot show).
    /// </summary>
    internal void Stage(CloudSignInPhase phase, string shop,
        IEnumerable<CloudBranch> branches, long? chosen = null)
    {
        ShopName = shop;
        Branches.Clear();
        foreach (CloudBranch branch in branches)
        {
            Branches.Add(branch);
        }
        // A chosen id that is not among the branches leaves nothing selected, so Continue stays
        // disabled.
        SelectedBranch = chosen is { } id ? Branches.FirstOrDefault(b => b.Id == id) : null;
        Phase = phase;
        // SubHeading also reads ShopName, which does not raise it, so it is raised again after the
        // phase change.
        OnPropertyChanged(nameof(SubHeading));
    }
}
