using System.Globalization;
using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// This PC's licence as the local licence record holds it: the key, the machine ID, the shop and how long
/// it runs, with a way to change the key.
/// </summary>
public sealed partial class LicenceCard : ObservableObject
{
    private readonly SettingsViewModel _page;

    /// <summary>
    /// Every property derived from the record is listed here, so one assignment of State refreshes
    /// the whole banner and key line.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActivated), nameof(IsNotActivated), nameof(KeyText),
        nameof(ShopName), nameof(HasShop), nameof(BannerTitle), nameof(BannerDetail), nameof(BannerTone), nameof(BannerIcon))]
    private LicenceState? _state;

    [ObservableProperty]
    private bool _loading = true;

    [ObservableProperty]
    private string _machineId = string.Empty;

    public LicenceCard(SettingsViewModel page)
    {
        _page = page;
    }

    /// <summary>An activated licence — trial or paid.</summary>
    public bool IsActivated => State?.IsActivated == true;

    /// <summary>
    /// Reads Loading, which does not notify this name, so LoadAsync raises it by hand when loading
    /// ends. Tills never show the not-activated prompt.
    /// </summary>
    public bool IsNotActivated => !Loading && !IsActivated && !IsTill;

    public bool IsTill => _page.Backend.IsTill;

    /// <summary>The key, formatted for reading: four characters per group.</summary>
    public string KeyText => Pretty(State?.LicenceKey ?? string.Empty) is { Length: > 0 } ? Pretty(State?.LicenceKey ?? string.Empty) : "—";

    public string MachineIdText => MachineId.Length > 0 ? MachineId : "—";

    public string? ShopName => State?.ShopName is { Length: > 0 } ? State.ShopName : null;

    public bool HasShop => ShopName is not null;

    /// <summary>
    /// Truncates toward zero, so 23 hours left gives 0 and 47 hours gives 1; an expiry 10 hours
    /// past also gives 0, not -1, so "ended" starts only after a full day past. Null means no end
    /// date, which reads as lifetime for paid licences.
    /// </summary>
    private int? DaysLeft => State?.ExpiryInstant is { } until ? (int)(until - _page.Backend.Clock.Now).TotalDays : null;

    /// <summary>
    /// Plain words: how long is left, or what it ran out as.
    /// </summary>
    public string BannerTitle => State?.IsTrial == true
        ? (DaysLeft is { } d && d < 0 ? "Free trial ended" : "Free trial")
        : DaysLeft is null
            ? "Licensed — lifetime"
            : "Licensed";

    public string BannerDetail
    {
        get
        {
            if (State?.IsTrial == true)
            {
                return DaysLeft switch
                {
                    < 0 => "Buy a licence to keep using QuavaRix.",
                    0 => "Ends today.",
                    1 => "1 day left.",
                    { } d => $"{d} days left.",
                    null => "No end date recorded.",
                };
            }

            if (State?.ExpiryInstant is not { } until)
                return "This licence does not expire.";

            // Same truncation as DaysLeft; under 30 whole days adds the renew hint, including a
            // date already past.
            var days = (int)(until - _page.Backend.Clock.Now).TotalDays;
            // Fixed day/month/year with the invariant culture, whatever the PC's regional format.
            return $"Valid until {until.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}{(days < 30 ? "  ·  renew soon" : string.Empty)}";
        }
    }

    public string BannerTone => State?.IsTrial == true
        ? (DaysLeft is { } d && d < 0 ? "danger" : "warning")
        : "brand";

    public string BannerIcon => State?.IsTrial == true
        ? (DaysLeft is { } d && d < 0 ? "clock-alert" : "clock")
        : "badge-check";

    /// <summary>
    /// Example: "ab12cd34ef" becomes "AB12-CD34-EF"; the last group may be short. Under 8 bare
    /// characters the input comes back unchanged, dashes and case included.
    /// </summary>
    public static string Pretty(string key)
    {
        // Normalised to the bare upper-case form, then regrouped in fours; short keys are shown as stored.
        var bare = key.Replace("-", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (bare.Length < 8)
            return key;
        return string.Join('-',
            Enumerable.Range(0, (bare.Length + 3) / 4)
                .Select(i => bare.Substring(i * 4, Math.Min(4, bare.Length - i * 4))));
    }

    public async Task LoadAsync()
    {
        Loading = true;
        try
        {
            // ConfigureAwait(true) keeps the property sets on the UI thread that raised them.
            State = await _page.Backend.Licence.LoadAsync().ConfigureAwait(true);
            // Machine ID is read on a worker thread so the card stays responsive while it is
            // worked out.
            MachineId = await Task.Run(() => _page.Backend.Machine.GetMachineId()).ConfigureAwait(true);
        }
        finally
        {
            // Runs even if loading throws, so the card never stays stuck in the loading state;
            // State and MachineId then keep whatever was set before the failure.
            Loading = false;
            OnPropertyChanged(nameof(IsNotActivated));
            OnPropertyChanged(nameof(MachineIdText));
        }
    }

    [RelayCommand]
    private void CopyKey() => Copy("Licence key", KeyText);

    [RelayCommand]
    private void CopyMachineId() => Copy("Machine ID", MachineId);

    private void Copy(string label, string value)
    {
        // Empty values and the "—" placeholder are never copied, and a failed clipboard write
        // shows no toast.
        if (value.Length <= 0 || value == "—" || !Support.ClipboardText.TryCopy(value))
            return;

        _page.Toasts.Info($"{label} copied", "Info");
    }

    /// <summary>Only the key changes here; the shop data is not touched.</summary>
    [RelayCommand]
    private async Task ChangeKey()
    {
        if (!await _page.AskAsync(
                "Change licence key",
                "You will be asked for a licence key, as when the software was first installed.\n\nYour shop data is not touched. If the new key is not accepted, the one you are using now stays in place.",
                "Continue", false, "Cancel").ConfigureAwait(true))
            return;

        // Without a licence gate the key cannot be checked, so the dialog is not opened.
        if (_page.Backend.Gate is not { } gate)
        {
            _page.Toasts.Error("The licence server cannot be reached from this build of QuavaRix.", "Something went wrong");
            return;
        }

        // The same LicenceViewModel the entry screen uses.
        var changed = await _page.ShowAsync<bool>(new KeyChangeDialog(gate, _page.Backend.Machine, _page.Backend.Activated))
            .ConfigureAwait(true);
        // A dialog closed with Keep returns false and gives no toast, but the reload below still
        // runs.
        if (changed)
            _page.Toasts.Success("Licence key changed.", "Done");

        // Whatever happened, show what the local record says now.
        await LoadAsync().ConfigureAwait(true);
    }
}

/// <summary>
/// The licence entry screen's own model in a dialog: a key activated there closes it with true,
/// and Keep leaves without changing anything.
/// </summary>
public sealed partial class KeyChangeDialog : SystemDialog<bool>
{
    public KeyChangeDialog(LicenceGate gate, IMachineIdentity machine, Func<string, Task>? activated)
    {
        // Only the activation callback is supplied; on success it runs the host's activated hook
        // first, then closes the dialog with true.
        Licence = new LicenceViewModel(
            gate,
            machine,
            null,
            null,
            async shopName =>
            {
                if (activated is not null)
                    await activated(shopName).ConfigureAwait(true);
                // Completes only after the hook finishes, so the reload in ChangeKey sees the new
                // record.
                Complete(true);
            },
            null);
    }

    /// <summary>The model driving the panel.</summary>
    public LicenceViewModel Licence { get; }

    public override string Title => "Change licence key";

    public override string Icon => "key-round";

    public override double Width => 500;

    [RelayCommand]
    private void Keep() => Cancel();
}
