/*
 * Turns a restore status JSON object into an immutable manifest record that an installer can act
 * on. Parse reads a required "sync" object and optional "file", "database" and "error" objects.
 * When an optional section is absent, its fields become zero, null or empty collections. Table and
 * figure maps are sorted by ordinal name. Two helpers read optional string and number fields,
 * returning null for a missing field or one of the wrong JSON kind.
 */
using System.Text.Json;

namespace QuavaRix.Sync;

/// <summary>What an installer reads to restore a database.</summary>
public sealed record RestoreManifest(
    string RestoreId,
    string Status,                 // building | ready | completed
    string? ErrorCode,
    string? ErrorMessage,
    int? UserVersion,              // app schema the captured database was built for
    string? Lineage,
    long FileBytes,
    string? FileSha256,
    int PartSize,
    IReadOnlyList<RestorePart> Parts,
    long DatabaseBytes,
    string? DatabaseSha256,
    long Rows,
    IReadOnlyDictionary<string, RestoreTable> Tables,   // name → rows + digest
    IReadOnlyDictionary<string, string> Figures,        // aggregate → digest
    string? FollowedDeviceId,
    long? FollowedSeq,
    long? AsOfServerSeq,
    bool Handover,
    DateTimeOffset? ExpiresAt)
{
    public bool IsBuilding => Status == "building";
    /// <summary>
    /// Any status other than the three listed is neither building nor ready.
    /// </summary>
    public bool IsReady    => Status is "ready" or "completed";

    public static RestoreManifest Parse(JsonElement root)
    {
        var file  = root.TryGetProperty("file",     out var f) && f.ValueKind == JsonValueKind.Object ? f : (JsonElement?)null;
        var db    = root.TryGetProperty("database", out var d) && d.ValueKind == JsonValueKind.Object ? d : (JsonElement?)null;
        // Unlike the other sections, "sync" is required: GetProperty throws KeyNotFoundException
        // when it is missing.
        var sync  = root.GetProperty("sync");
        var error = root.TryGetProperty("error",    out var e) && e.ValueKind == JsonValueKind.Object ? e : (JsonElement?)null;

        var parts = new List<RestorePart>();
        // Parts keep their JSON array order. Inside each part, "n", "bytes" and "sha256" are all
        // required.
        if (file is { } fe && fe.TryGetProperty("parts", out var pe) && pe.ValueKind == JsonValueKind.Array)
            parts.AddRange(pe.EnumerateArray().Select(p => new RestorePart(
                p.GetProperty("n").GetInt32(),
                p.GetProperty("bytes").GetInt64(),
                p.GetProperty("sha256").GetString()!)));

        // Ordinal sorting gives a stable enumeration order whatever order the JSON used. A
        // repeated name keeps its last value, because these maps are filled through the indexer.
        SortedDictionary<string, RestoreTable> tables = new(StringComparer.Ordinal);
        SortedDictionary<string, string> figures = new(StringComparer.Ordinal);
        if (db is { } de)
        {
            // Once a "database" object is present, its "tables", "figures", "bytes" and "rows"
            // must also exist.
            foreach (var t in de.GetProperty("tables").EnumerateObject())
                tables[t.Name] = new RestoreTable(t.Value.GetProperty("rows").GetInt64(), t.Value.GetProperty("digest").GetString()!);
            foreach (var fg in de.GetProperty("figures").EnumerateObject())
                figures[fg.Name] = fg.Value.GetString()!;
        }

        return new RestoreManifest(
            root.GetProperty("restore_id").GetString()!,
            root.GetProperty("status").GetString()!,
            error is { } err ? err.GetProperty("code").GetString() : null,
            error is { } err2 && err2.TryGetProperty("message", out var em) ? em.GetString() : null,
            Int(root, "user_version") is { } uv ? (int)uv : null,
            Text(root, "lineage"),
            file is { } fe2 ? fe2.GetProperty("bytes").GetInt64() : 0,
            file is { } fe3 ? Text(fe3, "sha256") : null,
            file is { } fe4 ? fe4.GetProperty("part_size").GetInt32() : 0,
            parts,
            db is { } de2 ? de2.GetProperty("bytes").GetInt64() : 0,
            db is { } de3 ? Text(de3, "sha256") : null,
            db is { } de4 ? de4.GetProperty("rows").GetInt64() : 0,
            tables, figures,
            Text(sync, "followed_device_id"),
            Int(sync, "followed_seq"),
            Int(sync, "as_of_server_seq"),
            sync.TryGetProperty("handover", out var h) && h.ValueKind == JsonValueKind.True,
            SyncState.ParseTime(Text(root, "expires_at")));
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// GetInt64 throws FormatException for numbers such as 1.5 or values outside the long range.
    /// </summary>
    private static long? Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : null;
}
