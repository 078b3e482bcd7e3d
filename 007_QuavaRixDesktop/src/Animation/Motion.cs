using System.Windows;

namespace QuavaRix.Desktop.Animation;

/// <summary>
/// How much the screens move: none when Windows asks for less motion (animations off in the
/// system settings, or a remote desktop session), else the length asked for.
/// </summary>
public static class Motion
{
    /// <summary>True when Windows asks for no animation.</summary>
    public static bool Reduced => !SystemParameters.ClientAreaAnimation || SystemParameters.IsRemoteSession;

    /// <summary>A fade's length in milliseconds: zero when motion is reduced.</summary>
    public static double Fade(double ms) => Reduced ? 0 : ms;
}
