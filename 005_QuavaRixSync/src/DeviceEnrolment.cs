using System.Collections.Frozen;
using System.Text;
using System.Text.Json;
using QuavaRix.Data;

namespace QuavaRix.Sync;

/// <summary>
/// The outcome of enrolling this PC with the sync server.
/// </summary>
/// <remarks>
/// Returns instead of throwing, like every other sync outcome.
/// </remarks>
/// <param name="Device">Present only on success.</param>
/// <param name="Error">The server's error, kept verbatim.</param>
/// <param name="RetryAfter">The server's retry hint, when it gave one.</param>
public sealed record EnrolmentResult(
    EnrolmentOutcome Outcome,
    string Code,
    string Message,
    EnrolledDevice? Device = null,
    ApiError? Error = null,
    TimeSpan? RetryAfter = null)
{
    /// <summary>Success is the only outcome that means sync can run at all.</summary>
    public bool IsEnrolled => Outcome is EnrolmentOutcome.Enrolled;

    /// <summary>
    /// Worth asking again on the next cycle with no human involved.
    /// </summary>
    public bool IsTransient => Outcome is EnrolmentOutcome.LicenceUnknown
        or EnrolmentOutcome.LegacyTokenMismatch
        or EnrolmentOutcome.Unavailable
        or EnrolmentOutcome.RateLimited;
}

/// <summary>Stable result taxonomy for the enrolment call.</summary>
public enum EnrolmentOutcome
{
    /// <summary>A v2 device token was issued. Sync can start.</summary>
    Enrolled,
    /// <summary>No machine id, licence key or legacy token on file.</summary>
    NotActivated,
    /// <summary>No <c>v2_device</c> row yet.</summary>
    NotMigrated,
    /// <summary>Not a known licence key on this server.</summary>
    LicenceUnknown,
    /// <summary>The licence is no longer usable.</summary>
    LicenceNotValid,
    /// <summary>The machine id is not registered against this licence.</summary>
    MachineNotActivated,
    /// <summary>The legacy token no longer matches.</summary>
    LegacyTokenMismatch,
    /// <summary>The legacy token has expired.</summary>
    LegacyTokenExpired,
    /// <summary>QuavaRix produced a request the server would not accept.</summary>
    InvalidRequest,
    /// <summary>Rate limited. <see cref="EnrolmentResult.RetryAfter"/> says when.</summary>
    RateLimited,
    /// <summary>No usable answer: offline, timeout, or a server fault.</summary>
    Unavailable,
    /// <summary>Any other refusal, surfaced as the server's own code and message.</summary>
    Refused,
}

/// <summary>
/// Enrolment of a V2 PC with its tenant's sync server, through
/// <see cref="SyncApiClient"/>.
/// </summary>
public sealed class DeviceEnrolment
{
    private readonly AgroDatabase _db;
    private readonly SyncApiClient _api;
    private readonly IDeviceCredentialStore _store;

    public DeviceEnrolment(AgroDatabase db, SyncApiClient api, IDeviceCredentialStore store)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Registers this PC with its tenant.
    /// </summary>
    /// <param name="activation">
    /// The legacy licence key, legacy token and machine id stored on this PC.
    /// </param>
    public async Task<EnrolmentResult> EnrolAsync(
        LegacyActivation activation,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(activation);

        (string? InstallId, string? MachineId) identity = await _db.ReadAsync(s =>
        {
            // The oldest row is taken; a row with a null created_at sorts first, so it is
            // preferred over dated ones.
            DbRow? row = s.QuerySingleOrDefault(
                "SELECT install_id, machine_id FROM v2_device ORDER BY created_at ASC NULLS FIRST LIMIT 1");
            return (
                row?.Text("install_id"),
                // The row's machine id wins over the caller's.
                row?.Text("machine_id") is { Length: > 0 } machine ? machine : activation.MachineId);
        }).ConfigureAwait(false);

        // Checked before activation data, so a database without a V2 identity reports NotMigrated
        // even when the licence key and token are also missing.
        if (string.IsNullOrWhiteSpace(identity.InstallId))
        {
            return new EnrolmentResult(EnrolmentOutcome.NotMigrated, "sync.not_migrated",
                "This database has no V2 device identity yet. Restart QuavaRix so the upgrade can finish.");
        }

        string? machineId = identity.MachineId;
        if (string.IsNullOrWhiteSpace(machineId)
            || string.IsNullOrWhiteSpace(activation.LicenseKey)
            || string.IsNullOrWhiteSpace(activation.LegacyToken))
        {
            return new EnrolmentResult(EnrolmentOutcome.NotActivated, "sync.not_activated",
                "This PC is not activated with a licence key, so it cannot join QuavaRix Cloud.");
        }

        // Serialised as a plain string map, so all four values go out as JSON strings under the
        // server's snake_case field names.
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
        {
            ["license_key"] = activation.LicenseKey,
            ["machine_id"] = machineId,
            // The identity the V2 install was created under.
            ["install_id"] = identity.InstallId!.ToLowerInvariant(),
            ["legacy_token"] = activation.LegacyToken,
        });

        ApiResponse response = await _api.PostAsync(
            "devices/enrol", body, null, ct).ConfigureAwait(false);

        if (!response.IsSuccess)
        {
            return Failure(response);
        }

        // A 200 body missing "token", "device" or "tenant" throws KeyNotFoundException, a
        // non-string value throws InvalidOperationException, and a null id throws FormatException;
        // all three are caught below.
        EnrolledDevice device;
        string token;
        try
        {
            (device, token) = Parse(response.Body);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // A server that answers 200 in a shape we do not know must not
            // take the app or the sync loop down with it.
            return new EnrolmentResult(EnrolmentOutcome.Unavailable, "network.unexpected_answer",
                "QuavaRix Cloud answered the enrolment in an unexpected shape.");
        }

        // The old device and tenant ids are read and replaced inside one write, so the comparison
        // and the overwrite see the same state.
        await _db.WriteAsync(s =>
        {
            // Read BEFORE the writes below overwrite the old identity.
            string? currentDevice = SyncState.Get(s, "sync.device_id");
            string? currentTenant = SyncState.Get(s, "sync.tenant_id");

            // Enrolling as a different device invalidates everything prepared
            // for the old one.
            bool syncDeviceChanged = currentDevice is not null
                && !string.Equals(currentDevice, device.DeviceId, StringComparison.OrdinalIgnoreCase);

            // Push sequence, pending mirror snapshots and the snapshot requirement are reset
            // together so the new device starts from a full snapshot rather than continuing the
            // old device's numbering.
            if (syncDeviceChanged)
            {
                SyncPusher.ResetSequence(s);
                MirrorSnapshots.Abandon(s);
                QuavaRix.Data.Mirror.MirrorState.RequireSnapshot(s, "enrolled");
            }

            // Re-enrolment under a different tenant clears the pull cursor.
            if (currentTenant is not null
                && !string.Equals(currentTenant, device.TenantId, StringComparison.OrdinalIgnoreCase))
            {
                // Only the pull cursor is cleared; device-side push state is reset only by the
                // device check above, so a tenant change with the same device id keeps its push
                // sequence.
                SyncState.Delete(s, "sync.pull.cursor");
            }

            // Ids arrive lower-cased from Parse, and the comparisons above ignore case, so ids
            // stored in other casing still compare equal.
            SyncState.Set(s, "sync.device_id", device.DeviceId);
            SyncState.Set(s, "sync.tenant_id", device.TenantId);
            SyncState.Set(s, "sync.tenant_name", device.TenantName);
            SyncState.Set(s, "sync.tenant_sync_enabled",
                device.TenantSyncEnabled ? "1" : "0");
            SyncState.SetTime(s, "sync.enrolled_at", s.Database.Clock.Now);

            // Re-enrolment clears the persisted operator pause.
            SyncState.Delete(s, "sync.paused");

            return syncDeviceChanged;
        }).ConfigureAwait(false);

        // The credential is saved only after the database write completes, so a failed write
        // leaves no stored token for an unrecorded device.
        _store.Save(new DeviceCredential(
            token, device.DeviceId, device.TenantId, device.CredentialExpiresAt, device.TenantName));

        return new EnrolmentResult(EnrolmentOutcome.Enrolled, "enrolled",
            $"This PC joined QuavaRix Cloud as part of {device.TenantName}.", Device: device);
    }

    /// <summary>
    /// Maps the server's error code to an enrolment outcome, keeping the
    /// server's own code and message.
    /// </summary>
    private static EnrolmentResult Failure(ApiResponse response)
    {
        // Without a server error body the code is built from the HTTP status, e.g. a bare 503
        // becomes "http.503", which falls through to the status checks below.
        ApiError error = response.Error
            ?? new ApiError("http." + response.Status.ToString(System.Globalization.CultureInfo.InvariantCulture), "Enrolment failed.");

        // Known server codes win over the status: a 429 carrying "enrol.licence_unknown" maps to
        // LicenceUnknown, not RateLimited.
        EnrolmentOutcome outcome = error.Code switch
        {
            "enrol.licence_unknown" => EnrolmentOutcome.LicenceUnknown,
            "enrol.licence_not_valid" => EnrolmentOutcome.LicenceNotValid,
            "enrol.machine_not_activated" => EnrolmentOutcome.MachineNotActivated,
            "enrol.legacy_token_mismatch" => EnrolmentOutcome.LegacyTokenMismatch,
            "enrol.legacy_token_expired" => EnrolmentOutcome.LegacyTokenExpired,
            "validation.failed" => EnrolmentOutcome.InvalidRequest,
            _ when response.Status == 429 => EnrolmentOutcome.RateLimited,
            _ when response.IsTransient => EnrolmentOutcome.Unavailable,
            _ => EnrolmentOutcome.Refused,
        };

        // RetryAfter is passed on for every outcome, not only RateLimited.
        return new EnrolmentResult(outcome, error.Code, error.Message, Error: error,
            RetryAfter: response.RetryAfter);
    }

    private static (EnrolledDevice Device, string Token) Parse(JsonElement body)
    {
        // A JSON null token throws FormatException rather than producing an empty credential.
        string token = body.GetProperty("token").GetString()
            ?? throw new FormatException("token");
        JsonElement device = body.GetProperty("device");
        JsonElement tenant = body.GetProperty("tenant");

        string deviceId = (device.GetProperty("id").GetString()
            ?? throw new FormatException("device.id")).ToLowerInvariant();
        // Machine and install ids must be present but may be null, which becomes an empty string.
        string machineId = device.GetProperty("machine_id").GetString() ?? string.Empty;
        string installId = device.GetProperty("install_id").GetString() ?? string.Empty;

        string tenantId = (tenant.GetProperty("id").GetString()
            ?? throw new FormatException("tenant.id")).ToLowerInvariant();
        string tenantName = tenant.TryGetProperty("name", out JsonElement name)
            ? name.GetString() ?? string.Empty : string.Empty;

        // Only a literal JSON true enables sync; a missing field, "true" as a string or 1 all
        // count as disabled.
        bool syncEnabled = tenant.TryGetProperty("sync_enabled", out JsonElement enabled)
            && enabled.ValueKind == JsonValueKind.True;

        // A non-string expires_at or server_time is passed to ParseTime as null instead of
        // throwing.
        DateTimeOffset? expiresAt = body.TryGetProperty("expires_at", out JsonElement expiry)
            ? SyncState.ParseTime(expiry.ValueKind == JsonValueKind.String ? expiry.GetString() : null)
            : null;
        // Cloned so the licence element outlives the response document it came from.
        JsonElement? licence = body.TryGetProperty("licence", out JsonElement lic) ? lic.Clone() : null;
        DateTimeOffset? serverTime = body.TryGetProperty("server_time", out JsonElement st)
            ? SyncState.ParseTime(st.ValueKind == JsonValueKind.String ? st.GetString() : null)
            : null;

        return (new EnrolledDevice(deviceId, machineId, installId, tenantId, tenantName,
            syncEnabled, expiresAt, licence, serverTime), token);
    }
}
