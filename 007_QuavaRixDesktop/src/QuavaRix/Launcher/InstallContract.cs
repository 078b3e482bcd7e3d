using System.Globalization;
using System.IO;
using System.Text;

namespace QuavaRix.Launcher;

public static class InstallContract
{
    public const string LauncherFileName = "FenreLiaQuavaRix.exe";
    public const string AppsFolderName = "app";
    public const string CurrentPointerFileName = "current";
    public const string AppExecutableName = "QuavaRix.exe";
    public const string CompleteMarkerFileName = ".complete";
    public const string DbCompatKey = "dbCompat";

    public const string LegacyExecutableName = "FenreLiaQuavaRix.legacy.exe";

    public const string MultiCounterLauncherFileName = "QuavaRixMultiCounter.exe";
    public const string MultiCounterLegacyExecutableName = "QuavaRixMultiCounter.legacy.exe";
    public const string MultiCounterLegacyAppMutexName = @"Local\QuavaRixMultiCounter_FenreLia_SingleInstance";

    public const string ForwardFileName = "forward-to";
    public const string MultiCounterProductFolderName = "QuavaRix Multi-Counter";

    public const string MultiCounterAppMutexName = @"Local\QuavaRix.V2.App.MultiCounter";

    public const string LegacyCompanyFolderName = "FenreLia Technologies";
    public const string LegacyPreferencesFileName = "shared_preferences.json";
    public const string LegacyAppMutexName = @"Local\QuavaRix_FenreLia_SingleInstance";
    public const string AppMutexName = @"Local\QuavaRix.V2.App";
    public const string ShowWindowEventName = @"Local\QuavaRix.V2.ShowWindow";
    public const string LauncherMutexName = @"Local\QuavaRix.V2.Launcher";
    public const string SetupMutexBaseName = "QuavaRix_Setup_Mutex";
    public static readonly IReadOnlyList<string> SetupMutexNames =
        [@"Local\" + SetupMutexBaseName, @"Global\" + SetupMutexBaseName];
    public const string UpdatingMutexName = @"Global\QuavaRix.V2.Updating";
    public const string UpdatePipeName = "QuavaRix.Update";
    public const string WaitForUpdateSwitch = "--wait-for-update";
    public static string LastAutoInstallFile() => Path.Combine(PublicUpdatesFolder(), "last-install.json");
    public const string InstallProgressFileName = "install-progress.json";

    public const string CompanyFolderName = "FenreLia Technologies";   // shared vendor folder in local app data
    public const string ProductFolderName = "QuavaRix";                   // this product
    public const string LauncherStateFileName = "launcher.json";
    public const string DbCompatLevelFileName = "db-compat-level";       // last-seen database compat level: one integer
    public const string LogsFolderName = "logs";
    public const string LauncherLogFileName = "launcher.log";
    public const string EditionChoiceFileName = "edition";               // name + when it was decided: how a machine that has
                                                                          // both editions remembers which one it runs, across updates

    public static readonly IReadOnlyList<string> LegacyRuntimeFiles =
    [
        "flutter_windows.dll",
        @"data\app.so",
    ];

    public static string PublicUpdatesFolder() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ProductFolderName,
            "updates",
            "public");

    public static string InstallProgressFile() => Path.Combine(PublicUpdatesFolder(), InstallProgressFileName);

    /// <summary>
    /// Falls back to the temp folder when the profile has no local app data path, so state paths
    /// are never built from an empty root.
    /// </summary>
    public static string LocalAppDataRoot()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrEmpty(localAppData) ? Path.GetTempPath() : localAppData;
    }

    /// <summary>
    /// The parameterless overload always means the single-counter state folder.
    /// </summary>
    public static string UserStateDirectory() => UserStateDirectory(InstallEdition.SingleCounter);

    /// Under the edition's own folder.
    public static string UserStateDirectory(InstallEdition edition) =>
        Path.Combine(LocalAppDataRoot(), CompanyFolderName, edition.StateFolderName);

    /// One file per version that has started on this machine, named for that version.
    public static string StartedMarkerFileName(string version) => "started-" + version + ".ok";

    public static string StartedMarkerPath(string stateDirectory, string version) =>
        Path.Combine(stateDirectory, StartedMarkerFileName(version));

    /// The version an app directory holds, or null if it is not the app slot of a version install.
    public static string? VersionOfAppDirectory(string appDirectory)
    {
        // Trimming the trailing separator keeps "…\app\1.2.3\" from yielding an empty name; for
        // that path the parent is "app" and the version is "1.2.3".
        var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(appDirectory));
        return string.Equals(dir.Parent?.Name, AppsFolderName, StringComparison.OrdinalIgnoreCase) ? dir.Name : null;
    }

    /// The launcher's own write of the started marker for the version in an app directory.
    public static bool TryReportStarted(string appDirectory, InstallEdition stateEdition)
    {
        var version = VersionOfAppDirectory(appDirectory);
        // A directory not directly under an "app" folder is not a version slot, so no marker is
        // written.
        if (version is null)
            return false;
        try
        {
            var state = UserStateDirectory(stateEdition);
            Directory.CreateDirectory(state);
            // The content is only a UTC timestamp; the file name carries the version.
            File.WriteAllText(StartedMarkerPath(state, version), DateTimeOffset.UtcNow.ToString("O"));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// Records the database compat level for the single-counter edition.
    public static bool TryWriteDbCompatLevel(int level) => TryWriteDbCompatLevel(level, InstallEdition.SingleCounter);

    /// Same file name in the edition's own state folder: each edition remembers its own compat level.
    public static bool TryWriteDbCompatLevel(int level, InstallEdition edition)
    {
        try
        {
            var state = UserStateDirectory(edition);
            Directory.CreateDirectory(state);
            // Invariant culture keeps the integer free of locale digit grouping or symbols, so a
            // reader parsing it invariantly gets the same value.
            File.WriteAllText(Path.Combine(state, DbCompatLevelFileName), level.ToString(CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// Small state files without trusting the size: none of these ever grow large, so a huge one is ignored.
    internal static string? ReadSmallFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Anything over 4096 bytes is treated as missing rather than read.
            if (!info.Exists || info.Length > 4096)
                return null;
            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
