/*
 * Defines the two install editions as fixed instances, each holding the names of its launcher,
 * legacy executable, legacy mutex, state folder and legacy data files. The private constructor
 * allows no other instances, so callers can compare editions by reference. Editions are looked up
 * by launcher file name or by edition name. ShopFound checks whether an edition's legacy shop data
 * exists under roaming app data.
 */
using System.IO;

namespace QuavaRix.Launcher;

public sealed class InstallEdition
{
    public static InstallEdition SingleCounter { get; } = new(
        name: "single-counter",
        productSlug: "agripos",
        launcherFileName: InstallContract.LauncherFileName,
        legacyExecutableName: InstallContract.LegacyExecutableName,
        legacyAppMutexName: InstallContract.LegacyAppMutexName,
        stateFolderName: InstallContract.ProductFolderName,
        legacyDataFolderName: "QuavaRix",
        legacyDatabaseFileName: "agripos.db");

    public static InstallEdition MultiCounter { get; } = new(
        name: "multi-counter",
        productSlug: "quavarix-multi",
        launcherFileName: InstallContract.MultiCounterLauncherFileName,
        legacyExecutableName: InstallContract.MultiCounterLegacyExecutableName,
        legacyAppMutexName: InstallContract.MultiCounterLegacyAppMutexName,
        stateFolderName: InstallContract.MultiCounterProductFolderName,
        legacyDataFolderName: "QuavaRix Multi-Counter",
        legacyDatabaseFileName: "agripos_multi.db");

    /// <summary>
    /// Single counter comes first, so any scan of All, including FromName and the legacy mutex
    /// list, sees it first.
    /// </summary>
    public static IReadOnlyList<InstallEdition> All { get; } = [SingleCounter, MultiCounter];

    private InstallEdition(
        string name,
        string productSlug,
        string launcherFileName,
        string legacyExecutableName,
        string legacyAppMutexName,
        string stateFolderName,
        string legacyDataFolderName,
        string legacyDatabaseFileName)
    {
        Name = name;
        ProductSlug = productSlug;
        LauncherFileName = launcherFileName;
        LegacyExecutableName = legacyExecutableName;
        LegacyAppMutexName = legacyAppMutexName;
        StateFolderName = stateFolderName;
        LegacyDataFolderName = legacyDataFolderName;
        LegacyDatabaseFileName = legacyDatabaseFileName;
    }

    public string Name { get; }
    public string ProductSlug { get; }
    public string LauncherFileName { get; }
    public string LegacyExecutableName { get; }
    public string LegacyAppMutexName { get; }
    public string StateFolderName { get; }
    public string LegacyDataFolderName { get; }
    public string LegacyDatabaseFileName { get; }

    /// <summary>
    /// This is a reference comparison, which holds because only the two static instances can exist.
    /// </summary>
    public bool IsMultiCounter => this == MultiCounter;

    /// <summary>
    /// Only the multi-counter launcher file name, matched ignoring case, picks MultiCounter; any
    /// other name, including an empty one, picks SingleCounter. For example,
    /// "C:\x\QUAVARIXMULTICOUNTER.EXE" gives MultiCounter.
    /// </summary>
    public static InstallEdition OfLauncher(string launcherPath) =>
        string.Equals(Path.GetFileName(launcherPath), InstallContract.MultiCounterLauncherFileName, StringComparison.OrdinalIgnoreCase)
            ? MultiCounter
            : SingleCounter;

    /// <summary>
    /// The name is trimmed and compared ignoring case, so " Multi-Counter" gives MultiCounter,
    /// while a null or unknown name gives null.
    /// </summary>
    public static InstallEdition? FromName(string? name) =>
        All.FirstOrDefault(e => string.Equals(e.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public string LegacyDataFolder(string roamingAppData) =>
        Path.Combine(roamingAppData, InstallContract.LegacyCompanyFolderName, LegacyDataFolderName);

    public bool ShopFound(string roamingAppData)
    {
        // An empty or relative roaming path reports no shop rather than being resolved against the
        // current directory.
        if (string.IsNullOrWhiteSpace(roamingAppData) || !Path.IsPathFullyQualified(roamingAppData))
            return false;
        var dataFolder = LegacyDataFolder(roamingAppData);
        // Either the legacy database or the legacy preferences file is enough to count as a shop.
        return File.Exists(Path.Combine(dataFolder, LegacyDatabaseFileName))
            || File.Exists(Path.Combine(dataFolder, InstallContract.LegacyPreferencesFileName));
    }

    public override string ToString() => Name;
}
