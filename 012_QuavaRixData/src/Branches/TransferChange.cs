using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuavaRix.Data.Branches;

/// <summary>One row the sync feed wants to write, as the master's ownership judge
/// sees it.</summary>
public sealed record TransferChange(string Table, TransferChangeKind Kind,
    long WriterBranch,
    IReadOnlyDictionary<string, object?> Old,
    IReadOnlyDictionary<string, object?> New);

/// <summary>
/// Stays in step with RowOp in Replication by member order, though the two are separate types.
/// </summary>
public enum TransferChangeKind
{
    Insert, Update, Delete
}

/// <summary>
/// The verdict on one change from a transfer. Carried as a value rather than
/// thrown, so a caller can refuse one change and still take the rest.
/// Refuse builds the one refused case.
/// Equality compares by value, so the same refusal and the same verdict compare
/// equal.
/// </summary>
public sealed record TransferVerdict(bool Accepted, string? Code = null,
    string? Reason = null)
{
    /// <summary>The verdict that lets the change through.</summary>
    public static TransferVerdict Accept { get; } = new(true);

    /// <summary>Refuse one change with a stable code and a reason the operator can
    /// read.</summary>
    public static TransferVerdict Refuse(string code, string reason)
        => new(Accepted: false, code, reason);
}

/// <summary>
/// Who owns each column of a change to a transfer, and what a value can lawfully
/// go to from where it is now. The one decision the master and every branch's own
/// feed make about the same transfer, so the two cannot answer differently.
///
///   v2_transfers
///     SenderFields           the sending branch only
///     ReceiverFields         the receiving branch only
///     status                 whoever moves it, only along the next step
///     updated_at             either side
///     A new transfer is made by the sending branch only, as a draft or in transit;
///     a transfer is never deleted.
///   v2_transfer_items
///     ReceiverItemFields     the receiving branch, while the transfer is in transit
///     every other column     the sending branch, while the transfer is a draft
///     Lines are added or removed by the sending branch only, on a draft.
/// A table other than these two is an argument error.
/// </summary>
public static class TransferOwnership
{
    public const string TransfersTable = "v2_transfers";
    public const string ItemsTable = "v2_transfer_items";

    /// <summary>The column whose value walks a transfer's steps.</summary>
    public const string StateColumn = "status";

    public const string WrongBranchCode = "transfer.wrong_branch";
    public const string FieldNotOwnedCode = "transfer.field_not_owned";
    public const string MovedOnCode = "transfer.moved_on";
    public const string NotAStepCode = "transfer.not_a_step";
    public const string CallBackOnlineCode = "transfer.call_back_online";

    private const string MovedOnText =
        "This transfer has moved on and cannot be changed that way.";

    // The column sets are exposed read-only and built once.
    public static readonly IReadOnlySet<string> SenderFields = new HashSet<string>(
        new[] { "id", "transfer_no", "from_branch", "to_branch", "notes",
            "created_by", "created_at", "sent_by", "sent_at",
            "cancelled_by", "cancelled_at", "cancel_note" },
        StringComparer.OrdinalIgnoreCase);

    public static readonly IReadOnlySet<string> ReceiverFields = new HashSet<string>(
        new[] { "received_by", "received_at", "received_notes" },
        StringComparer.OrdinalIgnoreCase);

    public static readonly IReadOnlySet<string> ReceiverItemFields = new HashSet<string>(
        new[] { "qty_received", "to_batch_id", "discrepancy_note" },
        StringComparer.OrdinalIgnoreCase);

    public static readonly IReadOnlySet<string> EitherSide = new HashSet<string>(
        new[] { "updated_at" }, StringComparer.OrdinalIgnoreCase);

    private enum Side { None, Sender, Receiver }

    /// <summary>
    /// The verdict on one change from a transfer. masterFromBranch, masterToBranch
    /// and masterStatus are the cloud's own row as it is now, null when there
    /// isn't one.
    /// </summary>
    public static TransferVerdict Judge(TransferChange change,
                                        long? masterFromBranch, long? masterToBranch,
                                        string? masterStatus)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Table names compare without case, so "V2_Transfers" is judged like "v2_transfers"; any
        // other table throws instead of refusing, since it means the caller routed a non-transfer
        // row here.
        return change.Table.ToLowerInvariant() switch
        {
            TransfersTable => JudgeTransfer(change, masterFromBranch, masterToBranch,
                masterStatus),
            ItemsTable => JudgeItem(change, masterFromBranch, masterToBranch,
                masterStatus),
            _ => throw new ArgumentException(change.Table + " is not a transfer table.",
                     nameof(change)),
        };
    }

    private static TransferVerdict JudgeTransfer(TransferChange change,
                                                 long? from, long? to, string? status)
    {
        switch (change.Kind)
        {
            case TransferChangeKind.Insert:
                {
                    // A from_branch that is missing or can't be read as a whole number becomes
                    // null, which never equals the writer, so the insert is refused as the wrong
                    // branch.
                    long? newFrom = AsLong(change.New.GetValueOrDefault("from_branch"));
                    // A new row with no status, or a status that isn't a string, is taken as a
                    // draft.
                    string insertState = change.New.GetValueOrDefault(TransferOwnership.StateColumn)
                        as string ?? "draft";
                    if (newFrom != change.WriterBranch)
                        return TransferVerdict.Refuse(
                            WrongBranchCode,
                            "Only the sending branch can make a transfer.");
                    if (insertState is not ("draft" or "in_transit"))
                        return TransferVerdict.Refuse(
                            NotAStepCode,
                            "A new transfer starts as a draft or on the road, never received or cancelled.");
                    return TransferVerdict.Accept;
                }

            case TransferChangeKind.Delete:
                return TransferVerdict.Refuse(
                    NotAStepCode,
                    "A transfer is never deleted: a draft is discarded, a sent one is called back.");

            default:
                // Updates and deletes of items need the cloud's row; when any of the three master
                // values is null the change is treated as stale, not as an error.
                if (from is null || to is null || status is null)
                    return TransferVerdict.Refuse(
                        MovedOnCode,
                        "The cloud does not have this transfer.");

                // When from and to are the same branch, the writer counts as the sender, so the
                // receiver-only columns stay closed to it.
                var side = change.WriterBranch == from ? Side.Sender
                    : change.WriterBranch == to ? Side.Receiver
                    : Side.None;
                if (side == Side.None)
                    return TransferVerdict.Refuse(
                        WrongBranchCode,
                        "Only the sending and receiving branches can change a transfer.");

                // Only the columns present in New are checked; a column not listed anywhere falls
                // to the sender, so unknown columns are sender-owned.
                foreach (string column in change.New.Keys)
                {
                    if (EitherSide.Contains(column)) continue;
                    // Status is skipped here because its ownership depends on the step, which is
                    // judged below.
                    if (string.Equals(column, StateColumn, StringComparison.OrdinalIgnoreCase)) continue;
                    Side owner = ReceiverFields.Contains(column) ? Side.Receiver : Side.Sender;
                    if (owner != side)
                        return TransferVerdict.Refuse(FieldNotOwnedCode, side == Side.Receiver
                            ? "The receiving branch cannot change the transfer's " + column + "."
                            : "The sending branch cannot change the transfer's " + column + ".");
                }

                // A status that is present but not a string, such as null, skips step checking and
                // falls through to the draft-only rule below.
                if (change.New.TryGetValue(StateColumn, out object? newValue) && newValue is string newState)
                {
                    string? oldState = change.Old.GetValueOrDefault(StateColumn) as string;
                    // The writer's idea of the old status must match the cloud's, so a change
                    // built on a stale row is refused as moved on rather than replayed.
                    if (oldState != status)
                        return TransferVerdict.Refuse(MovedOnCode, MovedOnText);
                    // The only steps a branch copy may make: the sender sends or discards a draft,
                    // and the receiver receives one in transit.
                    bool stepped = (side, oldState, newState) switch
                    {
                        (Side.Sender, "draft", "in_transit") => true,
                        (Side.Sender, "draft", "cancelled") => true,
                        (Side.Receiver, "in_transit", "received") => true,
                        _ => false
                    };
                    if (!stepped)
                    {
                        // Cancelling a transfer already in transit is a recall, which is kept to
                        // the cloud.
                        if (side == Side.Sender && oldState == "in_transit" && newState == "cancelled")
                            return TransferVerdict.Refuse(CallBackOnlineCode,
                                "Calling a transfer back is done through QuavaRix Cloud, never from a PC's own copy.");
                        // A receiver trying any target other than received is pointed at the
                        // sending branch, whose column it is.
                        if (side == Side.Receiver && newState != "received")
                            return TransferVerdict.Refuse(WrongBranchCode,
                                "Switch to the sending branch to change this transfer.");
                        return TransferVerdict.Refuse(NotAStepCode, MovedOnText);
                    }
                    return TransferVerdict.Accept;
                }

                // With no status step, other columns change only while the transfer is a draft and
                // only from the sender; a receiver filling its own columns this way is refused.
                return side == Side.Sender && status == "draft"
                    ? TransferVerdict.Accept
                    : TransferVerdict.Refuse(MovedOnCode, MovedOnText);
        }
    }

    private static TransferVerdict JudgeItem(TransferChange change,
                                             long? from, long? to, string? status)
    {
        if (from is null || to is null || status is null)
            return TransferVerdict.Refuse(MovedOnCode,
                "The cloud does not have this transfer.");

        var side = change.WriterBranch == from ? Side.Sender
            : change.WriterBranch == to ? Side.Receiver
            : Side.None;
        if (side == Side.None)
            return TransferVerdict.Refuse(WrongBranchCode,
                "Only the sending and receiving branches can change a transfer.");

        // Adding or removing a line is the sender's alone and only on a draft; the columns aren't
        // checked for these kinds.
        if (change.Kind is TransferChangeKind.Insert or TransferChangeKind.Delete)
        {
            if (side != Side.Sender)
                return TransferVerdict.Refuse(FieldNotOwnedCode,
                    "The receiving branch cannot add or remove a transfer's lines.");
            return status == "draft"
                ? TransferVerdict.Accept
                : TransferVerdict.Refuse(MovedOnCode, MovedOnText);
        }

        foreach (string column in change.New.Keys)
        {
            // Unlike the transfer rule there are no either-side columns here, so updated_at on a
            // line belongs to the sender.
            Side owner = ReceiverItemFields.Contains(column) ? Side.Receiver : Side.Sender;
            if (owner != side)
                return TransferVerdict.Refuse(FieldNotOwnedCode, side == Side.Receiver
                    ? "The receiving branch cannot change a line's " + column + "."
                    : "The sending branch cannot change a line's " + column + ".");
        }
        // Each side may edit lines only in its own phase: the sender while drafting, the receiver
        // while the goods are in transit.
        string expected = side == Side.Sender ? "draft" : "in_transit";
        return status == expected
            ? TransferVerdict.Accept
            : TransferVerdict.Refuse(MovedOnCode, MovedOnText);
    }

    /// <summary>
    /// Only long, int or an invariant-culture integer string count; any other type, such as
    /// decimal, gives null.
    /// </summary>
    private static long? AsLong(object? value) => value switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) => l,
        _ => null
    };
}
