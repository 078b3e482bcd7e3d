using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuavaRix.Desktop.Animation;
using QuavaRix.Desktop.Support;
using static QuavaRix.Desktop.Animation.Motion;

namespace QuavaRix.Desktop.Views;

/// <summary>
/// The splash surface: the shader fill, the light circles, the centred brand, the progress bar with its
/// shimmer, and the footer words. The sequence is `Animation.SplashTimeline`, a pure function of elapsed
/// time; this view owns the clock and turns each frame into element properties.
/// </summary>
public partial class SplashView : UserControl
{
    public const string HoldingLabel = "Checking your data…";

    private Task? _work;
    private string? _stage;
    private bool _live;
    private bool _shimmering;
    private readonly Stopwatch _clock = new();

    /// <summary>Null when the artwork could not be read: the build-drawn surface stays in place.</summary>
    public SplashView(BitmapSource? artwork)
    {
        InitializeComponent();
        Copyright.Text = "© 2026 Fenrelia Technologies. All rights reserved.";
        if (artwork != null)
        {
            Artwork.Source = artwork;
            ArtworkLayer.Visibility = Visibility.Visible;
            Circles.Visibility = Visibility.Collapsed;
        }
        // High contrast replaces all decorative layers with system colours so the text keeps the
        // contrast the user picked.
        if (SystemParameters.HighContrast)
        {
            Root.Background = System.Windows.SystemColors.WindowBrush;
            Gradient.Visibility = Visibility.Collapsed;
            ArtworkLayer.Visibility = Visibility.Collapsed;
            Circles.Visibility = Visibility.Collapsed;
            Status.Foreground = System.Windows.SystemColors.WindowTextBrush;
            Copyright.Foreground = System.Windows.SystemColors.WindowTextBrush;
        }
        // Unloading mid-sequence detaches the per-frame handler, which would otherwise keep the
        // view alive.
        Unloaded += (_, _) => Stop();
        // Draws frame zero at once so the first render already has the timeline's starting opacity
        // and scale.
        ShowFrame(0);
    }

    public bool ShowsArtwork => ArtworkLayer.Visibility == Visibility.Visible;

    /// <summary>Runs the sequence for 2900 ms and until <paramref name="work"/> has finished, whichever is later.</summary>
    public async Task PlayAsync(Task work)
    {
        _work = work;
        _clock.Restart();
        _live = true;
        CompositionTarget.Rendering += OnRendering;
        // The 2900 ms floor runs together with the work; fast work still lets the full sequence
        // finish.
        var floor = Task.Delay(TimeSpan.FromMilliseconds(2900.0));
        // If the work faults, WhenAll rethrows to the caller once the finally block has run.
        try { await Task.WhenAll(floor, work); }
        finally
        {
            // The final frame is drawn at 2900 ms or later, so the sequence always ends in its
            // finished state even when a render tick was missed.
            ShowFrame(Math.Max(_clock.Elapsed.TotalMilliseconds, 2900.0));
            Stop();
        }
    }

    /// <summary>Replaces the holding status line (for example "Migrating database 2 of 3"); the bar keeps its place.</summary>
    public void ShowStage(string stage) => _stage = stage;

    public void ShowFrame(double elapsedMs)
    {
        var frame = SplashTimeline.At(elapsedMs, Reduced);
        Centre.Opacity = frame.Opacity;
        Bottom.Opacity = frame.Opacity;
        CentreScale.ScaleX = CentreScale.ScaleY = frame.Scale;
        BarFill.Width = Bar.Width * frame.Progress;

        // From 2380 ms, work still running replaces the status with the latest stage, or the
        // holding label if no stage was given.
        var holding = _work is { IsCompleted: false } && elapsedMs >= 2380.0;
        Status.Text = holding ? _stage ?? HoldingLabel : "Starting up...";
        // The shimmer starts only after 2900 ms, while work is still running, and never with
        // reduced motion.
        SetShimmer(holding && elapsedMs >= 2900.0 && !Reduced);
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        if (_live) ShowFrame(_clock.Elapsed.TotalMilliseconds);
    }

    private void SetShimmer(bool on)
    {
        // One animation at a time, started and stopped once.
        if (on == _shimmering) return;
        _shimmering = on;
        Shimmer.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (on)
        {
            // Sweeps from -60, the shimmer's own width off the left edge, to the bar's far end,
            // every 1400 ms.
            var sweep = new System.Windows.Media.Animation.DoubleAnimation(-60.0, Bar.Width, TimeSpan.FromMilliseconds(1400))
            { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever };
            ShimmerShift.BeginAnimation(TranslateTransform.XProperty, sweep);
        }
        else
        {
            // Passing null removes the animation, so X returns to its base value.
            ShimmerShift.BeginAnimation(TranslateTransform.XProperty, null);
        }
    }

    private void Stop()
    {
        // Both the finally block in PlayAsync and Unloaded call this; the flag makes the second
        // call do nothing.
        if (!_live) return;
        _live = false;
        CompositionTarget.Rendering -= OnRendering;
        SetShimmer(false);
    }
}
