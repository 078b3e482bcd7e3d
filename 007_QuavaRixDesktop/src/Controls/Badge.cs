using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// A status chip colour-coded by <see cref="Tone"/>. The tone drives
/// the background, foreground, and dot colour through themed resources, so a badge
/// matches the active palette through a swap with no per-call changes. Replaces the per-panel
/// status pill / chip / tag styles that used to be defined separately in every panel file.
/// </summary>
public sealed class Badge : ContentControl
{
    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(string), typeof(Badge),
            new PropertyMetadata("neutral", (d, _) => ((Badge)d).Apply()));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(Badge));

    public static readonly DependencyProperty ShowDotProperty =
        DependencyProperty.Register(nameof(ShowDot), typeof(bool), typeof(Badge));

    public static readonly DependencyProperty DotBrushProperty =
        DependencyProperty.Register(nameof(DotBrush), typeof(Brush), typeof(Badge));

    public Badge() => Loaded += (_, _) => Apply();

    public string Tone
    {
        get => (string)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public bool ShowDot
    {
        get => (bool)GetValue(ShowDotProperty);
        set => SetValue(ShowDotProperty, value);
    }

    public Brush? DotBrush
    {
        get => (Brush?)GetValue(DotBrushProperty);
        set => SetValue(DotBrushProperty, value);
    }

    /// <summary>The themed brush keys for a tone Рђћ <c>Background</c>, <c>Foreground</c>, <c>Dot</c>.</summary>
    public static (string Background, string Foreground, string Dot) Keys(string tone) => tone switch
    {
        "brand" => ("Leaf50Brush", "Leaf800Brush", "Leaf700Brush"),
        "success" => ("Success50Brush", "Success800Brush", "Success600Brush"),
        "warning" => ("Warning50Brush", "Warning800Brush", "Warning500Brush"),
        "danger" => ("Danger50Brush", "Danger800Brush", "Danger600Brush"),
        "info" => ("Info50Brush", "Info800Brush", "Info600Brush"),
        "harvest" => ("Harvest50Brush", "Harvest800Brush", "Harvest500Brush"),
        _ => ("Sage100Brush", "Sage700Brush", "Sage500Brush"),
    };

    private void Apply()
    {
        var (background, foreground, dot) = Keys(Tone);
        // A missing key yields a null brush, leaving that part unpainted rather than throwing.
        Background = TryFindResource(background) as Brush;
        Foreground = TryFindResource(foreground) as Brush;
        DotBrush = TryFindResource(dot) as Brush;
    }
}
