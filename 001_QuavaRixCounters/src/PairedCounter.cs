/*
 * Builds an immutable view of a paired counter device from a database row, deriving whether it is
 * still active and whether it uses the legacy protocol.
 */
using System.Runtime.CompilerServices;
using QuavaRix.Data;

namespace QuavaRix.Counters;

/// <summary>
/// <c>counter_devices</c> row, with protocol + revocation derived.
/// </summary>
public sealed record PairedCounter(
    string CounterId,
    string TokenHash,
    string Protocol,
    string? MachineId,
    string Name,
    string Tag,
    string PairedAt,
    string? LastSeenAt,
    string? LastAddress,
    string? AppVersion,
    string? RevokedAt)
{
    /// <summary>
    /// Any non-null revocation timestamp marks the device revoked.
    /// </summary>
    public bool IsActive => RevokedAt is null;
    /// <summary>
    /// Ordinal, case-sensitive comparison, so "Legacy" is not treated as legacy.
    /// </summary>
    public bool IsLegacy => Protocol == "legacy";

    /// <summary>
    /// Columns are passed positionally, so their order must match the record's parameters; optional
    /// columns use Text.
    /// </summary>
    internal static PairedCounter From(DbRow r) => new(
        r.TextOrEmpty("counter_id"),
        r.TextOrEmpty("token_hash"),
        r.TextOrEmpty("protocol"),
        r.Text("machine_id"),
        r.TextOrEmpty("name"),
        r.TextOrEmpty("tag"),
        r.TextOrEmpty("paired_at"),
        r.Text("last_seen_at"),
        r.Text("last_address"),
        r.Text("app_version"),
        r.Text("revoked_at"));
}
