using System.Collections.ObjectModel;
using System.Windows.Threading;
using QuavaRix.Core;
using QuavaRix.Counters;
using QuavaRix.Counters.Host;
using QuavaRix.Data;
using QuavaRix.Desktop.Services.Counters;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.DayBook;
using QuavaRix.Domain.Settings;
using QuavaRix.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// "Tills": the multi-counter role this PC is doing and whatever that implies. On the main
/// counter it pairs tills, shows which are connected and which were refused; on a till it
/// shows what this PC is connected to. It also picks the printer this PC's receipts go to.
/// </summary>
public sealed partial class CountersSection : ObservableObject, IDisposable
{
    private readonly SettingsViewModel _page;
    private readonly CounterSettings _services;
    private readonly DispatcherTimer _countdown;
    private readonly Dispatcher? _ui;
    private IReadOnlyList<PairedCounter> _paired = [];

    /// <summary>One row per active paired till.</summary>
    public ObservableCollection<TillRow> Tills { get; } = [];

    /// <summary>Tills the main counter refused, one row each; Remove is the only action.</summary>
    public ObservableCollection<RefusedTillRow> Refused { get; } = [];

    [ObservableProperty] private string? _hostProblem;

    /// <summary>
    /// The seat tally against the licence's cap ("n of m tills") and its one line of
    /// plain words underneath. Empty until LoadAsync has read the licence and the paired counters.
    /// </summary>
    [ObservableProperty] private string _seatsText = "";
    [ObservableProperty] private string _seatsDetail = "";
    /// <summary>No more tills fit the licence, or the cap is not known yet: Add a till is disabled.</summary>
    [ObservableProperty] private bool _seatsFull;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckNowCommand))] private bool _checking;

    /// <summary>The pairing code on screen while the main counter is waiting to pair a till; null otherwise.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowCode))] private string? _code;

    /// <summary>The window's remaining time, for "Works for 9:54 more, for one till."</summary>
    [ObservableProperty] private string _countdownText = "";

    public CountersSection(SettingsViewModel page, CounterSettings services)
    {
        _page = page;
        _services = services;
        // Captures the dispatcher of the constructing thread, or null if that thread has none yet.
        // Host-change events are marshalled onto it, and are dropped when it is null.
        _ui = Dispatcher.FromThread(Thread.CurrentThread);
        // The countdown timer runs on the captured dispatcher. It falls back to the current
        // thread's dispatcher so it can still be created when none existed yet. Background
        // priority keeps the one-second ticks behind input and rendering.
        _countdown = new DispatcherTimer(DispatcherPriority.Background, _ui ?? Dispatcher.CurrentDispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _countdown.Tick += (_, _) => Tick();
        services.Main.Changed += OnHostChanged;
    }

    /// <summary>
    /// The host raises Changed from its own thread, so the reload is posted to the UI thread rather
    /// than run inline. The returned task is not awaited, so a failing reload is not observed here.
    /// </summary>
    private void OnHostChanged(object? sender, EventArgs e) =>
        _ui?.BeginInvoke(new Func<Task>(async () => await LoadAsync()));

    /// <summary>
    /// Reads the device record afresh on every access, so each property shows what was last saved
    /// rather than a cached copy.
    /// </summary>
    private CounterDevice Device => _services.Device.Load();

    /// <summary>
    /// What this PC is acting as: "This PC is the main counter" or "This PC is a till",
    /// with one plain line of what that means for it.
    /// </summary>
    public string RoleTitle => IsTill ? "This PC is a till" : "This PC is the main counter";

    public string RoleDetail => IsTill
        ? "It works on the main counter's data over the shop network. Shop settings, backups and the licence are looked after on the main counter."
        : "The shop's data is kept on this PC. Keep it switched on while the shop is trading: tills cannot bill without it.";

    /// <summary>The shop's addresses as the main counter advertised them, for the manual Connect.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AddressesText))] private IReadOnlyList<string> _addresses = [];

    /// <summary>Whether the main counter's listener is ready for tills, in plain words.</summary>
    [ObservableProperty] private string _hostState = "";

    /// <summary>On while 1.x tills are accepted.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(LegacyText))] private bool _legacyMode;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DrawersNote))] private bool _multiCounterDayBook;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OneDrawer)), NotifyPropertyChangedFor(nameof(DrawersNote))] private bool _separateDrawers;

    public bool IsMain => !_services.Data.IsTill;
    public bool IsTill => _services.Data.IsTill;

    /// <summary>This till's connection.</summary>
    public string TillName
    {
        get
        {
            var link = Device.Till;
            return link is null ? "" : $"{link.Name} · the shop's one bill sequence";
        }
    }

    public string TillMain
    {
        get
        {
            var link = Device.Till;
            return link is null ? "" : (link.ShopName.Length > 0 ? $"{link.ShopName} · " : "") + link.Host;
        }
    }

    /// <summary>Whether the till is talking to its main counter right now.</summary>
    public string TillStatus => _services.Till.Client?.IsConnected == true
        ? "Connected"
        : "Not connected: trying again every few seconds";

    /// <summary>
    /// Loads the printers and, on a main counter, the addresses, the listener's state,
    /// the paired and refused tills, the drawer settings and the seat tally.
    /// </summary>
    public async Task LoadAsync()
    {
        // Printing: the printers this PC can print on. Shown for every PC.
        // Listed on a worker thread because the driver listing can take a moment.
        try { Printers = (await Task.Run(() => _page.Printers.List()).ConfigureAwait(true))
            .Select(p => p.Name).ToList(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Printers = []; }
        // An unset receipt printer shows as empty text, which SavePrinter turns back into null.
        DevicePrinter = Device.ReceiptPrinter ?? "";

        // A till only refreshes its own connection lines. Addresses, listener, paired tills,
        // drawers and seats belong to the main counter and are not read here.
        if (IsTill)
        {
            OnPropertyChanged(nameof(TillName));
            OnPropertyChanged(nameof(TillMain));
            OnPropertyChanged(nameof(TillStatus));
            return;
        }

        // The addresses the shop can be reached on, for typing into a till's Connect by hand.
        Addresses = await Task.Run(Discovery.ShopAddresses).ConfigureAwait(true);

        // The listener's state and the legacy mode.
        var host = _services.Main.Host;
        // The problem text is read even when a host exists, so a listener that started with a
        // warning can still show it.
        HostProblem = _services.Main.Problem;
        HostState = host is null ? "Tills cannot connect right now."
            : host.LegacyEnabled ? (OnPostgres ? "Ready for tills (older 1.x tills are told to update)" : "Ready for tills (and older tills)")
            : "Ready for tills";
        // With no running listener, the saved device setting stands in, so the switch still
        // reflects the choice.
        LegacyMode = host?.LegacyEnabled ?? Device.LegacyMode;

        // The paired tills and the drawer settings, read on a worker thread like every query.
        var db = _services.Data.Database;
        // All four values come from one read, so the tills and drawer settings shown belong to the
        // same moment of the data.
        var (all, multiCounter, separateDrawers, adminEverywhere) = await Task.Run(() => db.Read(s =>
            (QuavaRix.Counters.CounterRegistry.All(s),
             QuavaRix.Domain.DayBook.DrawerScope.HasMultiCounterDayBook(s),
             QuavaRix.Domain.DayBook.DrawerScope.SeparateDrawers(s),
             SettingsRepository.Get(s, "admin_on_every_counter")?.Trim() == "true"))).ConfigureAwait(true);
        // The full registry is kept, refused or inactive entries included. ShowTills filters to
        // active ones, and the seat count below uses the same filter.
        _paired = all;
        MultiCounterDayBook = multiCounter;
        SeparateDrawers = separateDrawers;
        AdminEverywhere = adminEverywhere;
        // A missing host means no live connections, so every till row shows as not connected
        // rather than the list being left empty.
        ShowTills(host?.Hub.Connected ?? []);
        ShowRefused(host?.Hub.Refused ?? []);

        var licence = _services.Main.CurrentLicence();
        var active = _paired.Count(p => p.IsActive);
        // The cap is null until the licence has been re-checked online. A cap of zero makes
        // SeatsFull true immediately.
        if (licence.Tills is { } cap)
        {
            SeatsText = $"{active} of {cap} till{(cap == 1 ? "" : "s")}";
            SeatsDetail = licence.Product == "agripos"
                ? "This licence is for one counter. Tills need an QuavaRix Multi-Counter licence."
                : $"Your licence covers the main counter and {cap} till{(cap == 1 ? "" : "s")}.";
            // This uses >= rather than == so that tills paired under an earlier, larger cap still
            // block new pairing. For example, 3 active against a cap of 2 counts as full.
            SeatsFull = active >= cap;
        }
        else
        {
            // Not known yet (the licence file came from before this version until its first
            // re-check): no cap to fill and no guess at one.
            SeatsText = $"{active} till{(active == 1 ? "" : "s")}";
            SeatsDetail = "The number of tills your licence covers is not known yet. Press Check now while this PC is online.";
            // With an unknown cap, adding a till stays blocked rather than guessing a limit.
            SeatsFull = true;
        }
        // SeatsFull is a plain property, so the command's CanExecute is re-queried by hand after
        // every load.
        AddTillCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// One row per active paired till, with its live connection when it has one.
    /// Rebuilt from scratch each call.
    /// </summary>
    public void ShowTills(IReadOnlyList<ConnectedTill> connected)
    {
        Tills.Clear();
        var now = _services.Clock.Now;
        // Each active till is matched to its live connection by CounterId. A till with no match
        // gets a null connection, and if several connections share an id, the first one wins.
        foreach (var counter in _paired.Where(p => p.IsActive))
            Tills.Add(new TillRow(counter, connected.FirstOrDefault(c => c.CounterId == counter.CounterId), now, this));
        // Tills is cleared and refilled, so the properties derived from it are raised by hand.
        OnPropertyChanged(nameof(NoTills));
        OnPropertyChanged(nameof(HasLegacyTills));
    }

    /// <summary>Rebuilds the refused-tills list from the hub's list.</summary>
    public void ShowRefused(IReadOnlyList<RefusedTill> refused)
    {
        Refused.Clear();
        var now = _services.Clock.Now;
        foreach (var offer in refused)
            Refused.Add(new RefusedTillRow(offer, now));
        OnPropertyChanged(nameof(HasRefused));
        OnPropertyChanged(nameof(NoRefused));
    }

    /// <summary>
    /// The addresses are spaced widely so several can be read on one line and typed into a till.
    /// </summary>
    public string AddressesText => Addresses.Count == 0
        ? "No shop network found on this PC."
        : string.Join("   ", Addresses);

    public bool NoTills => Tills.Count == 0;

    /// <summary>Whether any till still runs QuavaRix Multi-Counter 1.x.</summary>
    public bool HasLegacyTills => Tills.Any(t => t.IsLegacy);
    /// <summary>Whether any till is currently being refused.</summary>
    public bool HasRefused => Refused.Count > 0;
    /// <summary>The inverse of <see cref="HasRefused"/>, so the section's empty-state copy can toggle on it directly.</summary>
    public bool NoRefused => Refused.Count == 0;

    public string LegacyTillsNote => OnPostgres
        ? "Some tills still run the older QuavaRix Multi-Counter. They cannot work with this main counter's new database: update each of them to QuavaRix V2."
        : "Some tills still run the older QuavaRix Multi-Counter. They keep working for now; update each of them to QuavaRix V2 when you can.";

    public bool ShowCode => Code is not null;

    /// <summary>Whether this main counter's shop data is in the PostgreSQL database.</summary>
    public bool OnPostgres => IsMain && _services.Data.Engine == Data.DbEngineKind.PostgreSql;

    /// <summary>Why the 1.x section is different on a PostgreSQL main counter.</summary>
    public string PostgresLegacyNote =>
        "This main counter's data is in the new QuavaRix database. Older QuavaRix Multi-Counter tills (1.x) cannot work with it: they are told to update to QuavaRix V2, and nothing they send is saved. Update every till to QuavaRix V2.";

    /// <summary>The state of the legacy mode and a sentence on what it means.</summary>
    public string LegacyText => OnPostgres
        ? LegacyMode
            ? $"On: a 1.x till that connects (port {8420}) is told to update this PC to QuavaRix V2. Nothing it sends is saved."
            : "Off: 1.x tills find no main counter. Only tills running QuavaRix V2 can connect."
        : LegacyMode
            ? $"On: QuavaRix Multi-Counter 1.x tills can still connect (port {8420}). It turns itself off 30 days after the last one did."
            : "Off: only tills running QuavaRix V2 can connect.";

    /// <summary>What the drawers setting does in this shop.</summary>
    public bool OneDrawer => !SeparateDrawers;
    /// <summary>
    /// When the drawers are shared, the day-book setting makes no difference to the note.
    /// </summary>
    public string DrawersNote => (SeparateDrawers, MultiCounterDayBook) switch
    {
        (false, _) => "Every counter takes and pays out cash from one drawer, counted and closed once for the whole shop. This can change only while no day is open.",
        (true, true) => "Each counter opens, counts and closes its own cash, and its day book counts only the money that counter took in or paid out. This can change only while no day is open.",
        (true, false) => "Each counter opens, counts and closes its own cash, and its day book counts only the money that counter took in or paid out. The shop's day book adds the drawers up, so the reports and older QuavaRix still see the whole shop's day. This can change only while no day is open.",
    };

    /// <summary>The printers offered for this PC's receipts, as the drivers report them.</summary>
    [ObservableProperty] private IReadOnlyList<string> _printers = [];
    [ObservableProperty] private string _devicePrinter = "";
    public string PrinterNote => IsTill
        ? "Receipts from this till print on this printer. Leave it empty to use the shop's printer from Settings → Printing."
        : "Leave it empty to use the shop's printer from Settings → Printing. A PC's own printer is never shared with the other counters.";

    /// <summary>
    /// Adding a till needs the main role, a running listener and a free seat. An unknown cap counts
    /// as full.
    /// </summary>
    private bool CanAddTill() =>
        IsMain && _services.Main.Host is { } host
        && !SeatsFull;

    [RelayCommand(CanExecute = nameof(CanAddTill))]
    private void AddTill()
    {
        var host = _services.Main.Host;
        if (host is null) return;
        // Opening the pairing window returns the code shown to the user. The window's expiry is
        // read back from Pairing on each tick.
        var (code, _) = host.Hub.Pairing.Open(host.Hub.Now);
        Code = code;
        // Ticking once straight away fills the countdown text before the first timer second
        // passes.
        Tick();
        _countdown.Start();
    }

    [RelayCommand]
    private void Done()
    {
        _services.Main.Host?.Hub.Pairing.Close();
        Code = null;
        _countdown.Stop();
    }

    private void Tick()
    {
        var pairing = _services.Main.Host?.Hub.Pairing;
        // Once the window has closed, whether it expired, was used by a till or the host went
        // away, the code is hidden and the timer stops. Tick is the only place a lapsed code is
        // cleared.
        if (pairing is null || !pairing.IsOpen(_services.Clock.Now))
        {
            Code = null;
            _countdown.Stop();
            return;
        }
        // The minutes are truncated and can run past 59. For example, 9 minutes 54 seconds left
        // shows as "9:54".
        var remaining = pairing.Expires - _services.Clock.Now;
        CountdownText = $"Works for {(int)remaining.TotalMinutes}:{remaining.Seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture)} more, for one till.";
    }

    private bool CanCheck() => !Checking;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckNow()
    {
        // Checking disables the button through NotifyCanExecuteChangedFor, so only one online
        // check runs at a time. The finally block re-enables it even if the check throws.
        Checking = true;
        try
        {
            var outcome = await Task.Run(() => _services.Licence.VerifyOnlineAsync()).ConfigureAwait(true);
            // The host is told about the licence whatever the outcome, so an offline result still
            // reloads whatever licence is now stored.
            _services.Main.LicenceChanged();
            if (outcome.Online is not (OnlineOutcome.Verified or OnlineOutcome.Reactivated))
                _page.Toasts.Warning("The licence server could not be reached. The last known number of tills is shown.", "Counters");
            await LoadAsync().ConfigureAwait(true);
        }
        finally { Checking = false; }
    }

    /// <summary>
    /// Writes a till's nickname and tag on the main counter and reloads the list so the
    /// row shows what was saved. Runs on a worker thread.
    /// </summary>
    internal async Task RenameAsync(TillRow row)
    {
        try
        {
            // With no running host, the rename does nothing, yet the row still closes and reports
            // success.
            await Task.Run(() => _services.Main.Host?.Hub.Rename(row.Counter.CounterId, row.EditName, row.EditTag)).ConfigureAwait(true);
            // Editing is left only after a successful save. A DomainException keeps the editor
            // open with its message.
            row.IsEditing = false;
            _page.Toasts.Success("Saved. The till uses its new name from its next connection.", "Counters");
            await LoadAsync().ConfigureAwait(true);
        }
        catch (DomainException e) { row.EditError = e.Message; }
    }

    /// <summary>
    /// Drops one paired till (lost or sold PC) after asking, revokes it on the running
    /// hub and reloads the list.
    /// </summary>
    internal async Task RemoveAsync(TillRow row)
    {
        var confirmed = await _page.Dialogs.ConfirmAsync(
                "Remove this till?",
                $"{row.Name} stops working at once and its seat is free for another PC. Its bills stay in the shop's data. To use it again, pair it with a new code.",
                confirmLabel: "Remove till", danger: true, cancelLabel: "Cancel")
            .ConfigureAwait(true);
        if (!confirmed) return;

        // When no host is running, nothing is revoked here before the reload.
        await Task.Run(() => _services.Main.Host?.Hub.Revoke(row.Counter.CounterId)).ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
    }
    [RelayCommand]
    private void ToggleLegacy()
    {
        try
        {
            // The local flag flips only after the host accepts the change. A refused change leaves
            // the switch where it was and shows the reason.
            _services.Main.SetLegacyMode(!LegacyMode);
            LegacyMode = !LegacyMode;
        }
        catch (DomainException e)
        {
            _page.Toasts.Error(e.Message, "Counters");
        }
    }

    /// <summary>
    /// Chooses how this shop's counters share cash drawers. The choice is recorded in the
    /// shop's own data; it can be made only while no day is open.
    /// </summary>
    [RelayCommand]
    private async Task ChooseDrawers(string choice)
    {
        var separate = choice == "separate";
        // Choosing the current mode writes nothing.
        if (separate == SeparateDrawers) return;
        var db = _services.Data.Database;
        try
        {
            // DrawerScope.Choose refuses while any drawer day is open, and throws an exception
            // listing those days.
            await Task.Run(() => db.Write(s => DrawerScope.Choose(s, separate))).ConfigureAwait(true);
        }
        catch (DrawerDayOpenException ex)
        {
            _page.Toasts.Error(OpenDaysText(ex.Days), "Cash drawers");
            // Echo the unchanged property back so a bound ToggleSwitch or radio reverts.
            OnPropertyChanged(nameof(SeparateDrawers));
            // OneDrawer is derived from SeparateDrawers, so it is echoed too, for controls bound
            // to the inverse.
            OnPropertyChanged(nameof(OneDrawer));
            return;
        }
        // The property is set only after a successful write, so the UI never shows a choice the
        // data did not take.
        SeparateDrawers = separate;
        _page.Toasts.Success(separate
            ? "Each counter keeps its own drawer from the next day it opens."
            : "The counters share one drawer from the next day the shop opens.", "Cash drawers");
    }

    /// <summary>The refusal's reason: what is open, plainly, and what to do about it.</summary>
    internal static string OpenDaysText(IReadOnlyList<OpenDrawerDay> days) =>
        "Close the open day first (" + string.Join("; ", days.Select(d => $"{d.Drawer}, {DayText(d.BookDate)}")) +
        "), so no counter's float is left under the old setting.";

    /// <summary>
    /// Day keys that are not in yyyy-MM-dd form are shown as they are rather than dropped.
    /// </summary>
    private static string DayText(string key) =>
        System.DateOnly.TryParseExact(key, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? Fmt.Date(d)
            : key;
    /// <summary>Whether a person sets up (and so signs in) on every counter with one name, or one name per counter.</summary>
    [ObservableProperty] private bool _adminEverywhere;
    [RelayCommand]
    private async Task ToggleAdmin()
    {
        var on = !AdminEverywhere;
        var db = _services.Data.Database;
        // The setting is stored as the text "true" or "false". LoadAsync trims it and treats only
        // "true" as on.
        await Task.Run(() => db.Write(s => SettingsRepository.Set(s, "admin_on_every_counter", on ? "true" : "false"))).ConfigureAwait(true);
        // The flag changes only after the write returns. A failed write leaves it unchanged.
        AdminEverywhere = on;
    }

    [RelayCommand]
    private void SavePrinter()
    {
        var name = DevicePrinter.Trim();
        // A blank or whitespace-only name is stored as null, which means "use the shop's printer".
        _services.Device.Update(d => d with { ReceiptPrinter = name.Length == 0 ? null : name });
        _page.Toasts.Success(name.Length == 0 ? "This PC prints on the shop's printer."
            : $"This PC prints receipts on {name}.", "Printer");
    }

    /// <summary>Starts setup over, to change how this PC connects.</summary>
    [RelayCommand]
    private void ChangeConnection()
    {
        CounterSettings.RestartForSetup();
    }

    public void Dispose()
    {
        // The timer is stopped and the host event unhooked, so the host keeps no reference to this
        // section and no reload is posted after disposal.
        _countdown.Stop();
        _services.Main.Changed -= OnHostChanged;
    }
}
