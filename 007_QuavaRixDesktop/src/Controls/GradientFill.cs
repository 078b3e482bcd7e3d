using System.Windows;
using System.Windows.Media;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// The splash's background: a diagonal gradient from <see cref="From"/> to <see cref="To"/> over the whole
/// surface. Collapsed, the background behind it (the view's fallback) shows instead.
/// </summary>
public sealed class GradientFill : FrameworkElement
{
    public static readonly DependencyProperty FromProperty = DependencyProperty.Register(nameof(From), typeof(Color),
        typeof(GradientFill), new FrameworkPropertyMetadata(Color.FromRgb(0x0B, 0x5D, 0x3B), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ToProperty = DependencyProperty.Register(nameof(To), typeof(Color),
        typeof(GradientFill), new FrameworkPropertyMetadata(Color.FromRgb(0x1B, 0x8A, 0x5A), FrameworkPropertyMetadataOptions.AffectsRender));

    public Color From { get => (Color)GetValue(FromProperty); set => SetValue(FromProperty, value); }

    public Color To { get => (Color)GetValue(ToProperty); set => SetValue(ToProperty, value); }

    protected override void OnRender(DrawingContext drawing) =>
        drawing.DrawRectangle(new LinearGradientBrush(From, To, new Point(0, 0), new Point(1, 1)), null,
            new Rect(0, 0, ActualWidth, ActualHeight));
}
