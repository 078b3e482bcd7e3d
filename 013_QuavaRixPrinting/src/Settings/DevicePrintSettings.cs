/*
 * Keeps a till's thermal print preferences in an indented snake_case JSON file. Load falls back to
 * Default when the file is missing, unreadable or malformed, and clamps the column count into
 * 24–64. Save writes a sibling temporary file first and then moves it over the target.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuavaRix.Printing.Settings;

public sealed record DevicePrintSettings
{
    public static readonly DevicePrintSettings Default = new();

    /// <summary>
    /// Mode is stored as its enum member name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ThermalPrintMode Mode { get; init; } = ThermalPrintMode.Driver;
    public int EscPosColumns { get; init; } = 48;
    public bool EscPosCut { get; init; } = true;
}

public sealed class DevicePrintSettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public DevicePrintSettingsStore(string? filePath = null)
    {
        FilePath = filePath ?? DefaultPath;
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify),
        "FenreLia Technologies",
        "QuavaRix",
        "printing.json");

    public string FilePath { get; }

    public DevicePrintSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return DevicePrintSettings.Default;
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // Default.
            var loaded = JsonSerializer.Deserialize<DevicePrintSettings>(
                File.ReadAllText(FilePath), Json) ?? DevicePrintSettings.Default;
            // Only the column count is clamped: a file value of 80 loads as 64 and 10 loads as 24,
            // while the other properties are kept as read.
            return loaded with { EscPosColumns = Math.Clamp(loaded.EscPosColumns, 24, 64) };
        }
        catch (IOException) { return DevicePrintSettings.Default; }
        catch (UnauthorizedAccessException) { return DevicePrintSettings.Default; }
        catch (JsonException) { return DevicePrintSettings.Default; }
    }

    public void Save(DevicePrintSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Creating the folder first lets the first save on a fresh machine succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Atomic replace: a till powered off mid-write must not strand the
        // next start with a half-saved truncated preference file — Load()
        // swallows the parse error and silently reverts to Default.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
