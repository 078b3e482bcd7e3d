using System.Globalization;
using QuavaRix.Data;
using QuavaRix.Domain.WhatsApp;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// כרטיס הודעות הוואטסאפ בהגדרות: כלל ותבנית לכל אירוע, קצב שליחה,
/// מגבלה יומית, שעות שקט ותזכורות על חוב.
/// </summary>
public sealed partial class WhatsAppRulesCard : ObservableObject
{
    private readonly Func<AgroDatabase?> _database;
    private readonly Func<bool> _isAdmin;
    private readonly Action<string>? _saved;
    private WhatsAppRules _loaded = WhatsAppRules.Default;

    /// <summary>השורות, בסדר שלהן — כל שורה היא כלל אחד.</summary>
    [ObservableProperty]
    private IReadOnlyList<WhatsAppRuleRow> _rows = Array.Empty<WhatsAppRuleRow>();

    /// <summary>כמה שניות בין הודעה להודעה.</summary>
    [ObservableProperty]
    private WhatsAppChoice? _pause;

    /// <summary>סוגי הרווח בין הודעה להודעה: <c>(שניות, שם לתצוגה)</c>.</summary>
    public IReadOnlyList<WhatsAppChoice> Pauses { get; }

    /// <summary>תחילת שעות השקט.</summary>
    [ObservableProperty]
    private WhatsAppChoice? _quietFrom;

    /// <summary>השעות, בשביל שעות השקט.</summary>
    public IReadOnlyList<WhatsAppChoice> Hours { get; }

    /// <summary>סוף שעות השקט.</summary>
    [ObservableProperty]
    private WhatsAppChoice? _quietUntil;

    /// <summary>כמה הודעות ביום — מספר שלם פשוט.</summary>
    [ObservableProperty]
    private string _dailyLimit = "200";

    /// <summary>אחרי כמה ימים בלי תשלום מותר להזכיר.</summary>
    [ObservableProperty]
    private string _reminderAfterDays = "30";

    /// <summary>רק אם החוב לפחות כך וכך.</summary>
    [ObservableProperty]
    private string _reminderMinAmount = "500";

    /// <summary>כל כמה ימים מותר להזכיר שוב לאותו לקוח.</summary>
    [ObservableProperty]
    private string _reminderEveryDays = "15";

    /// <summary>שורת שגיאה — ריקה כל עוד הכל תקין.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>האם שמירה באמצע.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _saving;

    /// <summary>האם מותר לשנות הגדרות.</summary>
    public bool IsAdmin => _isAdmin();

    /// <summary>האם יש שגיאה להציג.</summary>
    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    /// <summary>הערת זהירות על קצב השליחה ושעות השקט.</summary>
    public string SafetyNote =>
        "Slower is safer for your number: WhatsApp watches new numbers that " +
        "send many messages quickly. Messages made in the quiet hours wait " +
        "until the morning.";

    public WhatsAppRulesCard(Func<AgroDatabase?> database, Func<bool> isAdmin, Action<string>? saved = null)
    {
        _database = database;
        _isAdmin = isAdmin;
        _saved = saved;
        Pauses = new[] { 10, 15, 20, 30, 45, 60, 90, 120 }
            .Select(s => new WhatsAppChoice(s.ToString(CultureInfo.InvariantCulture), $"{s} seconds"))
            .ToList();
        Hours = Enumerable.Range(0, 24)
            .Select(h => new WhatsAppChoice(h.ToString(CultureInfo.InvariantCulture), HourLabel(h)))
            .ToList();
        // Fills every field with the defaults so the card is usable before LoadAsync finishes.
        Apply(WhatsAppRules.Default);
    }

    /// <summary>שם לתצוגה של שעה ביום.</summary>
    public static string HourLabel(int hour) => hour switch
    {
        0 => "12 midnight",
        12 => "12 noon",
        < 12 => $"{hour} AM",
        _ => $"{hour - 12} PM",
    };

    /// <summary>טוען את הכללים מהמסד.</summary>
    public async Task LoadAsync()
    {
        // Without a database the card keeps the default rules set in the constructor.
        var db = _database();
        if (db is null)
            return;
        Apply(await Task.Run(() => WhatsAppRules.Read(db)));
    }

    /// <summary>ממלא את הכרטיס מהכללים.</summary>
    internal void Apply(WhatsAppRules rules)
    {
        _loaded = rules;
        Rows = WhatsAppEvents.All
            .Select(k => new WhatsAppRuleRow(k, rules.For(k)))
            .ToList();
        // Picks the listed pause closest to the stored one, so a stored value that is not offered
        // still shows a choice: 25 seconds is 5 from both 20 and 30, and MinBy keeps the first,
        // 20.
        Pause = Pauses.MinBy(p => Math.Abs(int.Parse(p.Key, CultureInfo.InvariantCulture) - rules.PauseSeconds));
        DailyLimit = rules.DailyLimit.ToString(CultureInfo.InvariantCulture);
        // The stored hour is used as a list index, so it must be 0 to 23 or this throws.
        QuietFrom = Hours[rules.QuietFrom];
        QuietUntil = Hours[rules.QuietUntil];
        ReminderAfterDays = rules.ReminderAfterDays.ToString(CultureInfo.InvariantCulture);
        // Shows up to two decimals and drops trailing zeros: 500.50 shows as "500.5", 500 as
        // "500".
        ReminderMinAmount = rules.ReminderMinAmount.ToString("0.##", CultureInfo.InvariantCulture);
        ReminderEveryDays = rules.ReminderEveryDays.ToString(CultureInfo.InvariantCulture);
        Error = null;
    }

    /// <summary>מחליף את התבניות של כל הכללים לברירת המחדל באורדו.</summary>
    [RelayCommand]
    private void UseUrdu() => SetTexts(urdu: true);

    /// <summary>מחליף את התבניות של כל הכללים לברירת המחדל באנגלית.</summary>
    [RelayCommand]
    private void UseEnglish() => SetTexts(urdu: false);

    private void SetTexts(bool urdu)
    {
        // Overwrites every row's text, including rules that are off, with no confirmation.
        foreach (var row in Rows)
            row.Template = WhatsAppTemplates.DefaultFor(row.Kind, urdu);
    }

    /// <summary>בודק את מה שהוקלד ומחזיר את הכללים, או שגיאה.</summary>
    internal (WhatsAppRules? Rules, string Error) Read()
    {
        // Checks run in screen order and stop at the first failure, so only one message shows at a
        // time; a trimmed blank field fails the parse and gets the same message as an out-of-range
        // number.
        if (!int.TryParse(DailyLimit.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dailyLimit)
            || dailyLimit is < 1 or > 1000)
            return (null, "Messages a day: a number from 1 to 1000.");
        if (!int.TryParse(ReminderAfterDays.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var afterDays)
            || afterDays is < 1 or > 365)
            return (null, "Reminder after: a number of days from 1 to 365.");
        if (!int.TryParse(ReminderEveryDays.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var everyDays)
            || everyDays is < 1 or > 90)
            return (null, "Reminder again every: a number of days from 1 to 90.");
        // Zero is allowed, which means any debt qualifies for a reminder.
        if (!decimal.TryParse(ReminderMinAmount.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var minAmount)
            || minAmount < 0)
            return (null, "Reminder only when the udhaar is at least: an amount.");

        // Only rules that are switched on need text; a switched-off rule may keep an empty
        // template.
        var blank = Rows.FirstOrDefault(r => r.On && string.IsNullOrWhiteSpace(r.Template));
        if (blank is not null)
            return (null, $"{blank.Label}: write the message, or turn it off.");

        // Applies only to rules that offer bill kinds; such a rule with none ticked is rejected
        // while it is on.
        var noBill = Rows.FirstOrDefault(r => r.On && r.HasBillTypes
            && r.BillTypes.All(t => !t.IsShown));
        if (noBill is not null)
            return (null, $"{noBill.Label}: tick at least one kind of bill, or turn it off.");

        // Starts from the last loaded or saved rules so any field this card does not edit is
        // carried through unchanged; the null fallbacks 20, 22 and 8 apply only when nothing is
        // picked.
        return (_loaded with
        {
            Rules = Rows.ToDictionary(r => r.Kind, r => r.ToRule(), StringComparer.Ordinal),
            PauseSeconds = int.Parse(Pause?.Key ?? "20", CultureInfo.InvariantCulture),
            DailyLimit = dailyLimit,
            QuietFrom = int.Parse(QuietFrom?.Key ?? "22", CultureInfo.InvariantCulture),
            QuietUntil = int.Parse(QuietUntil?.Key ?? "8", CultureInfo.InvariantCulture),
            ReminderAfterDays = afterDays,
            ReminderEveryDays = everyDays,
            ReminderMinAmount = minAmount,
        }, null);
    }

    /// <summary>
    /// Blocks a second save while one is running and keeps non-admins from saving; IsAdmin is asked
    /// each time, not cached.
    /// </summary>
    private bool CanSave() => !Saving && IsAdmin;

    /// <summary>שומר את הכללים במסד.</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        var (rules, problem) = Read();
        if (rules is null)
        {
            Error = problem;
            return;
        }
        // Checked after validation, so input errors still show when there is no database.
        var db = _database();
        if (db is null)
            return;

        Saving = true;
        try
        {
            // The master on/off switch is re-read from the database inside the same background
            // task and kept as stored, so saving this card never turns sending on or off.
            await Task.Run(() =>
            {
                // המתג הראשי לא משתנה כאן — נשמר מה שכבר רשום במסד.
                WhatsAppRules.Write(db, rules with
                {
                    Enabled = WhatsAppRules.Read(db).Enabled,
                });
            });
            // Becomes the base for the next Read, so later saves build on what was just written.
            _loaded = rules;
            Error = null;
            _saved?.Invoke("WhatsApp messages saved.");
        }
        finally
        {
            // Runs even if the write throws, so the Save button is enabled again.
            Saving = false;
        }
    }
}
