/*
 * Holds the data a cloud restore passes around: the completion reply read from JSON, progress
 * snapshots, the outcome of a download, and the exception raised on failure. The exception carries
 * an error code, a transient flag and a status number.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using QuavaRix.Core;
using QuavaRix.Data;
using Microsoft.Data.Sqlite;

namespace QuavaRix.Sync;

public sealed record RestoreCompletion(
    string RestoreId,
    string TenantId,
    string DeviceId,
    long BaseSeq,
    long PullCursor,
    bool Handover,
    string? PreviousDeviceId)
{
    /// <summary>
    /// Reads restore_id from the root and every other field from the nested "sync" object. A
    /// missing required key or a value of the wrong JSON kind makes GetProperty or the typed getter
    /// throw.
    /// </summary>
    public static RestoreCompletion Parse(JsonElement root)
    {
        var sync = root.GetProperty("sync");
        return new RestoreCompletion(
            root.GetProperty("restore_id").GetString()!,
            sync.GetProperty("tenant_id").GetString()!,
            sync.GetProperty("device_id").GetString()!,
            sync.GetProperty("base_seq").GetInt64(),
            sync.GetProperty("pull_cursor").GetInt64(),
            sync.GetProperty("handover").GetBoolean(),
            sync.TryGetProperty("previous_device_id", out var previous) && previous.ValueKind == JsonValueKind.String
                ? previous.GetString()
                : null);
    }
}

public sealed record RestoreProgress(
    string Stage,
    long BytesDone,
    long BytesTotal,
    int PartsDone,
    int PartsTotal);

public sealed record RestoreDownload(
    string DatabasePath,
    string FileSha256,
    string DatabaseSha256,
    int PartsDownloaded,
    int PartsReused);

/// <summary>
/// When the caller omits them, Transient is false and Status is 0.
/// </summary>
public sealed class CloudRestoreException(
    string code,
    string message,
    bool Transient = false,
    int status = 0) : Exception(message)
{
    public string Code { get; } = code;
    public bool Transient { get; } = Transient;
    public int Status { get; } = status;
}
