using QuavaRix.Counters;
using QuavaRix.Counters.Host;
using QuavaRix.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>One paired counter as the settings page shows it: its name can be changed, it can be
/// removed, and a counter that has never connected says so rather than showing a blank address.</summary>
public sealed partial class TillRow : ObservableObject
{
    private readonly ConnectedTill? _live;
    private readonly DateTimeOffset _now;
    private readonly CountersSection _owner;

    public TillRow(PairedCounter counter, ConnectedTill? live, DateTimeOffset now, CountersSection owner)
    {
        _live = live;
        _now = now;
        _owner = owner;
        Counter = counter;
        _editName = counter.Name;
        _editTag = counter.Tag;
    }

    public PairedCounter Counter { get; }

    public string Name => Counter.Name;
    public string Tag => Counter.Tag;

    /// <summary>The bill series the counter writes, in words rather than as a bare number.</summary>
    public string Series => Counter.IsLegacy
        ? $"Bills INV-{Counter.Tag}-00001 (old QuavaRix)"
        : $"Tag {Counter.Tag} · the shop's one bill sequence";

    public bool IsLegacy => Counter.IsLegacy;
    public bool IsConnected => _live is not null;

    /// <summary>
    /// Uses the live connection when there is one; otherwise the stored last-seen text, and a
    /// counter with no readable date says it has never connected.
    /// </summary>
    public string Status => _live is not null
        ? $"Connected · {_live.Address}"
        : Counter.LastSeenAt is { Length: > 0 } seen && LegacyDates.TryParse(seen) is { } at
            ? $"Not connected · last seen {Ago(_now.LocalDateTime - at)}" + (Counter.LastAddress is { } address ? $" at {address}" : string.Empty)
            : "Not connected yet";

    /// <summary>An old one cannot take any part of a bill, so it says what to do about it rather
    /// than just refusing it.</summary>
    public string? LegacyNote => IsLegacy ? "Older QuavaRix Multi-Counter: update this PC to QuavaRix V2." : null;

    /// <summary>Which version the counter said it was, for every counter V2 knows about rather
    /// than only a legacy one; before it has connected since this was recorded, it is still known
    /// where the pairing brought the number with it.</summary>
    public string Version => VersionText(_live?.AppVersion ?? Counter.AppVersion);

    /// <summary>
    /// The empty string counts as unknown, the same as null, so a blank version is never shown as
    /// "QuavaRix ".
    /// </summary>
    internal static string VersionText(string? version) => version switch
    {
        null or "" => "Version not known yet",
        "legacy" or "1.x" => "QuavaRix Multi-Counter 1.x",
        var v => $"QuavaRix {v}",
    };

    [RelayCommand]
    private void Edit()
    {
        // Each edit starts from the saved name and tag, dropping anything typed into an earlier
        // cancelled edit.
        EditName = Name;
        EditTag = Tag;
        EditError = null;
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit() => IsEditing = false;

    [RelayCommand]
    private Task Save() => _owner.RenameAsync(this);

    [RelayCommand]
    private Task Remove() => _owner.RemoveAsync(this);

    /// <summary>
    /// Every step is rounded down, e.g. 90 minutes shows "1 hours ago" and 47 hours shows "1 days
    /// ago".
    /// </summary>
    private static string Ago(TimeSpan span) => span switch
    {
        { TotalMinutes: < 2 } => "just now",
        { TotalHours: < 1 } => $"{(int)span.TotalMinutes} minutes ago",
        { TotalDays: < 1 } => $"{(int)span.TotalHours} hours ago",
        _ => $"{(int)span.TotalDays} days ago",
    };

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _editName;
    [ObservableProperty] private string _editTag;
    [ObservableProperty] private string? _editError;
}

/// <summary>One turned-away connection, in words a cashier can act on.</summary>
public sealed class RefusedTillRow
{
    private readonly DateTimeOffset _now;

    public RefusedTillRow(RefusedTill refused, DateTimeOffset now)
    {
        _now = now;
        Refused = refused;
    }

    public RefusedTill Refused { get; }

    public string Who => Refused.Name is { Length: > 0 } name ? $"{name} · {Refused.Address}" : Refused.Address;
    public string Version => TillRow.VersionText(Refused.AppVersion);

    public string Reason => ReasonOf(Refused.Code, Refused.IsLegacy);
    public string Detail => Refused.Message;

    public string When
    {
        get
        {
            // Unlike TillRow.Ago there is no day step here, so a refusal two days old shows "48
            // hours ago".
            var span = _now - Refused.At;
            var ago = span switch
            {
                { TotalMinutes: < 2 } => "just now",
                { TotalHours: < 1 } => $"{(int)span.TotalMinutes} minutes ago",
                _ => $"{(int)span.TotalHours} hours ago",
            };
            // The try count is shown only when the same counter was turned away more than once.
            return Refused.Times > 1 ? $"{ago} · {Refused.Times} tries" : ago;
        }
    }

    /// <summary>What the cashier at the counter is shown when it is turned away. The codes are
    /// the wire contract; a legacy 1.x client on the old protocol is told to update.</summary>
    public static string ReasonOf(string code, bool legacy)
    {
        // This is checked before the general table so that an old 1.x client gets a direct
        // instruction rather than the generic "Version mismatch".
        if (legacy && code == "protocol_mismatch")
        {
            return "Old QuavaRix Multi-Counter 1.x: update it to QuavaRix V2";
        }

        // Codes the table does not know are shown as they are, so a new server code still appears
        // as text instead of disappearing.
        var labelled = code switch
        {
            "update_this_pc" => "Version mismatch: the till is older",
            "update_main_counter" => "Version mismatch: this main counter is older",
            "protocol_mismatch" => "Version mismatch",
            "not_paired" => "Not paired, or removed",
            "bad_pairing_code" => "Wrong or expired pairing code",
            "seat_limit_reached" => "No free till seat on the licence",
            "licence_locked" => "This main counter's licence is not active",
            "single_counter_licence" => "The licence is for one counter",
            _ => code,
        };
        return legacy ? $"Old QuavaRix 1.x · {labelled}" : labelled;
    }
}
