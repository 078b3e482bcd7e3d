namespace QuavaRix.Desktop.Animation;

/// <summary>One frame of the splash: the brand's opacity and scale, and how full the bar is.</summary>
public readonly record struct SplashFrame(double Opacity, double Scale, double Progress);

/// <summary>One frame of the login form's entrance: its opacity and its shift as a fraction of its width.</summary>
public readonly record struct LoginFrame(double Opacity, double OffsetFraction);

/// <summary>
/// The splash sequence as a pure function of elapsed time: the brand fades and grows in over the first
/// 600 ms, the bar fills to 85% by 2380 ms and to the end at 2900 ms. With reduced motion everything
/// shows at once and only the bar moves.
/// </summary>
public static class SplashTimeline
{
    public const double EndMs = 2900.0;

    public static SplashFrame At(double elapsedMs, bool reduced)
    {
        var t = Math.Max(0, elapsedMs);
        var progress = t < 2380.0 ? 0.85 * EaseOut(t / 2380.0) : 0.85 + 0.15 * Math.Min(1, (t - 2380.0) / (EndMs - 2380.0));
        if (reduced) return new SplashFrame(1, 1, progress);
        var intro = EaseOut(Math.Min(1, t / 600.0));
        return new SplashFrame(intro, 0.92 + 0.08 * intro, progress);
    }

    internal static double EaseOut(double x) => 1 - Math.Pow(1 - Math.Clamp(x, 0, 1), 3);
}

/// <summary>
/// The login form's entrance: it fades in and slides from 6% of its width to its place between 300 and
/// 900 ms. With reduced motion it is simply there.
/// </summary>
public static class LoginTimeline
{
    public const double EndMs = 900.0;

    public static LoginFrame At(double elapsedMs, bool reduced)
    {
        if (reduced) return new LoginFrame(1, 0);
        var x = SplashTimeline.EaseOut((elapsedMs - 300.0) / (EndMs - 300.0));
        return new LoginFrame(x, 0.06 * (1 - x));
    }
}
