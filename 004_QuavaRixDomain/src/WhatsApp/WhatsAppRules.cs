using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Data;
using QuavaRix.Domain.Settings;
namespace QuavaRix.Domain.WhatsApp;
/// <summary>
/// The whole WhatsApp setup: which things get a message, the wording, and the
/// shape the helper plays them in.
///
/// It lives as one JSON value in the settings table. Off until the owner
/// switches it on.
/// </summary>
public sealed record WhatsAppRules
{
    public const string SettingKey = "whatsapp_rules";

    /// <summary>
    /// One shared options instance for both writing and reading the stored value.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    /// <summary>
    /// Keys are compared ordinally, so "Sale" and "sale" are different kinds.
    /// </summary>
    [JsonPropertyName("rules")]
    public Dictionary<string, WhatsAppRule> Rules { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Seconds the helper waits between two messages. The cap is not
    /// decoration: WhatsApp has no API for a desktop client, so the pacing is
    /// all there is between a shop and a ban.</summary>
    [JsonPropertyName("pause_seconds")]
    public int PauseSeconds { get; init; } = 20;

    /// <summary>
    /// Clamped keeps this between 1 and 1000, so zero can never mean no limit.
    /// </summary>
    [JsonPropertyName("daily_limit")]
    public int DailyLimit { get; init; } = 200;

    /// <summary>Local hours in which no message goes out - no message wakes
    /// a customer at night.</summary>
    [JsonPropertyName("quiet_from")]
    public int QuietFrom { get; init; } = 22;

    /// <summary>
    /// QuietUntil may be smaller than QuietFrom: 22 to 8 spans midnight. Clamped keeps each in 0 to
    /// 23 but never forces an order.
    /// </summary>
    [JsonPropertyName("quiet_until")]
    public int QuietUntil { get; init; } = 8;

    /// <summary>Days before an open balance counts as late.</summary>
    [JsonPropertyName("reminder_after_days")]
    public int ReminderAfterDays { get; init; } = 30;

    /// <summary>Smallest balance worth a reminder.</summary>
    [JsonPropertyName("reminder_min_amount")]
    public decimal ReminderMinAmount { get; init; } = 500m;

    /// <summary>How often one customer can be reminded at all - the guard
    /// against chasing someone every day they do not pay.</summary>
    [JsonPropertyName("reminder_every_days")]
    public int ReminderEveryDays { get; init; } = 15;

    /// <summary>The defaults a shop starts with. A picture for a sale and text
    /// for receipts and sale returns; everything else is off until the owner
    /// wants it, because a message nobody asked for is how a number gets
    /// blocked.</summary>
    public static WhatsAppRules Default { get; } = new()
    {
        Rules = new(StringComparer.Ordinal)
        {
            ["sale"]             = new() { On = true,  Content = "image", Template = WhatsAppTemplates.DefaultFor("sale") },
            ["receipt"]          = new() { On = true,  Content = "text",  Template = WhatsAppTemplates.DefaultFor("receipt") },
            ["reminder"]         = new() { On = false, Content = "text",  Template = WhatsAppTemplates.DefaultFor("reminder") },
            ["sale_return"]      = new() { On = true,  Content = "text",  Template = WhatsAppTemplates.DefaultFor("sale_return") },
            ["wholesale"]        = new() { On = false, Content = "pdf",   Template = WhatsAppTemplates.DefaultFor("wholesale") },
            ["shop_receipt"]     = new() { On = false, Content = "text",  Template = WhatsAppTemplates.DefaultFor("shop_receipt") },
            ["wholesale_return"] = new() { On = false, Content = "text",  Template = WhatsAppTemplates.DefaultFor("wholesale_return") },
            ["booking"]          = new() { On = false, Content = "text",  Template = WhatsAppTemplates.DefaultFor("booking") },
        },
    };

    /// <summary>
    /// A kind missing from the stored rules falls back to its default, then to an empty rule, so a
    /// kind added later still behaves as shipped until the owner saves a change.
    /// </summary>
    public WhatsAppRule For(string kind) =>
        Rules.TryGetValue(kind, out var rule) ? rule : Default.Rules.GetValueOrDefault(kind) ?? new();

    /// <summary>Keep every stored value in range, so a hand-edited setting
    /// cannot make sends instant.</summary>
    public WhatsAppRules Clamped() => this with
    {
        PauseSeconds       = Math.Clamp(PauseSeconds, 10, 120),
        DailyLimit         = Math.Clamp(DailyLimit, 1, 1000),
        QuietFrom          = Math.Clamp(QuietFrom, 0, 23),
        QuietUntil         = Math.Clamp(QuietUntil, 0, 23),
        ReminderAfterDays  = Math.Clamp(ReminderAfterDays, 1, 365),
        ReminderEveryDays  = Math.Clamp(ReminderEveryDays, 1, 90),
        ReminderMinAmount  = Math.Max(0m, ReminderMinAmount),
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>An empty or damaged setting is the defaults, not an error: a
    /// shop whose WhatsApp self-destructs on the morning of a pilot has a
    /// cashier who will never let anyone try again.</summary>
    public static WhatsAppRules Parse(string? json)
    {
        // Null, empty and whitespace all mean the setting was never saved.
        if (string.IsNullOrWhiteSpace(json)) return Default;
        try
        {
            // Unknown properties are ignored and missing ones keep their initialiser values, so an
            // older saved value still loads.
            var parsed = JsonSerializer.Deserialize<WhatsAppRules>(json, Json);
            // Every parsed value is clamped here, so callers never see an out-of-range pause or
            // limit from a hand-edited row.
            return parsed is null
                ? Default
                : (parsed with
                {
                    // A JSON null under "rules" deserializes to null, which
                    // cannot be copied; it stands for no rules at all.
                    Rules = new Dictionary<string, WhatsAppRule>(parsed.Rules ?? new(), StringComparer.Ordinal),
                }).Clamped();
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught; any other exception still reaches the caller.
            return Default;
        }
    }

    public static WhatsAppRules Read(DbSession session) =>
        Parse(SettingsRepository.Get(session, SettingKey));

    public static WhatsAppRules Read(AgroDatabase database) => database.Read(session => Read(session));

    /// <summary>
    /// Values are clamped before saving as well as on reading, so the stored JSON always holds what
    /// is in force.
    /// </summary>
    public static void Write(AgroDatabase database, WhatsAppRules rules) =>
        database.Write(session => SettingsRepository.Set(session, SettingKey, rules.Clamped().ToJson()));
}

/// <summary>Phone numbers in the form WhatsApp wants, read safely.
///
/// A Pakistani number goes out only as 92 followed by a mobile code; a
/// number from any other country goes out only when it was written with a
/// plus or 00.</summary>
public static class WhatsAppNumbers
{
    /// <summary>The digits WhatsApp wants, or null when the number is not one
    /// we would send to blind.
    ///
    /// 03001234567 is what people carry; 3001234567 is what they type without
    /// the 0; 923001234567 is already right. Any other country goes through
    /// only when the number was written with plus or 00.</summary>
    public static string? Normalise(string? raw)
    {
        // Blank or null input means no number at all, never an empty string.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        // Decided before the digits are stripped, since the plus is lost with them. It keeps a
        // ten-digit foreign number starting with 3 from being taken for a bare Pakistani mobile.
        var explicitlyInternational = trimmed.StartsWith('+') || trimmed.StartsWith("00", StringComparison.Ordinal);
        // Only ASCII digits survive, so spaces, dashes and brackets drop out: "+92 300-1234567"
        // becomes 923001234567.
        var digits = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        // 00 is how an international call is dialled: 00923001234567 is our number.
        if (digits.StartsWith("00", StringComparison.Ordinal)) digits = digits[2..];
        if (digits.Length == 11 && digits.StartsWith("03", StringComparison.Ordinal))
            digits = "92" + digits[1..];
        else if (digits.Length == 10 && digits.StartsWith('3') && !explicitlyInternational)
            // Bare mobile, no country code and no plus: this is a Pakistani
            // number as the owner wrote it.
            digits = "92" + digits;
        // A number starting with 92 is ours only when it reads 92 + mobile.
        if (digits.StartsWith("92", StringComparison.Ordinal))
        {
            // The third digit must be 3, the Pakistani mobile prefix; 92 followed by eleven
            // digits, or by a landline code, comes back null rather than going out to a stranger.
            return digits.Length == 12 && digits[2] == '3' ? digits : null;
        }
        // Without a plus or 00 a number that is not Pakistani is refused; with one it still needs
        // 10 to 15 digits.
        return explicitlyInternational && digits.Length is >= 10 and <= 15
            ? digits
            : null;
    }
}

/// <summary>The messages a shop sends, with the words in the shop's own hand.
///
/// Placeholders are written {like_this}; one with no value is left as it
/// stands.</summary>
public static partial class WhatsAppTemplates
{
    /// <summary>What placeholders a kind can use, with a plain description
    /// of each.</summary>
    public static IReadOnlyList<(string Key, string What)> Fields(string kind) =>
    [
        ("customer", "Customer's name"),
        ("shop", "Your shop's name"),
        ("shop_phone", "Your shop's phone"),
        ("date", "The date"),
        .. (IEnumerable<(string Key, string What)>)(kind switch
        {
            "sale" or "wholesale" =>
            [
                ("invoice", "Bill number"), ("total", "Bill total"),
                ("paid", "Paid now"), ("balance", "Left on this bill"), ("khata", "Total udhaar now"),
            ],
            "receipt" or "shop_receipt" => [("amount", "Amount received"), ("khata", "Udhaar left")],
            "reminder" => [("khata", "Udhaar due"), ("days", "Days since it started")],
            "sale_return" or "wholesale_return" =>
                [("return_no", "Return number"), ("amount", "Return value"), ("invoice", "Bill number"), ("khata", "Udhaar now")],
            "booking" => [("booking_no", "Booking number"), ("total", "Booking value"), ("advance", "Advance held")],
            _ => [],
        }),
    ];

    /// <summary>The first-run wording, in English or in Urdu.</summary>
    public static string DefaultFor(string kind, bool urdu = false) => kind switch
    {
        "sale" => urdu
            ? "السلام علیکم {customer}! {shop} سے خریداری کا شکریہ۔ بل {invoice}: {total} روپے، ادا شدہ {paid} روپے۔ آپ کا کل ادھار {khata} روپے ہے۔"
            : "Assalam o Alaikum {customer}! Thank you for shopping at {shop}. Bill {invoice}: Rs {total}, paid Rs {paid}. Your total udhaar is Rs {khata}.",
        "wholesale" => urdu
            ? "السلام علیکم {customer}! {shop} کا بل {invoice}: {total} روپے، ادا شدہ {paid} روپے۔ بقایا {khata} روپے۔"
            : "Assalam o Alaikum {customer}! Your bill {invoice} from {shop}: Rs {total}, paid Rs {paid}. Balance Rs {khata}.",
        "receipt" or "shop_receipt" => urdu
            ? "السلام علیکم {customer}! {shop} کو {amount} روپے وصول ہو گئے، شکریہ۔ باقی ادھار: {khata} روپے۔"
            : "Assalam o Alaikum {customer}! {shop} has received Rs {amount}. Thank you. Udhaar left: Rs {khata}.",
        "reminder" => urdu
            ? "السلام علیکم {customer}! {shop} کی طرف سے یاد دہانی: آپ کے کھاتے میں {khata} روپے باقی ہیں۔ براہ کرم جلد ادا کریں۔ رابطہ: {shop_phone}"
            : "Assalam o Alaikum {customer}! A kind reminder from {shop}: Rs {khata} is due on your account. Please pay at your earliest. Call {shop_phone}.",
        "sale_return" or "wholesale_return" => urdu
            ? "السلام علیکم {customer}! {shop} نے {amount} روپے کا مال واپس لے لیا (واپسی {return_no})۔ اب ادھار: {khata} روپے۔"
            : "Assalam o Alaikum {customer}! {shop} has taken back goods worth Rs {amount} (return {return_no}). Udhaar now: Rs {khata}.",
        "booking" => urdu
            ? "السلام علیکم {customer}! {shop} میں آپ کی بکنگ {booking_no}: {total} روپے، جمع ایڈوانس {advance} روپے۔"
            : "Assalam o Alaikum {customer}! Your booking {booking_no} at {shop}: Rs {total}, advance held Rs {advance}.",
        _ => "{shop}",
    };

    /// <summary>
    /// A name with no value keeps its braces, so a missing field shows in the message instead of
    /// vanishing silently. Only lowercase letters and underscores match, so {Customer} is never
    /// filled.
    /// </summary>
    public static string Render(string template, IReadOnlyDictionary<string, string> values) =>
        FieldPattern().Replace(template ?? string.Empty,
            m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value).Trim();

    /// <summary>
    /// Whole amounts lose the decimals: 1500 gives "1,500" and 1500.5 gives "1,500.50". Invariant
    /// culture keeps the separators the same on every machine.
    /// </summary>
    public static string Money(decimal value) =>
        value == decimal.Truncate(value)
            ? value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Group 1 is the name between the braces, used as the lookup key.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\{([a-z_]+)\}")]
    private static partial System.Text.RegularExpressions.Regex FieldPattern();
}
