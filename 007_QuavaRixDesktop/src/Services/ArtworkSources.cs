using System.IO;
using System.Text.Json;
using System.Windows.Media.Imaging;
using QuavaRix.Desktop.Startup;

namespace QuavaRix.Desktop.Services;

/// <summary>
/// <see cref="IArtworkSource"/> that never offers a picture: the built-in look is always used.
/// </summary>
public sealed class NoArtwork : IArtworkSource
{
    /// <summary>
    /// Always null, so callers fall back to the built-in look.
    /// </summary>
    public BitmapSource? PickForLaunch(ArtworkScreen screen) => null;
}

/// <summary>
/// <see cref="IArtworkSource"/>: the artwork to choose from is the contents of one folder
/// per screen — no manifest to break.
/// </summary>
public sealed class LegacyArtworkCache : IArtworkSource
{
    /// <summary>
    /// Matched against the end of each name, ignoring case.
    /// </summary>
    private static readonly string[] Extensions = [".webp", ".png", ".jpg"];

    private readonly Func<ArtworkScreen, string> _folder;
    private readonly string _stateFile;
    private readonly Random _random;

    /// <param name="folder">Injection seam: where each screen's pictures live (defaults to the production layout).</param>
    /// <param name="stateFile">Where the last pick is remembered; <c>null</c> turns remembering off.</param>
    public LegacyArtworkCache(Func<ArtworkScreen, string>? folder = null, string? stateFile = "", Random? random = null)
    {
        _folder = folder ?? (screen => AppPaths.LegacyArtworkDirectory(Key(screen)));
        // The default "" means the standard state file; only an explicit null turns remembering
        // off, which is why null and "" differ here.
        _stateFile = stateFile == "" ? Path.Combine(AppPaths.StateDirectory, "artwork.json") : stateFile!;
        _random = random ?? Random.Shared;
    }

    public BitmapSource? PickForLaunch(ArtworkScreen screen)
    {
        string? file = PickFile(screen);
        if (file is null)
        {
            return null; // an empty or missing folder is the normal first-run answer: no artwork
        }

        try
        {
            using MemoryStream stream = new(File.ReadAllBytes(file));
            // OnLoad decodes everything now, so the stream can be disposed; Freeze lets the frame
            // be used off the thread that made it.
            BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or IOException or
                                              UnauthorizedAccessException or InvalidOperationException or ArgumentException or
                                              System.Runtime.InteropServices.COMException)
        {
            // A file that does not decode falls through to the built-in look, never to a crash.
            AppLog.Warn($"Artwork {Path.GetFileName(file)} could not be shown ({exception.GetType().Name}: {exception.Message}); using the built-in look.");
            return null;
        }
    }

    /// <summary>Picks a random picture, preferring one different from the last launch, and
    /// remembers this one.</summary>
    public string? PickFile(ArtworkScreen screen)
    {
        string folder;
        try
        {
            folder = _folder(screen);
            if (!Directory.Exists(folder))
            {
                return null;
            }

            // Sorting by ordinal gives a stable order, so a seeded Random picks the same file in
            // tests.
            string[] files = Directory.GetFiles(folder)
                .Where(file => Extensions.Any(ext => file.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                .Order(StringComparer.Ordinal)
                .ToArray();
            if (files.Length == 0)
            {
                return null;
            }

            Dictionary<string, string> state = ReadState();
            string key = Key(screen);
            string? last = state.GetValueOrDefault(key);
            // A single file is always reused; with more, the last pick is excluded, e.g. files a,
            // b, c with last b leaves a or c.
            string[] fresh = files.Length == 1
                ? files
                : files.Where(f => !string.Equals(f, last, StringComparison.OrdinalIgnoreCase)).ToArray();
            // fresh is empty only if every file matched last, which cannot happen with distinct
            // names; the fallback keeps the index in range regardless.
            string chosen = (fresh.Length == 0 ? files : fresh)[_random.Next(fresh.Length == 0 ? files.Length : fresh.Length)];
            state[key] = chosen;
            // The pick is saved before decoding, so a file that fails to decode is still avoided
            // next launch.
            WriteState(state);
            return chosen;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null; // an unreadable asset folder is no artwork, never a failed launch
        }
    }

    /// <summary>
    /// Any screen other than Splash shares the "login" key and folder.
    /// </summary>
    private static string Key(ArtworkScreen screen) => screen == ArtworkScreen.Splash ? "splash" : "login";

    private Dictionary<string, string> ReadState()
    {
        try
        {
            if (_stateFile is not null && File.Exists(_stateFile))
            {
                // A JSON null literal deserializes to null, hence the fallback.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_stateFile)) ?? new();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt state file is "no memory", never a failed launch or login.
        }

        return new();
    }

    private void WriteState(Dictionary<string, string> state)
    {
        if (_stateFile is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(state));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Remembering is best-effort: an unwritable state folder just repeats a picture sometimes.
        }
    }
}
