using System.Text.Json;
using System.Text.Json.Serialization;
using Npgsql;

namespace QuavaRix.Data.Server;

/// <summary>
/// What is in <c>%ProgramData%\QuavaRix\db\server.json</c>: where the machine's own PostgreSQL
/// server is, and which database in it belongs to this building.
/// </summary>
public sealed record LocalServerConfig
{
    /// <summary>The only format this build knows. Recorded so a reader can refuse.</summary>
    public const int CurrentFormat = 1;

    /// <summary>The Windows service name of the bundled PostgreSQL.</summary>
    public const string DefaultService = "QuavaRixDB";

    /// <summary>
    /// The port first choice. If it is taken the installer takes the next free one and records
    /// what it took, so a recorded port is a fact rather than a default.
    /// </summary>
    public const int DefaultPort = 54331;

    /// <summary>The last port tried: nine consecutive ports starting at <see cref="DefaultPort"/>.</summary>
    public const int LastFallbackPort = 54339;

    /// <summary>The owner role: runs setup and migrations and owns QuavaRix objects.</summary>
    public const string DefaultOwnerRole = "quavarix_owner";

    /// <summary>The limited role used for backups.</summary>
    public const string DefaultBackupRole = "quavarix_backup";

    /// <summary>Single-counter database name.</summary>
    public const string SingleCounterDatabase = "quavarix";

    /// <summary>Multi-counter database name.</summary>
    public const string MultiCounterDatabase = "quavarix_multi";

    /// <summary>
    /// Kept with the file so a later reader can compare it with CurrentFormat; Read itself does not
    /// check it.
    /// </summary>
    [JsonPropertyName("format")] public int Format { get; init; } = CurrentFormat;

    /// <summary>What the bundled PostgreSQL is recorded as, e.g. "16.13-1". Informational.</summary>
    [JsonPropertyName("pg_version")] public string? PgVersion { get; init; }

    /// <summary>Loopback by default.</summary>
    [JsonPropertyName("host")] public string Host { get; init; } = "127.0.0.1";

    /// <summary>The port the server answers on.</summary>
    [JsonPropertyName("port")] public int Port { get; init; } = DefaultPort;

    /// <summary>
    /// The Windows service to start or stop the server by; defaults to DefaultService when the file
    /// omits it.
    /// </summary>
    [JsonPropertyName("service")] public string Service { get; init; } = DefaultService;

    /// <summary>Folder holding PostgreSQL's tools - full path.</summary>
    [JsonPropertyName("bin")] public string BinDirectory { get; init; } = "";

    /// <summary>Folder holding the server's files.</summary>
    [JsonPropertyName("data")] public string DataDirectory { get; init; } = "";

    /// <summary>
    /// Role names default to the constants when the file omits them, so an older file still yields
    /// usable names.
    /// </summary>
    [JsonPropertyName("owner_role")] public string OwnerRole { get; init; } = DefaultOwnerRole;
    [JsonPropertyName("backup_role")] public string BackupRole { get; init; } = DefaultBackupRole;

    /// <summary>
    /// The database every counter uses when the building has a single counter.
    /// </summary>
    [JsonPropertyName("single_database")] public string SingleDatabase { get; init; } = SingleCounterDatabase;

    /// <summary>The multi-counter building's own database, used for every counter there.</summary>
    [JsonPropertyName("multi_database")] public string MultiDatabase { get; init; } = MultiCounterDatabase;

    /// <summary>The built <c>sql/setup.sql</c>, so re-running setup is one call away.</summary>
    [JsonPropertyName("setup_script")] public string? SetupScript { get; init; }

    /// <summary>The QuavaRix install folder the server belongs to.</summary>
    [JsonPropertyName("install_dir")] public string? InstallDirectory { get; init; }

    /// <summary>When the installer wrote this.</summary>
    [JsonPropertyName("written_at")] public string? WrittenAt { get; init; }

    /// <summary>The database that counters of this building connect to: <see cref="MultiDatabase"/> or <see cref="SingleDatabase"/>.</summary>
    public string DatabaseFor(bool multiCounter) => multiCounter ? MultiDatabase : SingleDatabase;

    /// <summary>The connection string for one database under the given role.</summary>
    public string ConnectionString(string database, string role, string password) =>
        new NpgsqlConnectionStringBuilder
        {
            Host = Host,
            Port = Port,
            Database = database,
            Username = role,
            Password = password,
            // The app opens this per call: a down server must fail quickly so that the
            // installer, the wrapper, and Backup can say so.
            Timeout = 5,
            ApplicationName = "QuavaRix",
        }.ToString();

    /// <summary>This machine's owner-role target - what setup and migrations run under.</summary>
    public PostgreSqlTarget Target(bool multiCounter, string ownerPassword) =>
        DatabaseTarget.PostgreSql(ConnectionString(DatabaseFor(multiCounter), OwnerRole, ownerPassword), "public");

    /// <summary>
    /// The server recorded at <see cref="LocalServerPaths.ServerFile"/>, or null when this
    /// machine has none or the file cannot be read. Never creates anything.
    /// </summary>
    public static LocalServerConfig? Read(LocalServerPaths paths)
    {
        // Only a null argument throws; every file problem below becomes a null result instead.
        ArgumentNullException.ThrowIfNull(paths);
        try
        {
            // A missing file is the normal case on a machine with no server, so it returns null
            // without throwing.
            if (!File.Exists(paths.ServerFile)) return null;
            // TrimStart, for the byte-order mark a PowerShell 5 writer prepends.
            var config = JsonSerializer.Deserialize<LocalServerConfig>(File.ReadAllText(paths.ServerFile).TrimStart('\uFEFF'), Json);
            // A port outside 1 to 65535 cannot be connected to, so such a file counts as no server
            // rather than a config that fails later at connect time.
            return config is { Port: > 0 and < 65536 } ? config : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Any unreadable file, whether locked, denied or malformed JSON, reads the same as a
            // missing one; other exceptions still propagate.
            return null;
        }
    }

    /// <summary>
    /// Writes <see cref="LocalServerPaths.ServerFile"/> through a temporary file, creating the folder.
    /// </summary>
    public void Write(LocalServerPaths paths)
    {
        // The folder may not exist on a first install, and the temporary file needs it before
        // anything is written.
        Directory.CreateDirectory(paths.DbFolder);
        var path = paths.ServerFile;
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
        // Writing the temporary file first and then moving it over the real one means a reader
        // never sees a half-written file: it finds either the old content or the new, and Read
        // never mistakes a torn write for a broken config.
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Indented so the file stays readable when opened by hand; the property names come from the
    /// JsonPropertyName attributes, not from this policy.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
