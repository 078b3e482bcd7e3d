namespace QuavaRix.Sync;

/// <summary>
/// Immutable restore report. CloudCopyIsAnotherPcs prefers the explicit SnapshotAllowed verdict;
/// only when that is null does it fall back to rows, follow state and mirror status, where "" or
/// "empty" never counts as another PC's copy.
/// </summary>
public sealed record RestoreAvailability(
    bool Available,
    string? ErrorCode,
    string? ErrorMessage,
    string ShopName,
    string MirrorStatus,
    long Rows,
    int Tables,
    DateTimeOffset? LastChangeAt,
    int? UserVersion,
    string Lineage,
    bool ThisDeviceIsFollowed,
    bool? SnapshotAllowed = null,
    string? SnapshotRefusalCode = null,
    string? SnapshotRefusalMessage = null,
    string? SnapshotRefusalReason = null)
{
    // D5 (pass 2): "cloud copy is from another PC" fires when the cloud is
    // AUTHORITATIVELY followed by some other device, not on a mirror-
    // status guess failing to reach "this PC" (all a mirror literally
    // resting at its on-disk default "" ever proves).
    public bool CloudCopyIsAnotherPcs =>
        SnapshotAllowed.HasValue
            ? !SnapshotAllowed.Value
            : Rows > 0 && !ThisDeviceIsFollowed && MirrorStatus is not ("" or "empty");
}
