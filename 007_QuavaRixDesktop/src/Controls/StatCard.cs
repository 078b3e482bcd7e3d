using System.Windows;
using System.Windows.Controls;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// A high-emphasis statistic card: an eyebrow label, a large mono value, a delta/caption line, and a tonal icon
/// tile. A custom control rather than a view-model-bound template so it can be dropped on any dashboard with
/// real content and no resources to wire up Рђћ the caller supplies the text, the card supplies the presentation.
/// </summary>
public sealed class StatCard : Button
{
    /// <summary>
    /// Label, Value and Caption have no default, so each stays null until set.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(StatCard));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(StatCard));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(StatCard), new PropertyMetadata("chart-column"));

    public static readonly DependencyProperty ToneProperty =
        DependencyProperty.Register(nameof(Tone), typeof(string), typeof(StatCard), new PropertyMetadata("brand"));

    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(StatCard));

    /// <summary>Rendering a number as a run of bullets, for a dashboard that opens closed. Not the value hidden.</summary>
    public static readonly DependencyProperty IsMaskedProperty =
        DependencyProperty.Register(nameof(IsMasked), typeof(bool), typeof(StatCard));

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public string Value
    {
        get => (string)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public string Tone
    {
        get => (string)GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public bool IsMasked
    {
        get => (bool)GetValue(IsMaskedProperty);
        set => SetValue(IsMaskedProperty, value);
    }
}
