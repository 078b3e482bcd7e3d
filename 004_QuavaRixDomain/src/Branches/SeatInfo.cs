using QuavaRix.Data.Replication;

namespace QuavaRix.Domain.Branches;

/// <summary>One seat of the shop's plan, as the machine details list it.</summary>
/// <param name="Writer">The writer number the PC is signed in under: its invoices carry it.</param>
/// <param name="Branch">Where the PC sells: the branch its seat is at right now.</param>
/// <param name="BranchName">That branch's name, for the listing.</param>
/// <param name="Label">The PC's name ("Counter 1"), as it asked when it signed in.</param>
/// <param name="DeviceId">The PC's identity in the cloud — its receiving inbox.</param>
/// <param name="MachineId">The machine that signed in: it is what brings the PC back on the same seat.</param>
/// <param name="InstallId">The installation that signed in.</param>
/// <param name="InvoicePrefix">The prefix its own invoices carry. Null when none was chosen.</param>
/// <param name="DrawerName">The name its cash drawer's sessions carry on every device.</param>
/// <param name="CreatedAt">When the seat was taken.</param>
/// <param name="RetiredAt">When the seat stopped being taken — the PC was freed or moved away. Null while the seat is taken.</param>
/// <param name="DrainReason">Why its strays are being taken off it: "freed" or "moved". Null while nothing is being taken off it.</param>
/// <param name="MovedTo">Where they are being taken — the new number. Null unless a move is being taken off it.</param>
/// <param name="DrainedAt">When they were all taken off it and the hand-off finished. Null while any is left.</param>
public sealed record SeatInfo(
    long Writer, long Branch, string BranchName, string? Label, string? DeviceId, string? MachineId,
    string? InstallId, string? InvoicePrefix, string? DrawerName, string? CreatedAt, string? RetiredAt,
    string? DrainReason, long? MovedTo, string? DrainedAt)
{
    /// <summary>True while this PC is a seat of the shop.</summary>
    public bool Seated => RetiredAt is null;

    /// <summary>True for a seat freed or moved away whose strays are still with it: it counts against the plan until every one is sent.</summary>
    public bool Draining => RetiredAt is not null && DrainReason is not null && DrainedAt is null;
}
