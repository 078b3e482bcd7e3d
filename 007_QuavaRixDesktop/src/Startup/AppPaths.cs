namespace QuavaRix.Desktop.Startup;

/// <summary>
/// The folders of the shop this run uses, process-wide, for the code that has no
/// <see cref="AppEnvironment"/> at hand (the log, display settings, artwork). Set by
/// <see cref="Use"/> at start-up, and again once the shop is chosen.
/// </summary>
public static class AppPaths
{
    private static AppEnvironment? _current;

    public static void Use(AppEnvironment environment) => _current = environment;

    /// <summary>This edition's state folder; the single-counter one until <see cref="Use"/> runs.</summary>
    public static string StateDirectory => _current?.StateDirectory
        ?? QuavaRix.Launcher.InstallContract.UserStateDirectory();

    /// <summary>The 1.x artwork folder for one screen ("splash", "login").</summary>
    public static string LegacyArtworkDirectory(string screen) =>
        Path.Combine((_current ?? AppEnvironment.For(QuavaRix.Launcher.InstallEdition.SingleCounter, null)).Legacy.ArtworkFolder, screen);
}
