/*
 * Maps one root directory to the fixed file and folder locations of the update protocol.
 * ForMachine roots it in the common application data folder. Each path is recomputed from Root on
 * every access.
 */
namespace QuavaRix.Update;

/// <summary>Fixed protocol paths derived from the machine-wide <c>%ProgramData%\QuavaRix\updates</c> root.</summary>
public sealed record UpdatePaths(string Root)
{
    public static UpdatePaths ForMachine() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuavaRix", "updates"));

    public string StateFile => Path.Combine(Root, "state.json");
    public string ConfigFile => Path.Combine(Root, "config.json");
    public string CredentialFile => Path.Combine(Root, "credential.dat");
    public string Downloads => Path.Combine(Root, "downloads");
    public string Staged => Path.Combine(Root, "staged");
    public string Logs => Path.Combine(Root, "logs");
    public string Public => Path.Combine(Root, "public");
    public string LastInstallFile => Path.Combine(Public, "last-install.json");
    public string Installed => Path.Combine(Public, "installed");
    /// <summary>
    /// The version is joined unchanged, so "1.2.3" gives installed\1.2.3.json and
    /// installed\QuavaRix_Setup_v1.2.3.exe.
    /// </summary>
    public string InstalledRelease(string version) => Path.Combine(Installed, version + ".json");
    public string InstalledSetup(string version) => Path.Combine(Installed, "QuavaRix_Setup_v" + version + ".exe");
    /// <summary>
    /// Restore points sit beside Root, not inside it, for example QuavaRix\backups\pre-update, so
    /// Root needs a parent directory.
    /// </summary>
    public string RestorePoints => Path.Combine(Path.GetDirectoryName(Root)!, "backups", "pre-update");
}
