using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuavaRix.Desktop.Services.WhatsApp;
using QuavaRix.Update.WhatsApp;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>A choice in a selector: the value it saves, and what it reads as.</summary>
public sealed record WhatsAppChoice(string Key, string Label);

/// <summary>A field the message shows, with the box to ask for it.</summary>
public sealed partial class WhatsAppFieldChoice : ObservableObject
{
    /// <summary>
    /// IsShown is set through the generated property, so the starting state raises a change as the
    /// object is built.
    /// </summary>
    public WhatsAppFieldChoice(string key, string label, bool shown)
    {
        IsShown = shown;
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }

    [ObservableProperty] private bool _isShown;
}

/// <summary>
/// Settings → WhatsApp: the agent on this PC (off, starting, waiting for the phone to scan the
/// code, linked), the switch that turns it on or off through the background service and in the
/// shop's own rules (what queues and sends its messages), and the shop's sending rules. A till has no agent of its own: the shop's WhatsApp is on the main counter.
/// </summary>
public sealed partial class WhatsAppSection : ObservableObject
{
    private readonly SettingsViewModel _page;
    private readonly IWhatsAppLink? _link;
    private CancellationTokenSource? _watch;

    public WhatsAppSection(SettingsViewModel page, IWhatsAppLink? link, Func<bool> isAdmin, string shopName, bool isTill)
    {
        _page = page;
        _link = link;
        ShopName = shopName;
        IsTill = isTill;
        Rules = new WhatsAppRulesCard(() => page.Backend.IsOpen ? page.Backend.Db : null, isAdmin,
            message => page.Toasts.Success(message, "WhatsApp"));
    }

    public string ShopName { get; }
    public bool IsTill { get; }
    public WhatsAppRulesCard Rules { get; }

    [ObservableProperty] private string _stateLine = "Checking WhatsApp…";
    [ObservableProperty] private string _stateTone = "neutral";
    [ObservableProperty] private bool _isOn;
    [ObservableProperty] private bool _isLinked;
    /// <summary>The code the phone scans to link, while the agent waits for it.</summary>
    [ObservableProperty] private string? _qr;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TurnOnCommand), nameof(TurnOffCommand))] private bool _busy;

    /// <summary>The shop's name, as the settings hold it.</summary>
    public static string ShopNameFrom(IReadOnlyDictionary<string, string> settings) =>
        settings.TryGetValue("shop_name", out var name) && !string.IsNullOrWhiteSpace(name) ? name.Trim() : "QuavaRix";

    /// <summary>A number as WhatsApp gives it ("923001234567") written for people: "+92 300 1234567".</summary>
    public static string FormatNumber(string? number)
    {
        var digits = new string((number ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 12 && digits.StartsWith("92", StringComparison.Ordinal)
            ? $"+92 {digits[2..5]} {digits[5..]}"
            : digits.Length > 0 ? "+" + digits : string.Empty;
    }

    /// <summary>Reads the rules and the agent's state, and keeps the state fresh while the section is open.</summary>
    public async Task OpenAsync()
    {
        Close();
        _watch = new CancellationTokenSource();
        var token = _watch.Token;
        if (!IsTill) await Rules.LoadAsync();
        while (!token.IsCancellationRequested)
        {
            await RefreshAsync(token);
            try { await Task.Delay(TimeSpan.FromSeconds(3), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Stops watching the agent.</summary>
    public void Close()
    {
        _watch?.Cancel();
        _watch?.Dispose();
        _watch = null;
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        if (IsTill) { (StateLine, StateTone) = ("The shop's WhatsApp is on the main counter.", "neutral"); return; }
        if (_link is null) { (StateLine, StateTone) = ("The WhatsApp service is not available on this PC.", "neutral"); return; }
        WhatsAppStatus? status = await _link.ServiceAsync(token);
        AgentView? view = null;
        if (status is { State: "running" } && _link.Agent is { } agent)
            view = (await agent.StatusAsync(token)).Value;
        IsOn = status?.Enabled == true;
        IsLinked = view is { Status: "open" };
        Qr = view?.Qr;
        (StateLine, StateTone) = status switch
        {
            null => ("The QuavaRix background service is not running.", "warning"),
            { Enabled: false } => ("WhatsApp is off.", "neutral"),
            _ when view is { Status: "open" } => ($"Linked: {(string.IsNullOrWhiteSpace(view.Name) ? "WhatsApp" : view.Name)} {FormatNumber(view.Me)}", "success"),
            _ when view?.Qr is not null => ("Scan the code with WhatsApp on the shop's phone: Linked devices → Link a device.", "warning"),
            _ => (status.Problem ?? "WhatsApp is starting…", "warning"),
        };
    }

    private bool CanSwitch() => !Busy && _link is not null && !IsTill;

    [RelayCommand(CanExecute = nameof(CanSwitch))]
    private async Task TurnOn()
    {
        Busy = true;
        try
        {
            if (await _link!.EnableAsync(_page.UserName ?? "admin") is null)
                _page.Toasts.Warning("The QuavaRix background service did not answer.", "WhatsApp");
            await _page.SetWhatsAppEnabledAsync(true);
            await RefreshAsync(default);
        }
        finally { Busy = false; }
    }

    [RelayCommand(CanExecute = nameof(CanSwitch))]
    private async Task TurnOff()
    {
        Busy = true;
        try
        {
            if (await _link!.DisableAsync() is null)
                _page.Toasts.Warning("The QuavaRix background service did not answer.", "WhatsApp");
            await _page.SetWhatsAppEnabledAsync(false);
            await RefreshAsync(default);
        }
        finally { Busy = false; }
    }
}
