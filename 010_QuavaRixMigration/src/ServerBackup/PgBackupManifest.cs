/*
 * Describes a database dump in a JSON sidecar file stored beside it. Read and Write share one set
 * of serializer options, and snake_case property names fix the JSON keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuavaRix.Data;
namespace QuavaRix.Migration.ServerBackup;

public sealed record PgBackupManifest {
    public const int CurrentFormat = 1;

    /// <summary>
    /// A file without "format" reads back as 1, because deserialization keeps the property
    /// initializers; the same holds for schema, dump_sha256 and tables.
    /// </summary>
    [JsonPropertyName("format")]
    public int Format { get; init; } = CurrentFormat;

    [JsonPropertyName("app_version")]
    public string AppVersion { get; init; }

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; }

    [JsonPropertyName("source")]
    public string Source { get; init; }

    [JsonPropertyName("schema")]
    public string Schema { get; init; } = "public";

    [JsonPropertyName("server_version")]
    public string? ServerVersion { get; init; }

    [JsonPropertyName("user_version")]
    public long? UserVersion { get; init; }

    [JsonPropertyName("compat")]
    public int Compat { get; init; }

    [JsonPropertyName("dump_sha256")]
    public string DumpSha256 { get; init; } = string.Empty;

    [JsonPropertyName("dump_bytes")]
    public long DumpBytes { get; init; }

    [JsonPropertyName("tables")]
    public IReadOnlyList<TableDigest.Result> Tables { get; init; } = Array.Empty<TableDigest.Result>();

    [JsonPropertyName("seconds")]
    public double Seconds { get; init; }

    /// <summary>
    /// For example, "db.dump" gives "db.dump.json".
    /// </summary>
    public static string FileOf(string dump) => dump + ".json";

    /// <summary>
    /// Returns null when the sidecar is absent, unreadable or malformed, so callers treat a bad
    /// manifest the same as a missing one.
    /// </summary>
    public static PgBackupManifest? Read(string dump) {
        try {
            var file = FileOf(dump);
            return File.Exists(file) ? JsonSerializer.Deserialize<PgBackupManifest>(File.ReadAllText(file), Json) : null; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Takes the sidecar path itself; Read finds the manifest only if this is FileOf(dump). An
    /// existing file is overwritten.
    /// </summary>
    public void Write(string file) => File.WriteAllText(file, JsonSerializer.Serialize(this, Json));

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
