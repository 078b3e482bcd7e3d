/*
 * Runs the dialog that sets this PC up as the main counter or as a till. The constructor loads the
 * stored device record and chooses a starting mode, and for a till it starts a network search at
 * once. Search fills Found with main counters that answer, and Take copies the chosen one into
 * Address. Test checks that a typed address answers. Continue either saves the main role, or
 * checks the address and the six-digit code, pairs with the main counter, saves the till link and
 * raises Completed.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using QuavaRix.Counters;
using QuavaRix.Counters.Till;
using QuavaRix.Core;
using QuavaRix.Data.Remote;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Startup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.ViewModels;

public sealed partial class RoleViewModel : ObservableObject
{
    private static readonly Regex HostName =
        new(@"^[A-Za-z0-9]([A-Za-z0-9.\-]{0,251}[A-Za-z0-9])?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches exactly six ASCII digits, so " 12345" fails and "012345" passes; Continue trims the
    /// code before checking it.
    /// </summary>
    private static readonly Regex SixDigits = new("^[0-9]{6}$", RegexOptions.CultureInvariant);

    private readonly CounterDeviceStore _device;
    private readonly IMachineIdentity _machine;
    /// <summary>
    /// Loaded once in the constructor and never reloaded, so LeavingMain and the till name always
    /// reflect the record as it was when the dialog opened.
    /// </summary>
    private readonly CounterDevice _current;

    /// <summary>
    /// Set when the first search finishes, whether or not it found anything. NothingFound stays
    /// false until then, and OnModeChanged does not search again afterwards.
    /// </summary>
    private bool _searched;
    /// <summary>
    /// The counter taken from the search results; OnAddressChanged clears it once the address no
    /// longer matches it.
    /// </summary>
    private FoundMainCounter? _chosen;

    public RoleViewModel(RoleDecision decision, CounterDeviceStore device, IMachineIdentity machine)
    {
        _device = device;
        _machine = machine;
        _current = device.Load();

        TillAllowed = decision.TillAllowed;
        // Assigns the backing field, so OnModeChanged does not run and no notification fires
        // during construction. Any other role leaves the mode null, so the user must pick one.
        _mode = decision.Role switch
        {
            CounterRole.Main => "main",
            CounterRole.Till => "till",
            _ => null,
        };

        // Prefers the host of an existing till link, then the legacy main host. An empty address
        // lets Search take a single result automatically.
        _address = _current.Till?.Host ?? decision.LegacyMainHost ?? string.Empty;

        // A stored till role without the licence falls back to no choice, and returning here also
        // skips the automatic search.
        if (Mode == "till" && !TillAllowed)
        {
            _mode = null;
            return;
        }

        if (Mode == "till")
        {
            // A till's whole job is finding the main counter. They should not have to know its address.
            _ = SearchCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// The user has confirmed a role: main counter or till. The dialog closes on this.
    /// </summary>
    public event EventHandler<CounterRole>? Completed;

    public ObservableCollection<FoundMainChoice> Found { get; } = new();

    public bool IsMain => Mode == "main";

    public bool IsTill => Mode == "till";

    public bool HasChoice => Mode is not null;

    public bool TillAllowed { get; }

    public string TillDisabledReason =>
        "Needs a Multi-Counter licence: this PC's licence is for one counter.";

    /// <summary>
    /// True only when the stored role is main and the user has now picked till.
    /// </summary>
    public bool LeavingMain => _current.Role == CounterRole.Main && IsTill;

    public string ContinueText => Mode switch
    {
        "main" => "Use this PC as the main counter",
        "till" => "Pair this PC with the main counter",
        _ => "Choose how this PC is used",
    };

    public bool NothingFound => _searched && !Searching && Found.Count == 0;

    public string SearchText => Searching
        ? "Looking for the main counter on this network…"
        : Found.Count switch
        {
            0 => "No main counter answered on this network. Check that it is switched on with QuavaRix open, and that both PCs are on the same router. Or type its address below: the main counter shows it in Settings → Counters.",
            1 => "Found the main counter on this network.",
            _ => "Choose your shop's main counter.",
        };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMain), nameof(IsTill), nameof(ContinueText),
        nameof(LeavingMain), nameof(HasChoice))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private string? _mode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SearchText), nameof(NothingFound))]
    private bool _searching;

    [ObservableProperty] private string _address;
    [ObservableProperty] private string? _addressError;
    [ObservableProperty] private string? _testResult;
    [ObservableProperty] private bool _testOk;
    [ObservableProperty] private string _pairingCode = string.Empty;
    [ObservableProperty] private string? _codeError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestCommand))]
    [NotifyCanExecuteChangedFor(nameof(SearchCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _progress;
    [ObservableProperty] private string? _message;

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// Runs only through the generated setter, such as from Choose, and not from the constructor's
    /// field assignment. It starts at most one automatic search, and none if one is running or has
    /// already finished.
    /// </summary>
    partial void OnModeChanged(string? value)
    {
        Message = null;
        if (value == "till" && !_searched && !Searching)
        {
            _ = SearchCommand.ExecuteAsync(null);
        }
    }

    partial void OnAddressChanged(string value)
    {
        TestResult = null;
        AddressError = null;
        // Compares against the trimmed text, so adding spaces around the taken address keeps the
        // selection.
        if (_chosen is not null && _chosen.Address != value.Trim())
        {
            _chosen = null;
            foreach (FoundMainChoice found in Found)
            {
                found.IsSelected = false;
            }
        }
    }

    partial void OnPairingCodeChanged(string value) => CodeError = null;

    [RelayCommand]
    private void Choose(string? mode)
    {
        // Refuses the till role without the licence even when the command is invoked directly.
        if (mode == "till" && !TillAllowed)
        {
            return;
        }

        Mode = mode;
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task Search()
    {
        // Searching is separate from IsBusy, so Continue and Test stay enabled during a search.
        Searching = true;
        Found.Clear();
        try
        {
            // Listens for three seconds and lists every answer, including those that are not V2.
            IReadOnlyList<FoundMainCounter> mains = await Discovery.ListenAsync(TimeSpan.FromSeconds(3));
            foreach (FoundMainCounter main in mains)
            {
                Found.Add(new FoundMainChoice(main, Take));
            }

            // Takes a result automatically only if exactly one answer is V2 and no address was
            // typed. Two V2 answers, or a typed address, leave the choice to the user.
            if (mains.Count(m => m.IsV2) == 1 && string.IsNullOrWhiteSpace(Address))
            {
                Take(mains.First(m => m.IsV2));
            }
        }
        finally
        {
            // These run even if listening throws. _searched is not observable, so NothingFound and
            // SearchText are raised by hand.
            _searched = true;
            Searching = false;
            OnPropertyChanged(nameof(NothingFound));
            OnPropertyChanged(nameof(SearchText));
        }
    }

    private void Take(FoundMainCounter main)
    {
        Address = main.Address;
        _chosen = main;
        // Marks the address as good without probing it, because the counter has just answered the
        // search.
        TestOk = true;
        TestResult = $"This PC will join {main.ShopName} at {main.Address}.";
        foreach (FoundMainChoice found in Found)
        {
            // Selects only the entry that wraps this counter and clears all the others.
            found.IsSelected = found.Main == main;
        }
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task Test()
    {
        // CleanAddress has already set AddressError when it returns null.
        string? host = CleanAddress();
        if (host is null)
        {
            return;
        }

        TestOk = false;
        TestResult = "Checking…";
        MainCounterHello? hello = await TillPairing.HelloAsync(host, 8422);
        TestOk = hello is not null;
        TestResult = hello is null
            ? "No answer from " + host + ". Check that the main counter is on with QuavaRix open, and that both PCs are on the same shop network."
            : $"Connected: {hello.ShopName}'s main counter answers at {host} (QuavaRix {hello.AppVersion}).";
    }

    private bool CanContinue() => IsIdle && HasChoice;

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task Continue()
    {
        Message = null;
        if (IsMain)
        {
            // The main role saves the record and closes the dialog with no network call.
            _device.Update(d => d with
            {
                Role = CounterRole.Main,
                Source = "chosen",
                DecidedAt = DateTimeOffset.Now,
            });
            AppLog.Info("Set up this PC: main counter.");
            Completed?.Invoke(this, CounterRole.Main);
            return;
        }

        string? host = CleanAddress();
        if (host is null)
        {
            return;
        }

        // Checked before any network call, so a malformed code never reaches the main counter.
        string code = PairingCode.Trim();
        if (!SixDigits.IsMatch(code))
        {
            CodeError = "Type the 6-digit code from the main counter: Settings → Counters → Add a till.";
            return;
        }

        IsBusy = true;
        Progress = "Pairing with the main counter…";
        try
        {
            // The till keeps its earlier name if it has one; otherwise the legacy counter name is
            // sent.
            PairingResult paired = await TillPairing.PairAsync(
                host, 8422, pairingCode: code,
                machineId: _machine.GetMachineId(),
                tillName: _current.Till?.Name ?? _current.LegacyCounterName,
                appVersion: Company.Version,
                schemaVersion: 4);
            _device.Update(d => d with
            {
                Role = CounterRole.Till,
                Source = "chosen",
                DecidedAt = DateTimeOffset.Now,
                Till = new TillLink(host, 8422, paired.Fingerprint, paired.Token,
                    paired.CounterId, paired.Tag, paired.Name, paired.ShopName),
            });
            AppLog.Info($"Set up this PC: till {paired.Name} ({paired.Tag}) of {paired.ShopName} at {host}.");
            Completed?.Invoke(this, CounterRole.Till);
        }
        catch (MainCounterRefusedException exception) when (exception.Code == "bad_pairing_code")
        {
            // Catch clauses are tried in order, so a bad-code refusal appears under the code field
            // and any other refusal appears in Message. Other exceptions propagate after the
            // finally block.
            CodeError = exception.Message;
        }
        catch (MainCounterRefusedException exception)
        {
            Message = exception.Message;
        }
        catch (MainCounterUnavailableException)
        {
            Message = "No answer from the main counter at " + host + ". Check that it is on with QuavaRix open, and that both PCs are on the same shop network.";
        }
        finally
        {
            // Re-enables Continue, Test and Search on every path out of the try block.
            IsBusy = false;
            Progress = null;
        }
    }

    private string? CleanAddress()
    {
        string host = Address.Trim();
        if (host.EndsWith(":" + 8422.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            host = host[..^(1 + 8422.ToString(CultureInfo.InvariantCulture).Length)];
        }

        if (!HostName.IsMatch(host))
        {
            AddressError = "Enter the main counter's address, for example 192.168.1.10.";
            return null;
        }

        return host;
    }
}
