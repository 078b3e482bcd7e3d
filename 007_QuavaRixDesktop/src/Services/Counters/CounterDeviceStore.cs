/*
 * Keeps this PC's CounterDevice in an indented JSON file and caches it under a lock, so the file
 * is read at most once per store instance. Save and Update write through a temporary file moved
 * over the real one, then replace the cache and raise Changed outside the lock. Read turns a
 * missing, unreadable or malformed file into an empty CounterDevice, and a till token that DPAPI
 * cannot decrypt into no till at all. Write stores the token DPAPI-protected as base64, while the
 * former till keeps only host, counter id, tag, name and shop.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuavaRix.Desktop.Startup;

namespace QuavaRix.Desktop.Services.Counters;

/// <summary>
/// Keeps what this PC is in a JSON file in the counter's state directory, with the token a till is paired on written through DPAPI.
/// </summary>
public sealed class CounterDeviceStore
{
    /// <summary>
    /// Mixed into every DPAPI call; Protect and Unprotect must use the same bytes, or every stored
    /// token reads back as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Fenrelia.QuavaRix.V2/counter-token/1");

    public const string FileName = "counter.json";

    /// <summary>
    /// Guards _cached and the file writes; Load, Save and Update all take it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Null until the first Load or Update reads the file; after that this instance does not read
    /// the file again, so later changes made to it on disk are not seen here.
    /// </summary>
    private CounterDevice? _cached;

    public CounterDeviceStore(string filePath) => FilePath = filePath;

    public string FilePath { get; }

    public static CounterDeviceStore For(AppEnvironment environment) =>
        new(Path.Combine(environment.StateDirectory, FileName));

    /// <summary>Raised after every save.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Hands back the cached device, reading the file only when nothing is cached yet.
    /// </summary>
    public CounterDevice Load()
    {
        using (_gate.EnterScope())
        {
            return _cached ??= Read();
        }
    }

    public void Save(CounterDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        using (_gate.EnterScope())
        {
            Write(device);
            _cached = device;
        }
        // Raised after the cache already holds the saved device, so a handler that calls Load gets
        // the new value.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes what <paramref name="change"/> makes of what is held.
    /// </summary>
    public CounterDevice Update(Func<CounterDevice, CounterDevice> change)
    {
        CounterDevice next;
        using (_gate.EnterScope())
        {
            // The read, the change and the write happen under one lock, so two Update calls cannot
            // interleave and drop each other's change. If Write throws, the cache keeps the old
            // device and Changed is not raised.
            next = change(_cached ??= Read());
            Write(next);
            _cached = next;
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return next;
    }

    private CounterDevice Read()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return new CounterDevice();
            }

            // A file that is not valid JSON throws JsonException here, which the catch below turns
            // into an empty device.
            using var document = JsonDocument.Parse(File.ReadAllBytes(FilePath));
            var root = document.RootElement;
            TillLink? till = null;
            if (root.TryGetProperty("till", out var link) && link.ValueKind == JsonValueKind.Object)
            {
                // An undecryptable token, which is what a copy of this folder to another profile comes out as, simply stops being held: this till is unpaired.
                if (Unprotect(Text(link, "token")) is { } secret)
                {
                    // A port that is missing or not an integer falls back to 8422, and any missing
                    // text field becomes an empty string, so a till entry holding only a readable
                    // token still yields a link.
                    till = new TillLink(
                        Text(link, "host") ?? string.Empty,
                        link.TryGetProperty("port", out var port) &&
                        port.TryGetInt32(out var number)
                            ? number
                            : 8422,
                        Text(link, "fp") ?? string.Empty,
                        secret,
                        Text(link, "counter_id") ?? string.Empty,
                        Text(link, "tag") ?? string.Empty,
                        Text(link, "name") ?? string.Empty,
                        Text(link, "shop") ?? string.Empty);
                }
            }

            // Any role text other than "main" or "till", including a missing one, gives a null
            // Role, and dates that do not parse become null.
            return new CounterDevice
            {
                Role = Text(root, "role") switch
                {
                    "main" => CounterRole.Main,
                    "till" => CounterRole.Till,
                    _ => null,
                },
                Source = Text(root, "source"),
                DecidedAt = When(root, "decided_at"),
                Till = till,
                FormerTill = root.TryGetProperty("former_till", out var former) && former.ValueKind == JsonValueKind.Object
                    ? new TillLink(Text(former, "host") ?? string.Empty, 8422,
                        string.Empty, string.Empty, Text(former, "counter_id") ?? string.Empty,
                        Text(former, "tag") ?? string.Empty, Text(former, "name") ?? string.Empty, Text(former, "shop") ?? string.Empty)
                    : null,
                LegacyMainHost = Text(root, "legacy_main_host"),
                LegacyCounterName = Text(root, "legacy_counter_name"),
                MainName = Text(root, "main_name"),
                LegacyMode = root.TryGetProperty("legacy_mode", out var legacy) && legacy.ValueKind == JsonValueKind.True,
                LegacyModeSince = When(root, "legacy_mode_since"),
                LegacyLastSeen = When(root, "legacy_last_seen"),
                ReceiptPrinter = Text(root, "receipt_printer"),
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A counter that cannot say what it is is better asked than thrown out of the first screen its operator meets; Setup writes the answer over this.
            AppLog.Warn($"This PC's counter settings could not be read ({exception.GetType().Name}); QuavaRix asks how this PC is used.");
            return new CounterDevice();
        }
    }

    private void Write(CounterDevice device)
    {
        // Unset properties are written as JSON null, which Text reads back as null; "v" is written
        // but Read does not look at it.
        var root = new JsonObject
        {
            ["v"] = 1,
            ["role"] = device.Role switch
            {
                CounterRole.Main => "main",
                CounterRole.Till => "till",
                _ => null,
            },
            ["source"] = device.Source,
            ["decided_at"] = When(device.DecidedAt),
            ["legacy_main_host"] = device.LegacyMainHost,
            ["legacy_counter_name"] = device.LegacyCounterName,
            ["main_name"] = device.MainName,
            ["legacy_mode"] = device.LegacyMode,
            ["legacy_mode_since"] = When(device.LegacyModeSince),
            ["legacy_last_seen"] = When(device.LegacyLastSeen),
            ["receipt_printer"] = device.ReceiptPrinter,
        };
        // With no till, the "till" key is left out, and Read then gives Till as null.
        if (device.Till is { } link)
        {
            root["till"] = new JsonObject
            {
                ["host"] = link.Host,
                ["port"] = link.Port,
                ["fp"] = link.Fingerprint,
                ["token"] = Protect(link.Token),
                ["counter_id"] = link.CounterId,
                ["tag"] = link.Tag,
                ["name"] = link.Name,
                ["shop"] = link.ShopName,
            };
        }
        if (device.FormerTill is { } former)
        {
            root["former_till"] = new JsonObject
            {
                ["host"] = former.Host,
                ["counter_id"] = former.CounterId,
                ["tag"] = former.Tag,
                ["name"] = former.Name,
                ["shop"] = former.ShopName,
            };
        }

        // Creates the state directory on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // The JSON is written to the .tmp file first and then moved over the real file, so a
        // failure while writing leaves the previous file intact; a leftover .tmp is simply
        // overwritten by the next write.
        File.Move(temp, FilePath, overwrite: true);
    }

    // DPAPI under the user scope: the token can only be read back under the account that wrote it.
    private static string Protect(string token) => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Returns null for null or empty text, text that is not base64, and data that DPAPI cannot
    /// decrypt under this account with this entropy.
    /// </summary>
    private static string? Unprotect(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A property that is missing, a number or a JSON null all read as null.
    /// </summary>
    internal static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Round-trip parsing keeps the offset that was written, so a time saved with a +02:00 offset
    /// comes back with the same offset.
    /// </summary>
    internal static DateTimeOffset? When(JsonElement e, string name) => DateTimeOffset.TryParse(Text(e, name), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null;

    /// <summary>
    /// The "O" format is the round-trip form that When(JsonElement, string) parses back.
    /// </summary>
    internal static string? When(DateTimeOffset? at) => at?.ToString("O", CultureInfo.InvariantCulture);
}
