using QuavaRix.Data.Legacy;
using QuavaRix.Launcher;
using QuavaRix.Legacy;

namespace QuavaRix.Desktop.Startup;

/// <summary>
/// The shop this run works on: its edition, the 1.x program's folders (<see cref="Legacy"/>) and this
/// version's own state folder. Built once the shop is known (<see cref="For"/>); every path under it
/// follows <c>--data-root</c> when that is given.
/// </summary>
public sealed class AppEnvironment
{
    private AppEnvironment(InstallEdition product, LegacyPaths legacy, string stateDirectory, bool redirected)
    {
        Product = product;
        Legacy = legacy;
        StateDirectory = stateDirectory;
        IsRedirected = redirected;
    }

    /// <summary>The edition this PC runs.</summary>
    public InstallEdition Product { get; }

    /// <summary>The 1.x program's folders for this edition.</summary>
    public LegacyPaths Legacy { get; }

    /// <summary>Which 1.x database this edition's shop holds.</summary>
    public LegacyLineage Lineage => Product.IsMultiCounter ? LegacyLineage.MultiCounter : LegacyLineage.SingleCounter;

    /// <summary>This version's own files for the edition (licence, counters, logs, settings).</summary>
    public string StateDirectory { get; }

    /// <summary>True when <c>--data-root</c> moved every folder away from the signed-in user's profile.</summary>
    public bool IsRedirected { get; }

    public string LicenceFile => Path.Combine(StateDirectory, "licence.dat");

    public string ArtworkStateFile => Path.Combine(StateDirectory, "artwork.json");

    public static AppEnvironment For(InstallEdition edition, string? dataRoot)
    {
        var (roaming, local) = RootsFor(dataRoot);
        var documents = dataRoot is null
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.Combine(dataRoot, "Documents");
        var legacy = new LegacyPaths(roaming, documents,
            edition.IsMultiCounter ? LegacyProduct.MultiBranch : LegacyProduct.Main);
        var state = dataRoot is null
            ? InstallContract.UserStateDirectory(edition)
            : Path.Combine(local, InstallContract.CompanyFolderName, edition.StateFolderName);
        return new AppEnvironment(edition, legacy, state, dataRoot is not null);
    }

    /// <summary>The roaming and the local application-data roots: the user's own, or under <c>--data-root</c>.</summary>
    public static (string RoamingAppData, string LocalAppData) RootsFor(string? dataRoot) =>
        dataRoot is null
            ? (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
               InstallContract.LocalAppDataRoot())
            : (Path.Combine(dataRoot, "Roaming"), Path.Combine(dataRoot, "Local"));

    /// <summary>Which shop this PC runs, from the shops' files and the recorded choice.</summary>
    public static EditionChoice DetectShop(string? dataRoot)
    {
        var (roaming, local) = RootsFor(dataRoot);
        return EditionChoice.Detect(roaming, local);
    }

    /// <summary>Records the database compat level for the launcher, in this edition's state folder; a
    /// redirected run leaves the user's folder alone.</summary>
    public bool TryWriteDbCompatLevel(int level) =>
        !IsRedirected && InstallContract.TryWriteDbCompatLevel(level, Product);
}
