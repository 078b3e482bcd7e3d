using System.Net.Http;
using QuavaRix.Desktop.Startup;
using QuavaRix.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>"Mobile app": the phones a shop owner can see their own data on, the shop's pairing
/// code, and how to remove a phone. Every line of it talks to the QuavaRix licence server,
/// so without internet the card offers next to nothing.</summary>
public sealed partial class MobileAppCard : ObservableObject
{
    private readonly SettingsViewModel _page;
    private System.Windows.Threading.DispatcherTimer? _tick;

    public MobileAppCard(SettingsViewModel page)
    {
        _page = page;
        // Starts as loading so the card shows neither the phone list nor the empty message until
        // the first LoadPhonesAsync has finished.
        _loadingPhones = true;
        _phones = Array.Empty<PhoneRow>();
    }

    [ObservableProperty] private bool _loadingPhones;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhones), nameof(NoPhones))] private IReadOnlyList<PhoneRow> _phones;

    /// <summary>The code on screen, or null before the owner asks for one.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowQr), nameof(ShowButton), nameof(ButtonLabel), nameof(Countdown), nameof(Urgent))]
    private string? _code;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowQr), nameof(ShowButton), nameof(ButtonLabel), nameof(Countdown), nameof(Urgent))]
    private DateTimeOffset? _expiresAt;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ButtonLabel))] private bool _loadingCode;

    [ObservableProperty] private string? _error;

    public string Intro => "See your customers, khata, recovery and stock on your phone — anywhere. Read-only: nothing on the phone can change your books.";

    /// <summary>
    /// Clamped at zero, so once the expiry time has passed the countdown reads 00:00 and never goes
    /// negative.
    /// </summary>
    private TimeSpan Remaining => ExpiresAt is { } e && e - _page.Backend.Clock.Now is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero;

    /// <summary>
    /// Expired means a code was shown and its time ran out; before any code exists nothing counts
    /// as expired, so the button keeps its first label.
    /// </summary>
    private bool IsExpired => Code is not null && Remaining <= TimeSpan.Zero;

    public bool ShowQr => Code is not null && !IsExpired;
    public bool ShowButton => !ShowQr;
    public string ButtonLabel => IsExpired ? "Show a new QR code" : "Show QR code";
    /// <summary>
    /// Minutes are taken from TotalMinutes so a code lasting over an hour still counts down
    /// correctly, e.g. 75 minutes 5 seconds shows "Expires in 75:05".
    /// </summary>
    public string Countdown => $"Expires in {(int)Remaining.TotalMinutes:00}:{Remaining.Seconds:00}";
    public bool Urgent => Remaining.TotalMinutes < 2;

    public bool HasPhones => !LoadingPhones && Phones.Count > 0;
    public bool NoPhones => !LoadingPhones && Phones.Count == 0;

    /// <summary>
    /// HasPhones and NoPhones also depend on the loading flag, so they must be raised here as well
    /// as when Phones changes.
    /// </summary>
    partial void OnLoadingPhonesChanged(bool value)
    {
        OnPropertyChanged(nameof(HasPhones));
        OnPropertyChanged(nameof(NoPhones));
    }

    private async Task<string?> TokenAsync()
    {
        var stored = await _page.Backend.Licence.LoadAsync();
        return stored.Token;
    }

    public async Task LoadPhonesAsync()
    {
        LoadingPhones = true;
        try
        {
            // Without an API the loading flag is still cleared by the finally block, so the card
            // settles on "no phones" rather than loading forever.
            if (_page.Backend.Api is not { } api)
            {
                return;
            }

            var result = await api.ListPhonesAsync(await TokenAsync());
            var now = _page.Backend.Clock.Now;
            // A failed answer keeps the rows already shown instead of emptying the list.
            Phones = result.IsOk
                ? result.Value.Select(p => new PhoneRow(this, p, now)).ToList()
                : Phones;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException)
        {
            AppLog.Warn($"Linked phones could not be read ({error.GetType().Name}).");
        }
        finally
        {
            LoadingPhones = false;
        }
    }

    [RelayCommand]
    private async Task ShowCode()
    {
        if (_page.Backend.Api is not { } api)
        {
            Error = "The licence server cannot be reached from this build of QuavaRix.";
            return;
        }

        LoadingCode = true;
        Error = null;
        try
        {
            // A code is only worth having if there is also a backup to read from, so the backup
            // is refreshed first -- in the background, so it cannot hold the QR up. Only when
            // unlocked: a code opens the database it is for, and that needs the session.
            if (_page.Backend.IsOpen && _page.Backend.CloudBackups is { } cloud)
            {
                // Not awaited, so a slow backup or a failing one never delays or breaks showing
                // the code.
                _ = Task.Run(() => cloud.AutoBackupIfNeededAsync(true));
            }

            var result = await api.RequestPairingCodeAsync(await TokenAsync());
            if (!result.IsOk)
            {
                Error = result.Error.Message;
                return;
            }

            // If the server gives no expiry, the current time is used, so the code counts as
            // expired on the next tick.
            Show(result.Value.Code, result.Value.ExpiresAtOr(_page.Backend.Clock.Now));
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException)
        {
            AppLog.Warn($"Pairing code could not be fetched ({error.GetType().Name}).");
            Error = "The QR code could not be fetched. Check the internet connection and try again.";
        }
        finally
        {
            LoadingCode = false;
        }
    }

    internal void Show(string code, DateTimeOffset expiresAt)
    {
        Code = code;
        ExpiresAt = expiresAt;

        // Any earlier timer is stopped first; otherwise two timers would keep ticking against the
        // same code.
        _tick?.Stop();
        _tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) =>
        {
            OnPropertyChanged(nameof(Countdown));
            OnPropertyChanged(nameof(Urgent));
            // The visibility properties are raised only once, at expiry, because before then the
            // code's visibility cannot change from one second to the next.
            if (IsExpired)
            {
                _tick?.Stop();
                OnPropertyChanged(nameof(ShowQr));
                OnPropertyChanged(nameof(ShowButton));
                OnPropertyChanged(nameof(ButtonLabel));
            }
        };
        _tick.Start();
    }

    internal async Task RemoveAsync(PhoneRow row)
    {
        var confirmed = await _page.AskAsync(
            "Remove this phone?",
            $"{row.Name} will stop showing your shop data the next time it refreshes. " +
            "Anything already downloaded onto it stays on that phone until it is opened again.",
            "Remove",
            true,
            "Keep it");
        if (!confirmed)
        {
            return;
        }

        if (_page.Backend.Api is not { } api)
        {
            return;
        }

        // The phone list is reloaded only after a successful removal, so a failed removal leaves
        // the rows as they were.
        var result = await api.RemovePhoneAsync(await TokenAsync(), row.Phone.Id);
        if (!result.IsOk)
        {
            _page.Toasts.Error(result.Error.Message, "Something went wrong");
            return;
        }

        await LoadPhonesAsync();
        _page.Toasts.Success("Phone removed.", "Done");
    }
}
