namespace QuavaRix.Data.Server;

/// <summary>
/// Where this build expects its own PostgreSQL server's files to be.
/// </summary>
/// <remarks>
/// One copy of PostgreSQL per machine, rooted at <c>%ProgramData%\QuavaRix\db</c>.
/// One layout means one uninstall and no way for two copies to disagree.
/// </remarks>
public sealed record LocalServerPaths(string Root)
{
    /// <summary>The folder used - one per machine, not per user.</summary>
    public const string FolderName = "QuavaRix";

    /// <summary>The machine's <c>%ProgramData%</c>, without waiting on a shell.</summary>
    public static LocalServerPaths ForMachine() => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), FolderName));

    /// <summary>The folder holding the server's configuration, status and secrets.</summary>
    public string DbFolder => Path.Combine(Root, "db");

    /// <summary>The file <see cref="LocalServerConfig"/> is read from and written to.</summary>
    public string ServerFile => Path.Combine(DbFolder, "server.json");

    /// <summary>The setup status file read and written by <see cref="SetupStatus"/>.</summary>
    public string StatusFile => Path.Combine(DbFolder, "setup-status.json");

    /// <summary>The owner role's password.</summary>
    public string OwnerSecretFile => Path.Combine(DbFolder, "owner.secret");

    /// <summary>The backup role's password.</summary>
    public string BackupSecretFile => Path.Combine(DbFolder, "backup.secret");

    /// <summary>The database setup log.</summary>
    public string SetupLog => Path.Combine(Root, "logs", "db-setup.log");

    /// <summary>Where the server's files live.</summary>
    public string DataDirectory => Path.Combine(Root, "pgdata");
}
