using System.Globalization;
using System.Text.Json;

namespace QuavaRix.Legacy;

/// <summary>
/// The 1.x program's <c>shared_preferences.json</c>: one JSON object whose keys carry Flutter's
/// <c>flutter.</c> prefix. Read-only; a missing file reads as empty, an unreadable one as empty
/// with its <see cref="FailureReason"/>.
/// </summary>
public sealed class LegacyPreferences
{
    private const string Prefix = "flutter.";

    private readonly Dictionary<string, JsonElement> _values;

    private LegacyPreferences(Dictionary<string, JsonElement> values, bool isLoaded, string? failureReason)
    {
        _values = values;
        IsLoaded = isLoaded;
        FailureReason = failureReason;
    }

    /// <summary>True when the file was there and read.</summary>
    public bool IsLoaded { get; }

    /// <summary>Why an existing file could not be read; null when it was read or is absent.</summary>
    public string? FailureReason { get; }

    public static LegacyPreferences Load(string path)
    {
        if (!File.Exists(path))
        {
            return new LegacyPreferences([], false, null);
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new LegacyPreferences([], false, "the preferences file is not a JSON object");
            }

            var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                values[property.Name] = property.Value.Clone();
            }

            return new LegacyPreferences(values, true, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LegacyPreferences([], false, ex.Message);
        }
    }

    /// <summary>The text stored under <paramref name="key"/> (without the <c>flutter.</c> prefix), or null.</summary>
    public string? GetString(string key) =>
        _values.TryGetValue(Prefix + key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public bool? GetBool(string key) =>
        _values.TryGetValue(Prefix + key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    public long? GetLong(string key)
    {
        if (!_values.TryGetValue(Prefix + key, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt64(out var number) => number,
            JsonValueKind.String when long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null,
        };
    }

    /// <summary>The licence the 1.x program activated (its <c>srv_*</c> keys).</summary>
    public LegacyLicenceFacts LicenceFacts => new(
        GetLong("srv_customer_id"),
        GetString("srv_license_key"),
        GetString("srv_shop_name"),
        GetString("srv_machine_id"),
        GetString("srv_expires_at"),
        GetBool("srv_is_trial"),
        GetString("srv_seen_max_date"),
        GetLong("srv_seat_limit"));

    /// <summary>The dashboard's hide-figures choice; null when never made.</summary>
    public bool? DashboardFiguresHidden => GetBool("dashboard_figures_hidden");

    public string? LastBackupAt => GetString("last_backup_at");

    public string? LastBackupStatus => GetString("last_backup_status");
}
