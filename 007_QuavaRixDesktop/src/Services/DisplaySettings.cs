/*
 * Holds the desktop's window zoom, scroll speed and open menu sections, and keeps them in one JSON
 * file. Scale turns a size choice and the screen room given to Room into a zoom, and Apply writes
 * it into Transform. Each setter that changes a value notifies and then saves the whole file. Load
 * runs once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media;

// The screen size is a zoom: a ScaleTransform on the window, and the whole
// window with it, so every screen keeps its proportions. The screen's own
// resolution is never touched.
namespace QuavaRix.Desktop.Services;

public sealed class DisplaySettings : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public const string Fit = "fit";
    /// <summary>
    /// Fit sizes a 1280 by 660 layout to the screen, never below 80%. Above 100%, a chosen size is
    /// capped so that 1024 by 600 of layout still fits.
    /// </summary>
    private const double FitWidth = 1280, FitHeight = 660, MinWidth = 1024, MinHeight = 600, Smallest = 0.8;
    /// <summary>
    /// Bigger and Smaller walk these in order.
    /// </summary>
    private static readonly int[] Steps = { 90, 100, 110, 125, 150 };

    /// <summary>
    /// How far the lists scroll is a setting.
    /// </summary>
    public const string ScrollNormal = "normal";
    public static IReadOnlyList<DisplayChoice> ScrollSpeeds { get; } = new[]
    {
        new DisplayChoice("slow", "Slow"),
        new DisplayChoice(ScrollNormal, "Normal (recommended)"),
        new DisplayChoice("fast", "Fast"),
    };

    /// <summary>"fit" or a percentage: 90, 100, 110, 125, 150.</summary>
    public static IReadOnlyList<DisplayChoice> Sizes { get; } = new[]
    {
        new DisplayChoice(Fit, "Fit to screen (recommended)"),
        new DisplayChoice("90", "Small (90%)"),
        new DisplayChoice("100", "Normal (100%)"),
        new DisplayChoice("110", "Large (110%)"),
        new DisplayChoice("125", "Larger (125%)"),
        new DisplayChoice("150", "Largest (150%)"),
    };

    private readonly string _path;
    private double _width, _height;
    private string _size, _scroll;
    private IReadOnlyList<string> _openMenuSections = Array.Empty<string>();

    private static readonly Lazy<DisplaySettings> SharedInstance =
        new(() => new DisplaySettings());

    public static DisplaySettings Shared => SharedInstance.Value;
    public ScaleTransform Transform { get; } = new(1, 1);

    public DisplaySettings(string path = "")
    {
        // Only an empty string picks the default file. A null path leaves _path null, so Load
        // returns defaults and Save writes nothing.
        _path = path == string.Empty
            ? Path.Combine(Desktop.Startup.AppPaths.StateDirectory, "display.json")
            : path;
        (_size, _scroll, _openMenuSections) = Load();
    }

    /// <summary>The menus open in the bar. They live in the same file as the
    /// other display settings.</summary>
    public IReadOnlyList<string> OpenMenuSections
    {
        get => _openMenuSections;
        set
        {
            // Null clears the list and duplicates are dropped. A list that is equal in the same
            // order neither notifies nor saves.
            var wanted = (value ?? Array.Empty<string>()).Distinct().ToList();
            if (wanted.SequenceEqual(_openMenuSections)) return;
            _openMenuSections = wanted;
            OnPropertyChanged(nameof(OpenMenuSections));
            Save();
        }
    }

    public string ScrollSpeed
    {
        get => _scroll;
        set
        {
            // Unknown values become normal. SetProperty returns false when nothing changed, so no
            // notification or save follows.
            if (!SetProperty(ref _scroll, ScrollSpeeds.Any(c => c.Value == value) ? value : ScrollNormal))
                return;
            OnPropertyChanged(nameof(ScrollChoice));
            Save();
        }
    }

    public DisplayChoice ScrollChoice
    {
        get => ScrollSpeeds.FirstOrDefault(c => c.Value == ScrollSpeed) ?? ScrollSpeeds[1];
        set => ScrollSpeed = value?.Value ?? ScrollNormal;
    }

    /// <summary>How many pixels a wheel step scrolls, at each speed.</summary>
    public double ScrollPixels => ScrollSpeed switch { "slow" => 24, "fast" => 72, _ => 40 };

    /// <summary>How many rows the page arrow jumps, at each speed.</summary>
    public double ScrollRows => ScrollSpeed switch { "slow" => 1, "fast" => 3, _ => 2 };

    public string Size
    {
        get => _size;
        // Size is not checked against Sizes here, and Scale treats any non-number as fit.
        set { if (SetProperty(ref _size, value)) { OnPropertyChanged(nameof(Choice)); Save(); Apply(); } }
    }

    /// <summary>Dropdown value.</summary>
    public DisplayChoice Choice
    {
        get => Sizes.FirstOrDefault(c => c.Value == Size) ?? Sizes[0];
        set => Size = value?.Value ?? Fit;
    }

    /// <summary>What the shopkeeper sees: 100 means a normal screen.</summary>
    public int Percent => (int)Math.Round(Transform.ScaleX * 100);

    /// <summary>The desktop's room. Call when the window recognises its screen.</summary>
    public void Room(double width, double height)
    {
        // Until this is called, both values are 0 and Scale returns 1, whatever Size says.
        _width = width;
        _height = height;
        Apply();
    }

    public void Bigger()
    {
        // This steps from the applied Percent, not from Size. At fit showing 85%, Bigger picks 90.
        // At 150% nothing changes.
        var next = Steps.Where(s => s > Percent).Select(s => (int?)s).FirstOrDefault();
        if (next != null) Size = next.Value.ToString(CultureInfo.InvariantCulture);
    }

    public void Smaller()
    {
        // With 90% or less applied, there is no smaller step and nothing changes.
        var next = Steps.Where(s => s < Percent).Select(s => (int?)s).LastOrDefault();
        if (next != null) Size = next.Value.ToString(CultureInfo.InvariantCulture);
    }

    public void Reset() => Size = Fit;

    /// <summary>The zoom for a size on this screen. Above 100% it never grows
    /// past what the screen holds.</summary>
    public static double Scale(string size, double width, double height)
    {
        if (width <= 0 || height <= 0) return 1;
        // Fit example: on 1100 by 700, min(0.859, 1.061) is 0.859, which lies within 0.8 to 1 and
        // steps down to 0.85.
        if (!int.TryParse(size, out var percent))
            return Step(Math.Clamp(Math.Min(width / FitWidth, height / FitHeight), Smallest, 1));
        // Percentages are held to 80 to 200. Any value of 100 or less is used as given, without
        // rounding.
        var chosen = Math.Clamp(percent, 80, 200) / 100.0;
        if (chosen <= 1) return chosen;
        // Example: 150 on 1366 by 768 gives min(1.334, 1.28), which steps down to 1.25, so 1.25 is
        // used. Max keeps a capped choice from falling below 1.
        return Math.Max(1, Math.Min(chosen, Step(Math.Min(width / MinWidth, height / MinHeight))));
    }

    // rounds down to a 5% step
    private static double Step(double scale) => Math.Floor(scale * 20 + 1e-9) / 20;

    private void Apply()
    {
        var scale = Scale(Size, _width, _height);
        // The transform and Percent change only when the scale moves by more than 0.001, so
        // repeated Room calls for the same screen raise nothing.
        if (Math.Abs(scale - Transform.ScaleX) > 0.001)
        {
            Transform.ScaleX = Transform.ScaleY = scale;
            OnPropertyChanged(nameof(Percent));
        }
    }

    private (string Size, string Scroll, IReadOnlyList<string> Menu) Load()
    {
        try
        {
            var saved = _path is not null && File.Exists(_path)
                ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path)) : null;
            var size = saved?.Size;
            var scroll = saved?.Scroll;
            // blank entries are dropped
            var menu = saved?.Menu?.Where(m => !string.IsNullOrWhiteSpace(m)).ToList() ?? new System.Collections.Generic.List<string>();
            // Saved values that are not among the choices, such as "120", become fit or normal.
            // Menu entries are not deduplicated here.
            return (size is not null && Sizes.Any(c => c.Value == size) ? size : Fit,
                    scroll is not null && ScrollSpeeds.Any(c => c.Value == scroll) ? scroll : ScrollNormal,
                    menu);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return (Fit, ScrollNormal, Array.Empty<string>()); }
    }

    private void Save()
    {
        if (_path is null) return;
        try
        {
            // This creates the directory if it is absent. IO and access errors are swallowed, so
            // after a failed save the file keeps its old values.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(
                new Saved(Size, ScrollSpeed, _openMenuSections.ToArray())));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Saved(string Size, string Scroll = null, string[] Menu = null);
}
