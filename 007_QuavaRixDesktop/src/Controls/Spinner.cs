/*
 * A lookless control that only exposes a stroke brush and a stroke width, which defaults to 2. Its
 * drawing and any motion come from whatever template is applied to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuavaRix.Desktop.Controls;

/// <summary>The small spinner used while awaiting something.</summary>
public sealed class Spinner : Control
{
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Spinner));

    /// <summary>
    /// A plain double, not a Thickness struct, so it serves as a single stroke width.
    /// </summary>
    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(Spinner), new PropertyMetadata(2.0));

    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
}
