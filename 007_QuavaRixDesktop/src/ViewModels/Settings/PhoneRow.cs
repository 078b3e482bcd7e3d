using CommunityToolkit.Mvvm.Input;
using QuavaRix.Licensing;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>One row under "Phones able to log in": the phone's own name, how recently it asked,
/// and a Remove handed to the card.</summary>
public sealed partial class PhoneRow
{
    private readonly MobileAppCard _card;
    /// <summary>
    /// One moment shared by the row, so the label stays fixed and rows built together agree.
    /// </summary>
    private readonly DateTimeOffset _now;

    public PhoneRow(MobileAppCard card, LinkedPhone phone, DateTimeOffset now)
    {
        _card = card;
        _now = now;
        Phone = phone;
    }

    /// <summary>The phone's own record, as the server returned it.</summary>
    public LinkedPhone Phone { get; }

    public string Name => Phone.Name;

    public string LastUsed => "Last used " + LastSeenLabel(Phone.LastSeenAt, _now);

    public static string LastSeenLabel(string? lastSeenAt, DateTimeOffset now)
    {
        // A missing or unparseable timestamp shows "never".
        if (LicenceDates.TryParseInstant(lastSeenAt) is not { } at)
            return "never";
        var span = now - at;
        // Each band truncates: 90 seconds shows "1 min ago", 25 hours "1 days ago". A time after
        // now gives a negative span and so "just now".
        return span.TotalMinutes < 1 ? "just now"
            : span.TotalMinutes < 60 ? $"{(int)span.TotalMinutes} min ago"
            : span.TotalHours < 24 ? $"{(int)span.TotalHours} hr ago"
            : $"{(int)span.TotalDays} days ago";
    }

    [RelayCommand]
    private Task Remove() => _card.RemoveAsync(this);
}
