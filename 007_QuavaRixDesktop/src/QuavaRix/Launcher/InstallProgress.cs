using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace QuavaRix.Launcher;

/// <summary>
/// The install progress sidecar that the in-app updater writes and the launcher reads,
/// so the loader can show an INSTALL bar beside its own DOWNLOAD bar.
///
/// <b>Fail-open.</b> A missing/malformed/stale sidecar means the loader keeps its byte
/// bar; it never breaks the download flow.
/// </summary>
public sealed record InstallProgress
{
    public const string Backup = "backup";
    public const string Install = "install";
    public const string Done = "done";
    public const string Failed = "failed";

    /// <summary>
    /// How long a sidecar stays trusted. A sidecar nobody refreshed for ten minutes is
    /// not an update in progress.
    /// </summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

    /// <summary>Slack for a stamp written slightly in the future by a clock the loader does not share.</summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);

    private const int MaxProgressBytes = 4096;
    private const int WriteAttempts = 3;
    private const int WriteRetryDelay = 25;

    public required string Phase { get; init; }

    /// <summary>0..100, or null when the updater has not measured the step.</summary>
    public int? Percent { get; init; }

    /// <summary>The updater's own step label.</summary>
    public string? Step { get; init; }

    /// <summary>The target version, for the loader's own status line.</summary>
    public string? Version { get; init; }

    /// <summary>The version being replaced.</summary>
    public string? From { get; init; }

    /// <summary>When the updater wrote this. Null when the stamp is missing.</summary>
    public DateTimeOffset? At { get; init; }

    /// <summary>Whether this install wrote a pre-update backup.</summary>
    public bool BackedUp { get; init; }

    /// <summary>
    /// Parse the sidecar's bytes. Returns null for anything that is not a valid progress
    /// record, so a malformed sidecar can never raise the loader's install screen.
    /// </summary>
    public static InstallProgress? Parse(string? json)
    {
        // The size ceiling runs first, before the strip and the parse.
        if (string.IsNullOrWhiteSpace(json) || json!.Length > MaxProgressBytes)
        {
            return null;
        }

        try
        {
            // Left in place, a UTF-8 BOM would make every BOM'd sidecar a parse failure.
            using var document = JsonDocument.Parse(json.TrimStart('\uFEFF'));
            var root = document.RootElement;
            // A root that is an array, a string or a number is not a record.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var phase = Text(root, "phase");
            // Phase names match exactly and are case-sensitive, so "Install" is rejected.
            if (phase is not (Backup or Install or Done or Failed))
            {
                return null;
            }

            // A missing, non-numeric or non-finite percent leaves the step unmeasured, not zero.
            int? percent = null;
            if (root.TryGetProperty("percent", out var p)
                && p.ValueKind == JsonValueKind.Number
                && p.TryGetDouble(out var raw)
                && double.IsFinite(raw))
            {
                // The value is clamped before it is rounded. So 99.6 reads as 100, -5 as 0, and
                // 250 as 100. NaN and infinities were already excluded above.
                percent = (int)Math.Round(Math.Clamp(raw, 0, 100));
            }

            DateTimeOffset? at = null;
            if (Text(root, "at") is { } stamp
                && DateTimeOffset.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
            {
                at = parsed;
            }

            // An unknown phase rejects outright: a newer updater's vocabulary must not
            // raise the install screen under an old loader.
            return new InstallProgress
            {
                Phase = phase,
                Percent = percent,
                Step = Length(Text(root, "step"), 80),
                Version = VersionText(Text(root, "version")),
                From = VersionText(Text(root, "from")),
                At = at,
                BackedUp = root.TryGetProperty("backup", out var b) && b.ValueKind == JsonValueKind.True,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether this sidecar is still a believable account of an in-flight swap.
    /// A stale one is treated as absent: the loader shows its byte bar.
    /// </summary>
    public bool IsFresh(DateTimeOffset now, DateTimeOffset? writtenUtc = null)
    {
        // The updater's own stamp wins over the file's last-write time; the file time is only the
        // fallback when the sidecar carries no usable "at".
        var stamp = At ?? writtenUtc;
        if (stamp is not { } written)
        {
            return false;
        }
        var age = now - written;
        // The window runs from two minutes in the future to ten minutes in the past. With now at
        // 12:00, a stamp of 11:49 is stale, 12:01 is fresh, and 12:03 is rejected as too far
        // ahead.
        return age <= StaleAfter && age >= -ClockSkew;
    }

    /// <summary>Read and gate a sidecar from disk. A missing, unreadable, or malformed file reads as null.</summary>
    public static InstallProgress? Read(string path, DateTimeOffset now)
    {
        try
        {
            // Sharing read, write and delete lets the updater replace the file while the loader
            // still holds this handle.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // This checks the on-disk length before anything is read, so an oversized file is
            // never loaded into memory.
            if (stream.Length > MaxProgressBytes)
            {
                return null;
            }
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var parsed = Parse(reader.ReadToEnd());
            if (parsed is null || !parsed.IsFresh(now, File.GetLastWriteTimeUtc(path)))
            {
                return null;
            }
            return parsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The writer's serializer, which lives beside <see cref="Parse"/>.
    ///
    /// <b>Explicit on purpose</b>: explicit names pin the grammar instead of trusting
    /// the serializer's defaults. Null props are omitted, never written as null.
    /// ``at`` is always stamped, in UTC.
    /// </summary>
    public string ToJson()
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("phase", Phase);
            if (Percent is { } percent)
            {
                // The value is clamped on write as well, so the file stays within 0..100 whatever
                // the caller set.
                writer.WriteNumber("percent", Math.Clamp(percent, 0, 100));
            }
            if (Step is { } step)
            {
                writer.WriteString("step", step);
            }
            if (Version is { } version)
            {
                writer.WriteString("version", version);
            }
            if (From is { } from)
            {
                writer.WriteString("from", from);
            }
            if (BackedUp)
            {
                writer.WriteBoolean("backup", true);
            }
            // The stamp has second precision with a literal Z, which is the shape Parse reads back
            // with AssumeUniversal.
            writer.WriteString("at", (At ?? DateTimeOffset.UtcNow).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
        // The writer emits no BOM, so the text round-trips through Parse without the strip.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Write through a temp file and a replace, so the loader never reads a half-written
    /// sidecar.
    ///
    /// <b>A busy destination is retried, then reported — never thrown.</b>
    /// </summary>
    public static bool TryWrite(string path, InstallProgress progress)
    {
        // The temp file sits beside the target, so the move stays within one directory.
        var temp = path + ".tmp";
        try
        {
            // Any earlier temp file is overwritten here. A failure returns false instead of
            // throwing into the updater.
            File.WriteAllText(temp, progress.ToJson());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }

        // Three tries spanning ~50 ms: a reader holds its handle only briefly.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Overwrite replaces the existing sidecar in one move, so a reader sees either the
                // old content or the new, never a partial write.
                File.Move(temp, path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // After the last attempt the failure is reported, and the temp file stays for the
                // next write to overwrite.
                if (attempt == WriteAttempts) return false;
                Thread.Sleep(WriteRetryDelay);
            }
        }
    }

    /// <summary>
    /// Only JSON strings count; a number or boolean under the same name reads as absent.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// An empty string, text over the limit, or any control character yields null rather than a
    /// trimmed value.
    /// </summary>
    private static string? Length(string? text, int maximum) =>
        text is { Length: > 0 } && text.Length <= maximum && !text.Any(char.IsControl) ? text : null;

    /// <summary>
    /// Dotted version characters only (ASCII letters, digits, '+', '-', '.'), bounded length.
    /// </summary>
    private static string? VersionText(string? text) =>
        text is { Length: > 0 } && text.Length <= 32
        && text.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.')
            ? text
            : null;
}
