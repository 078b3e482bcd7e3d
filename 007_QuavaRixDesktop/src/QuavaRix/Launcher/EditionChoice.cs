/*
 * Decides which install edition, single counter or multi-counter, the launcher runs for the
 * current user by looking for each edition's legacy shop data in roaming app data. When both shops
 * exist, it falls back to the edition that TryRecord saved in local app data. If nothing was
 * saved, the result carries no edition and MustAsk is true. Each result also keeps its source tag
 * and which shops were seen, which drives the legacy mutexes to wait on and the text logged by
 * ToString.
 */
using System.IO;

namespace QuavaRix.Launcher;

public sealed record EditionChoice(InstallEdition? Edition, string Source,
    bool SingleShopFound, bool MultiShopFound)
{
    public const string FromMultiCounterData = "multi-counter-data";
    public const string FromSingleCounterData = "single-counter-data";
    public const string NewInstall = "new-install";
    public const string Chosen = "chosen";
    public const string Ask = "ask";
    public const string Forced = "forced";

    public bool BothShops => SingleShopFound && MultiShopFound;
    public bool MustAsk => Edition is null;

    /// <summary>
    /// With no edition decided, per-user state falls back to the single-counter edition's folder.
    /// </summary>
    public InstallEdition StateEdition => Edition ?? InstallEdition.SingleCounter;

    /// <summary>
    /// When no edition is decided, either legacy app may be running, so every edition's legacy
    /// mutex is listed; once decided, only that edition's mutex is listed.
    /// </summary>
    public IReadOnlyList<string> LegacyMutexesToWaitFor =>
        Edition is { } chosen
            ? [chosen.LegacyAppMutexName]
            : InstallEdition.All.Select(e => e.LegacyAppMutexName).ToArray();

    /// <summary>
    /// Skips detection: the shop flags only mirror the given edition, so BothShops is always false
    /// here.
    /// </summary>
    public static EditionChoice Of(InstallEdition edition, string source = Forced) =>
        new(edition, source,
            SingleShopFound: !edition.IsMultiCounter,
            MultiShopFound: edition.IsMultiCounter);

    public static EditionChoice DetectForCurrentUser()
    {
        var roamingAppData = Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        return Detect(roamingAppData, InstallContract.LocalAppDataRoot());
    }

    public static EditionChoice Detect(string roamingAppData, string localAppData)
    {
        var singleFound = InstallEdition.SingleCounter.ShopFound(roamingAppData);
        var multiFound = InstallEdition.MultiCounter.ShopFound(roamingAppData);

        // Checks run in order: both shops, then multi only, then neither (a new install, single
        // counter), then single only. For example, multi-counter data without single-counter data
        // yields MultiCounter from its data.
        if (singleFound && multiFound)
        {
            var recorded = ReadRecorded(localAppData);
            return recorded is null
                ? new EditionChoice(null, Ask, singleFound, multiFound)
                : new EditionChoice(recorded, Chosen, singleFound, multiFound);
        }

        if (multiFound)
            return new EditionChoice(InstallEdition.MultiCounter, FromMultiCounterData, singleFound, multiFound);
        if (!singleFound)
            return new EditionChoice(InstallEdition.SingleCounter, NewInstall, singleFound, multiFound);
        return new EditionChoice(InstallEdition.SingleCounter, FromSingleCounterData, singleFound, multiFound);
    }

    public static string RecordFile(string localAppData) => Path.Combine(
        localAppData, InstallContract.CompanyFolderName,
        InstallContract.ProductFolderName, InstallContract.EditionChoiceFileName);

    public static InstallEdition? ReadRecorded(string localAppData)
    {
        if (string.IsNullOrWhiteSpace(localAppData))
            return null;
        if (InstallContract.ReadSmallFile(RecordFile(localAppData)) is not { } text)
            return null;

        // Takes the first line of the form key=value whose key matches the edition file name,
        // ignoring case. Trim drops a trailing "\r" and a leading byte order mark is stripped. A
        // matching line whose value names no edition returns null at once, and later lines are not
        // read.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim().TrimStart('\uFEFF');
            var at = trimmed.IndexOf('=', StringComparison.Ordinal);
            if (at <= 0 || !string.Equals(trimmed[..at].Trim(), InstallContract.EditionChoiceFileName, StringComparison.OrdinalIgnoreCase))
                continue;
            return InstallEdition.FromName(trimmed[(at + 1)..]);
        }
        return null;
    }

    public static bool TryRecord(string localAppData, InstallEdition edition, DateTimeOffset at)
    {
        var file = RecordFile(localAppData);
        var staging = file + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writes to a staging file and then moves it over the record, so the record is
            // replaced by a finished file rather than written in place. The second line,
            // "chosen=", holds the time in round-trip format, and ReadRecorded ignores it.
            File.WriteAllText(staging, $"{InstallContract.EditionChoiceFileName}={edition.Name}\r\nchosen={at:O}\r\n");
            File.Move(staging, file, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public override string ToString() =>
        $"{Edition?.Name ?? "undecided"} ({Source}; shops found: single counter {(SingleShopFound ? "yes" : "no")}, Multi-Counter {(MultiShopFound ? "yes" : "no")})";
}
